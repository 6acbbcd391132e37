/*
 * Serves both for opening a cash shift and for closing one, picked by which constructor is used.
 * The opening form starts all three currency amounts at zero. The closing form shows the shift
 * figures and pre-fills each box with the expected amount. As the user edits, it shows the counted
 * minus expected difference. Confirm validates the three amounts and the cashier name, and only
 * then exposes them through the Entered properties and closes with DialogResult true.
 */
using Cyrera.Models;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Cyrera
{
    public partial class CashShiftDialog : Window
    {
        /// <summary>
        /// Set only by Confirm_Click after every check passes; after a cancel they keep their
        /// defaults.
        /// </summary>
        public decimal EnteredCash { get; private set; }
        public decimal EnteredUsd { get; private set; }
        public decimal EnteredEur { get; private set; }
        public string EnteredCashierName { get; private set; } = "";

        /// <summary>
        /// Filled only by the closing constructor; in the opening form they stay 0.
        /// </summary>
        private decimal expectedCashForDialog;
        private decimal expectedUsdForDialog;
        private decimal expectedEurForDialog;

        /// <summary>
        /// Opening form: the cashier name is pre-filled but editable, the summary is hidden, and
        /// all amounts start at 0.00.
        /// </summary>
        public CashShiftDialog(string cashierName)
        {
            InitializeComponent();

            ModeTitleText.Text = "Відкриття зміни";
            CashierBox.Text = cashierName;
            OpenedAtText.Text =
                "Час відкриття: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm");

            SummaryBorder.Visibility = Visibility.Collapsed;

            AmountLabelText.Text = "Гроші в касі на старт зміни:";
            CashBox.Text = "0.00";
            UsdBox.Text = "0.00";
            EurBox.Text = "0.00";
            ConfirmButton.Content = "Відкрити зміну";

            // Focus and select-all let the first keystroke replace the starting amount.
            Loaded += (s, e) =>
            {
                CashBox.Focus();
                CashBox.SelectAll();
            };
        }

        /// <summary>
        /// Closing form: totals are displayed as passed in; the optional expected values override
        /// the defaults derived from the shift.
        /// </summary>
        public CashShiftDialog(
            CashShift shift,
            decimal totalCash,
            decimal totalIban,
            decimal totalSales,
            int receiptsCount,
            decimal? expectedCash = null,
            decimal? expectedUsd = null,
            decimal? expectedEur = null)
        {
            InitializeComponent();

            // By default, expected hryvnia is opening cash plus cash takings, e.g. 1000.00 +
            // 2500.00 = 3500.00, with totalIban not added. Expected USD and EUR default to the
            // opening amounts.
            expectedCashForDialog = expectedCash ?? (shift.OpeningCash + totalCash);
            expectedUsdForDialog = expectedUsd ?? shift.OpeningUsd;
            expectedEurForDialog = expectedEur ?? shift.OpeningEur;

            ModeTitleText.Text = "Закриття зміни";
            CashierBox.Text = shift.CashierName;
            OpenedAtText.Text =
                "Відкрито: " + shift.OpenedAt.ToString("dd.MM.yyyy HH:mm");

            SummaryBorder.Visibility = Visibility.Visible;

            ReceiptsCountText.Text = receiptsCount.ToString();
            OpeningCashText.Text = shift.OpeningCash.ToString("0.00") + " грн";
            OpeningUsdText.Text = shift.OpeningUsd.ToString("0.00") + " USD";
            OpeningEurText.Text = shift.OpeningEur.ToString("0.00") + " EUR";
            TotalCashText.Text = totalCash.ToString("0.00") + " грн";
            TotalIbanText.Text = totalIban.ToString("0.00") + " грн";
            TotalSalesText.Text = totalSales.ToString("0.00") + " грн";
            ExpectedCashText.Text =
                expectedCashForDialog.ToString("0.00") + " грн";
            ExpectedUsdText.Text =
                expectedUsdForDialog.ToString("0.00") + " USD";
            ExpectedEurText.Text =
                expectedEurForDialog.ToString("0.00") + " EUR";
            // Differences start at zero because the boxes below are pre-filled with the expected
            // amounts.
            DifferenceCashText.Text = "0.00 грн";
            DifferenceUsdText.Text = "0.00 USD";
            DifferenceEurText.Text = "0.00 EUR";

            AmountLabelText.Text =
                "Перерахуй гроші в касі і введи фактичну суму:";

            // Confirming without edits therefore records exactly the expected amounts.
            CashBox.Text = expectedCashForDialog.ToString("0.00");
            UsdBox.Text = expectedUsdForDialog.ToString("0.00");
            EurBox.Text = expectedEurForDialog.ToString("0.00");

            ConfirmButton.Content = "Закрити зміну";

            Loaded += (s, e) =>
            {
                CashBox.Focus();
                CashBox.SelectAll();
            };
        }

        /// <summary>
        /// Recomputes all three hints from the current box texts; the null check covers change
        /// events raised before these text blocks are assigned.
        /// </summary>
        private void AmountBox_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            if (DifferenceCashText == null ||
                DifferenceUsdText == null ||
                DifferenceEurText == null)
                return;

            // Подсказка по UAH.
            if (TryReadAmount(CashBox.Text, out decimal actualCash))
            {
                decimal diff = actualCash - expectedCashForDialog;

                // Anything within 0.01 either way counts as matching. With 3500.00 expected,
                // 3480.00 shows a 20.00 shortage and 3510.00 a 10.00 surplus, each in its own
                // colour.
                if (Math.Abs(diff) < 0.01m)
                {
                    DifferenceCashText.Text = "Все сходиться";
                    DifferenceCashText.Foreground =
                        new SolidColorBrush(
                            Color.FromRgb(39, 174, 96));
                }
                else if (diff < 0)
                {
                    DifferenceCashText.Text =
                        "Нестача: " +
                        Math.Abs(diff).ToString("0.00") +
                        " грн";

                    DifferenceCashText.Foreground =
                        new SolidColorBrush(
                            Color.FromRgb(192, 57, 43));
                }
                else
                {
                    DifferenceCashText.Text =
                        "Надлишок: " +
                        diff.ToString("0.00") +
                        " грн";

                    DifferenceCashText.Foreground =
                        new SolidColorBrush(
                            Color.FromRgb(211, 84, 0));
                }
            }
            else
            {
                // Unparsable text clears the hint but leaves the last colour in place; USD and EUR
                // below show only the signed difference, uncoloured.
                DifferenceCashText.Text = "";
            }

            // Подсказка по USD.
            if (TryReadAmount(UsdBox.Text, out decimal actualUsd))
            {
                decimal diff = actualUsd - expectedUsdForDialog;
                DifferenceUsdText.Text =
                    diff.ToString("0.00") + " USD";
            }
            else
            {
                DifferenceUsdText.Text = "";
            }

            // Подсказка по EUR.
            if (TryReadAmount(EurBox.Text, out decimal actualEur))
            {
                decimal diff = actualEur - expectedEurForDialog;
                DifferenceEurText.Text =
                    diff.ToString("0.00") + " EUR";
            }
            else
            {
                DifferenceEurText.Text = "";
            }
        }

        /// <summary>
        /// Blank text fails; otherwise commas become dots before an invariant-culture parse, so
        /// "5000,50" reads as 5000.50.
        /// </summary>
        private bool TryReadAmount(string text, out decimal amount)
        {
            amount = 0;

            if (string.IsNullOrWhiteSpace(text))
                return false;

            text = text.Trim().Replace(",", ".");

            return decimal.TryParse(
                text,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out amount);
        }

        /// <summary>
        /// Checks UAH, USD, EUR and then the name, stopping at the first failure; zero amounts are
        /// allowed, negatives are not.
        /// </summary>
        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = "";

            if (!TryReadAmount(CashBox.Text, out decimal cash) || cash < 0)
            {
                ErrorText.Text =
                    "Неправильна сума UAH. Наприклад: 5000 або 5000.50";

                return;
            }

            if (!TryReadAmount(UsdBox.Text, out decimal usd) || usd < 0)
            {
                ErrorText.Text =
                    "Неправильна сума USD. Наприклад: 100 або 100.50";

                return;
            }

            if (!TryReadAmount(EurBox.Text, out decimal eur) || eur < 0)
            {
                ErrorText.Text =
                    "Неправильна сума EUR. Наприклад: 100 або 100.50";

                return;
            }

            // Trimmed, so a name of only spaces is rejected and stored names carry no outer
            // whitespace.
            string cashierName = CashierBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(cashierName))
            {
                ErrorText.Text = "Введи ім'я касира.";
                return;
            }

            EnteredCash = cash;
            EnteredUsd = usd;
            EnteredEur = eur;
            EnteredCashierName = cashierName;

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Leaves the Entered properties untouched and reports false.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
