/*
 * Shows a payment QR code for a given amount and receipt number, built from the bank details in
 * StoreSettings, and reports the user's choice through DialogResult. The constructor composes a
 * purpose text and fills the info lines. It then builds a newline-separated payment payload,
 * Base64URL-encodes it onto a fixed URL, and renders that URL as a PNG-backed image.
 */
using System;
using System.IO;
using System.Windows;
using Cyrera.Models;
using QRCoder;

namespace Cyrera
{
    public partial class QrPaymentWindow : Window
    {
        private decimal amount;
        private StoreSettings settings;
        private string receiptNumber;

        public QrPaymentWindow(decimal amount, StoreSettings settings, string receiptNumber)
        {
            InitializeComponent();

            this.amount = amount;
            this.settings = settings;
            this.receiptNumber = receiptNumber;

            AmountText.Text = "Сума: " + amount.ToString("0.00") + " грн";

            string purpose = settings.BankPaymentPurpose;

            // A blank purpose falls back to a default text. The receipt number is always appended
            // after a period and a label, so every code names its receipt.
            if (string.IsNullOrWhiteSpace(purpose))
                purpose = "Оплата товару";

            purpose = purpose.Trim() + ". Чек №" + receiptNumber;

            InfoText.Text =
                settings.BankRecipientName + "\n" +
                settings.BankIban + "\n" +
                settings.BankName + "\n" +
                "Призначення: " + purpose;

            string qrText = BuildIbanQrText(
                settings.BankRecipientName,
                settings.BankRecipientCode,
                settings.BankIban,
                amount,
                purpose
            );

            QrImage.Source = GenerateQrImage(qrText);
        }

        private string BuildIbanQrText(string recipientName, string recipientCode, string iban, decimal amount, string purpose)
        {
            // Fields are identified by their line position, so the empty lines must stay to keep
            // later fields in place. Spaces are stripped from the IBAN, and the amount always gets
            // a dot separator: under a comma culture 12.5 formats as "12,50" and becomes
            // "UAH12.50".
            string payload =
                "BCD\n" +
                "002\n" +
                "1\n" +
                "UCT\n" +
                "\n" +
                recipientName.Trim() + "\n" +
                iban.Trim().Replace(" ", "") + "\n" +
                "UAH" + amount.ToString("0.00").Replace(",", ".") + "\n" +
                recipientCode.Trim() + "\n" +
                "\n" +
                "\n" +
                "\n" +
                purpose.Trim();

            string encoded = Base64UrlEncode(payload);

            return "https://bank.gov.ua/qr/" + encoded;
        }

        /// <summary>
        /// Standard Base64 made URL-safe by dropping the padding and swapping '+' and '/' for '-'
        /// and '_'. For example, "ab" encodes to "YWI=" and comes back as "YWI".
        /// </summary>
        private string Base64UrlEncode(string text)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);

            return Convert.ToBase64String(bytes)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        /// <summary>
        /// Renders the text with error-correction level Q at 20 pixels per module, encodes it as
        /// PNG into memory and decodes it into a WPF image.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage GenerateQrImage(string text)
        {
            using QRCodeGenerator qrGenerator = new QRCodeGenerator();

            using QRCodeData qrData = qrGenerator.CreateQrCode(
                text,
                QRCodeGenerator.ECCLevel.Q,
                false,
                false,
                QRCodeGenerator.EciMode.Default,
                -1
            );

            using QRCode qrCode = new QRCode(qrData);

            using System.Drawing.Bitmap bitmap = qrCode.GetGraphic(20);

            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                // Saving leaves the stream at its end, so rewinding lets the decoder read from the
                // first byte.
                stream.Position = 0;

                System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // OnLoad makes the image decode the whole stream during EndInit, so the image
                // stays valid after the using block disposes the stream.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();

                return image;
            }
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // The caller of ShowDialog reads this value to learn whether the payment was
            // confirmed. Setting it requires that the window was opened as a dialog.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
