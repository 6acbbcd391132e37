/*
 * Asks for one payment against a debt and shows the remaining balance. Save accepts an amount
 * above zero and no greater than that balance, exposes it with the trimmed description, and closes
 * with DialogResult true.
 */
using System.Globalization;
using System.Windows;

namespace Cyrera
{
    public partial class DebtPaymentDialog : Window
    {
        public decimal EnteredAmount { get; private set; }
        public string EnteredDescription { get; private set; } = "";

        private decimal remainingAmount;

        public DebtPaymentDialog(decimal remainingAmount)
        {
            InitializeComponent();

            this.remainingAmount = remainingAmount;

            DebtInfoText.Text =
                "Залишок боргу: " +
                remainingAmount.ToString("0.00") +
                " грн";

            Loaded += (s, e) =>
            {
                AmountBox.Focus();
                AmountBox.SelectAll();
            };
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = "";

            decimal amount;

            // Commas become dots before an invariant-culture parse; blank or unparsable text fails
            // the parse and gets the same message as zero or negative amounts.
            if (!decimal.TryParse(
                    AmountBox.Text.Trim().Replace(",", "."),
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out amount)
                || amount <= 0)
            {
                ErrorText.Text = "Введи правильну суму оплати.";
                return;
            }

            // Paying the whole balance is allowed: with 500.00 remaining, 500.00 passes and 500.01
            // is rejected.
            if (amount > remainingAmount)
            {
                ErrorText.Text = "Сума оплати більша, ніж залишок боргу.";
                return;
            }

            EnteredAmount = amount;
            EnteredDescription = DescriptionBox.Text.Trim();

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
