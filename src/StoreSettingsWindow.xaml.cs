/*
 * Window that edits the store settings row. On open it loads the first StoreSettings row, or adds
 * and saves a default row if the table is empty, and copies its fields into the text boxes. Save
 * copies the trimmed text back onto that same entity and calls SaveChanges. One AppDbContext lives
 * for the whole window and is disposed when the window closes, so the loaded entity stays tracked
 * and SaveChanges writes the edits. Prro fields are neither shown nor changed.
 */
using System;
using System.Linq;
using System.Windows;

using Cyrera.Data;
using Cyrera.Models;

namespace Cyrera
{
    public partial class StoreSettingsWindow : Window
    {
        // Клас не відповідає за сповіщення про зміну властивостей

        private Models.StoreSettings settings;

        /// <summary>
        /// Kept for the window's lifetime so the settings entity loaded here is the one saved
        /// later.
        /// </summary>
        private AppDbContext db = new AppDbContext();

        public StoreSettingsWindow()
        {
            InitializeComponent();
            Closed += (s, e) => db.Dispose();
            LoadSettings();
        }

        private void LoadSettings()
        {
            settings = db.StoreSettingsTable.FirstOrDefault();

            // Saved right away, so the next time the window opens it finds this row instead of
            // adding another.
            if (settings == null)
            {
                settings = new Models.StoreSettings();
                db.StoreSettingsTable.Add(settings);
                db.SaveChanges();
            }

            StoreNameBox.Text =
                settings.StoreName;

            OwnerNameBox.Text =
                settings.OwnerName;

            AddressBox.Text =
                settings.Address;

            PhoneBox.Text =
                settings.Phone;

            EmailBox.Text =
                settings.Email;

            CashierNameBox.Text =
                settings.CashierName;

            ReceiptFooterBox.Text =
                settings.ReceiptFooter;

            BankNameBox.Text =
                settings.BankName;

            BankRecipientNameBox.Text =
                settings.BankRecipientName;

            BankRecipientCodeBox.Text =
                settings.BankRecipientCode;

            BankIbanBox.Text =
                settings.BankIban;

            BankPaymentPurposeBox.Text =
                settings.BankPaymentPurpose;
        }

        private void Save_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Guard against a click when no settings object is loaded. In that case nothing is
            // written.
            if (settings == null)
                return;

            // Each box is only trimmed, not validated, so an empty box stores an empty string.
            settings.StoreName =
                StoreNameBox.Text.Trim();

            settings.OwnerName =
                OwnerNameBox.Text.Trim();

            settings.Address =
                AddressBox.Text.Trim();

            settings.Phone =
                PhoneBox.Text.Trim();

            settings.Email =
                EmailBox.Text.Trim();

            settings.CashierName =
                CashierNameBox.Text.Trim();

            settings.ReceiptFooter =
                ReceiptFooterBox.Text.Trim();

            settings.BankName =
                BankNameBox.Text.Trim();

            settings.BankRecipientName =
                BankRecipientNameBox.Text.Trim();

            settings.BankRecipientCode =
                BankRecipientCodeBox.Text.Trim();

            settings.BankIban =
                BankIbanBox.Text.Trim();

            settings.BankPaymentPurpose =
                BankPaymentPurposeBox.Text.Trim();

            // The success text is set only after SaveChanges returns. If SaveChanges throws, the
            // previous status text stays.
            db.SaveChanges();

            StatusText.Text =
                "Дані магазину збережено успішно!";
        }
    }
}
