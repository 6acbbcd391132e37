/*
 * Modal dialog that asks who is taking goods on debt before a debt sale is recorded. The caller
 * passes the total, which is shown read-only, then opens the dialog with ShowDialog. The caller
 * should read CustomerName, CustomerPhone and Description only after a true result.
 */
using System.Windows;

namespace Cyrera
{
    public partial class DebtSaleDialog : Window
    {
        /// <summary>
        /// These stay empty until Save_Click passes validation, so after a cancel they remain empty
        /// strings.
        /// </summary>
        public string CustomerName { get; private set; } = "";
        public string CustomerPhone { get; private set; } = "";
        public string Description { get; private set; } = "";

        public DebtSaleDialog(decimal totalAmount)
        {
            InitializeComponent();

            TotalAmountText.Text = "Сума боргу: " + totalAmount.ToString("0.00") + " грн";

            Loaded += (s, e) =>
            {
                CustomerNameBox.Focus();
            };
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = "";

            string customerName = CustomerNameBox.Text.Trim();
            string customerPhone = CustomerPhoneBox.Text.Trim();
            string description = DescriptionBox.Text.Trim();

            // The name and phone are required, but the description may be left empty.
            if (string.IsNullOrWhiteSpace(customerName))
            {
                ErrorText.Text = "Введи, хто взяв товар у борг.";
                return;
            }

            if (string.IsNullOrWhiteSpace(customerPhone))
            {
                ErrorText.Text = "Введи номер телефону.";
                return;
            }

            CustomerName = customerName;
            CustomerPhone = customerPhone;
            Description = description;

            // Setting DialogResult true makes ShowDialog return true to the caller, which is its
            // signal to read the properties.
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
