/*
 * Records foreign currency held in the till as a cash operation converted to hryvnia. On load and
 * on each currency change, it fetches the bank buy rate and subtracts a per-currency difference
 * kept in a text file under Settings. The result fills the rate box as the store rate. Editing the
 * difference recomputes that rate and rewrites the file, and the amount and rate boxes drive a
 * live hryvnia preview. Saving validates both numbers, then adds a CashOperation and saves it
 * through the window's own context.
 */
using Cyrera.Data;
using Cyrera.Models;
using Cyrera.Services;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Cyrera
{
    public partial class CashMoneyWindow : Window
    {
        /// <summary>
        /// Created with the window and disposed when it closes; every save made here goes through
        /// this one context.
        /// </summary>
        private AppDbContext db = new AppDbContext();
        private int cashShiftId;
        private string cashierName = "";
        /// <summary>
        /// Last fetched bank buy rate; 0 means none is loaded, and then edits to the difference are
        /// ignored.
        /// </summary>
        private decimal currentBankRate = 0;
        /// <summary>
        /// RateDifferenceBox_TextChanged returns at once while this is true, so values written by
        /// code are not saved back or reprocessed.
        /// </summary>
        private bool isUpdatingRate = false;

        public CashMoneyWindow(int cashShiftId, string cashierName)
        {
            InitializeComponent();
            // Ties the context's lifetime to the window, so it is released even if the user never
            // saves.
            Closed += (s, e) => db.Dispose();

            this.cashShiftId = cashShiftId;
            this.cashierName = cashierName;

            // The first fetch waits for Loaded, so the boxes it fills already exist.
            Loaded += async (s, e) =>
            {
                await LoadAutoExchangeRateAsync();
            };
        }

        /// <summary>
        /// Every currency switch starts a fresh fetch; a slower earlier fetch gives up once it sees
        /// the changed selection.
        /// </summary>
        private async void CurrencyBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            await LoadAutoExchangeRateAsync();
        }

        private async System.Threading.Tasks.Task LoadAutoExchangeRateAsync()
        {
            // Guards against a selection event that arrives before these named controls are
            // assigned; nothing is fetched then.
            if (CurrencyBox == null || ExchangeRateBox == null || ErrorText == null)
                return;

            var item = CurrencyBox.SelectedItem as ComboBoxItem;

            if (item == null || item.Content == null)
                return;

            // The item's text is used as the currency code for both the rate request and the
            // settings file name.
            string currency = item.Content.ToString() ?? "USD";

            ErrorText.Text = "Завантаження курсу...";
            // Locked while the request runs; each later path that continues for this same
            // selection unlocks it again.
            ExchangeRateBox.IsEnabled = false;

            decimal? bankRate =
                await ExchangeRateService.GetPrivatBankBuyRateAsync(currency);

            // The currency was switched while this rate was loading: the fetch for the new one
            // fills the boxes and unlocks the rate box.
            if (CurrencyBox.SelectedItem != item)
                return;

            ExchangeRateBox.IsEnabled = true;

            // On a failed fetch the rate box is emptied and the bank rate reset to 0, so the rate
            // can only be typed by hand and difference edits do nothing.
            if (bankRate == null)
            {
                currentBankRate = 0;

                ErrorText.Text =
                    "Не вдалося завантажити курс. Перевір інтернет або введи курс вручну.";

                ExchangeRateBox.Text = "";

                return;
            }

            currentBankRate = bankRate.Value;

            decimal savedDifference =
                LoadRateDifference(currency);

            // Example: a bank rate of 41.20 with the default difference 1.50 gives 39.70. A
            // difference at or above the bank rate (say 50) would make the result zero or
            // negative, so the bank rate is used unchanged.
            decimal finalRate =
                currentBankRate - savedDifference;

            if (finalRate <= 0)
                finalRate = currentBankRate;

            // The flag wraps the write to the difference box, so that write does not trigger
            // saving the file or recomputing the rate.
            isUpdatingRate = true;

            RateDifferenceBox.Text =
                savedDifference.ToString("0.00");

            ExchangeRateBox.Text =
                finalRate.ToString("0.00");

            isUpdatingRate = false;

            ErrorText.Text =
                "Курс банку: " +
                currentBankRate.ToString("0.00") +
                " | Різниця: " +
                savedDifference.ToString("0.00") +
                " | Курс магазину: " +
                finalRate.ToString("0.00");
        }

        /// <summary>
        /// Handles user edits of the difference. It needs a loaded bank rate and a parsable value
        /// of zero or more; otherwise it leaves the rate box and the file as they are.
        /// </summary>
        private void RateDifferenceBox_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            if (isUpdatingRate)
                return;

            if (RateDifferenceBox == null || ExchangeRateBox == null)
                return;

            if (currentBankRate <= 0)
                return;

            if (!TryReadDecimal(
                RateDifferenceBox.Text,
                out decimal difference))
                return;

            if (difference < 0)
                return;

            var item = CurrencyBox.SelectedItem as ComboBoxItem;

            // With nothing selected, the value is filed under USD.
            string currency = "USD";

            if (item != null && item.Content != null)
                currency = item.Content.ToString() ?? "USD";

            // Written before the rate is recomputed, so each accepted keystroke rewrites the file;
            // typing 2 then 2.5 stores 2.00 and then 2.50.
            SaveRateDifference(currency, difference);

            decimal finalRate =
                currentBankRate - difference;

            if (finalRate <= 0)
                finalRate = currentBankRate;

            isUpdatingRate = true;

            ExchangeRateBox.Text =
                finalRate.ToString("0.00");

            isUpdatingRate = false;

            ErrorText.Text =
                "Курс банку: " +
                currentBankRate.ToString("0.00") +
                " | Різниця: " +
                difference.ToString("0.00") +
                " | Курс магазину: " +
                finalRate.ToString("0.00");

            // Refreshes the hryvnia preview against the newly computed store rate.
            ExchangeInput_Changed(sender, e);
        }

        /// <summary>
        /// Checks currency, then amount, then rate, stopping at the first failure with a message;
        /// only after all three pass is the operation built and stored.
        /// </summary>
        private void SaveExchange_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = "";

            var item = CurrencyBox.SelectedItem as ComboBoxItem;

            if (item == null || item.Content == null)
            {
                ErrorText.Text = "Вибери валюту.";
                return;
            }

            string currency = item.Content.ToString() ?? "USD";

            if (!TryReadDecimal(
                CurrencyAmountBox.Text,
                out decimal currencyAmount)
                || currencyAmount <= 0)
            {
                ErrorText.Text = "Введи правильну суму валюти.";
                return;
            }

            if (!TryReadDecimal(
                ExchangeRateBox.Text,
                out decimal exchangeRate)
                || exchangeRate <= 0)
            {
                ErrorText.Text =
                    "Введи правильний курс перерахунку.";
                return;
            }

            // Example: 100 USD at 39.70 gives 3970.00 UAH, the value stored and shown.
            decimal amountUah =
                currencyAmount * exchangeRate;

            // Each save gets a fresh group id; the amount, rate and hryvnia equivalent are stored
            // together, with no supplier attached.
            var exchangeOperation = new CashOperation
            {
                CreatedAt = DateTime.Now,

                CashShiftId = cashShiftId,

                CashierName = cashierName,

                OperationGroupId =
                    Guid.NewGuid().ToString(),

                OperationType = "Облік валюти",

                Currency = currency,

                Amount = currencyAmount,

                ExchangeRateToUah = exchangeRate,

                AmountUah = amountUah,

                SupplierId = null,

                SupplierName = "",

                Description =
                    "Внутрішній облік валюти: " +
                    currencyAmount.ToString("0.00") +
                    " " +
                    currency +
                    " | курс перерахунку: " +
                    exchangeRate.ToString("0.00") +
                    " | еквівалент: " +
                    amountUah.ToString("0.00") +
                    " грн"
            };

            // The entry is added and saved at once; a failed entry is taken back out of the
            // context, so a later save does not write it.
            db.CashOperations.Add(exchangeOperation);

            try
            {
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                db.Entry(exchangeOperation).State = Microsoft.EntityFrameworkCore.EntityState.Detached;

                ErrorText.Text = "Не вдалося зберегти облік валюти: " + ex.Message;
                return;
            }

            MessageBox.Show(
                "Облік валюти збережено.\n\n" +
                currencyAmount.ToString("0.00") +
                " " +
                currency +
                "\nКурс перерахунку: " +
                exchangeRate.ToString("0.00") +
                "\nЕквівалент: " +
                amountUah.ToString("0.00") +
                " грн",
                "Облік валюти",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Only the amount is cleared after success; currency, rate and difference stay ready
            // for the next entry.
            CurrencyAmountBox.Text = "";

            UahResultText.Text =
                "Еквівалент: 0.00 грн";

            CurrencyAmountBox.Focus();
        }

        /// <summary>
        /// Preview only: it shows amount × rate when both parse and are positive, otherwise 0.00,
        /// and it never stores anything.
        /// </summary>
        private void ExchangeInput_Changed(
            object sender,
            TextChangedEventArgs e)
        {
            // Same early-event guard as the rate loader: it skips while the boxes are not yet
            // assigned.
            if (CurrencyAmountBox == null ||
                ExchangeRateBox == null ||
                UahResultText == null)
                return;

            if (TryReadDecimal(
                    CurrencyAmountBox.Text,
                    out decimal currencyAmount)
                && TryReadDecimal(
                    ExchangeRateBox.Text,
                    out decimal exchangeRate)
                && currencyAmount > 0
                && exchangeRate > 0)
            {
                decimal amountUah =
                    currencyAmount * exchangeRate;

                UahResultText.Text =
                    "Еквівалент: " +
                    amountUah.ToString("0.00") +
                    " грн";
            }
            else
            {
                UahResultText.Text =
                    "Еквівалент: 0.00 грн";
            }
        }

        /// <summary>
        /// Reads the difference from Settings/exchange_difference_{currency}.txt, a path relative
        /// to the process's current directory. A missing file, unparsable text or any I/O error all
        /// give the default 1.50.
        /// </summary>
        private decimal LoadRateDifference(string currency)
        {
            try
            {
                Directory.CreateDirectory("Settings");

                string path = Path.Combine(
                    "Settings",
                    $"exchange_difference_{currency}.txt");

                if (!File.Exists(path))
                {
                    return 1.50m;
                }

                string text = File.ReadAllText(path);

                if (TryReadDecimal(
                    text,
                    out decimal difference))
                {
                    return difference;
                }

                return 1.50m;
            }
            catch
            {
                return 1.50m;
            }
        }

        /// <summary>
        /// Overwrites the currency's file with the value formatted to two decimals, so it reads
        /// back through the same parser.
        /// </summary>
        private void SaveRateDifference(
            string currency,
            decimal value)
        {
            try
            {
                Directory.CreateDirectory("Settings");

                string path = Path.Combine(
                    "Settings",
                    $"exchange_difference_{currency}.txt");

                File.WriteAllText(
                    path,
                    value.ToString("0.00"));
            }
            catch
            {
                // Не ломаем окно расчета из-за файла настроек.
            }
        }

        /// <summary>
        /// Accepts comma or dot as the decimal separator by turning commas into dots before an
        /// invariant-culture parse. For example, " 39,7 " reads as 39.7, while blank text fails
        /// with value 0. Negative numbers parse here; callers reject them.
        /// </summary>
        private bool TryReadDecimal(
            string? text,
            out decimal value)
        {
            value = 0;

            if (string.IsNullOrWhiteSpace(text))
                return false;

            text = text.Trim().Replace(",", ".");

            return decimal.TryParse(
                text,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out value);
        }

        private void Close_Click(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }
    }
}
