/*
 * Records money paid out to a chosen supplier entry and lists all expenses with separate UAH, USD
 * and EUR totals. Add_Click saves the expense first, then, when a shift is set, writes a negative
 * cash operation whose group id "EXPENSE-" plus the expense Id ties it to that expense.
 * Delete_Click rebuilds the same id to remove those cash operations along with the expense. One
 * AppDbContext serves the whole window. TryReadDecimal is static and internal, so other windows
 * can reuse its parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyrera.Data;
using Cyrera.Models;

namespace Cyrera
{
    /// <summary>
    /// A grid row with the supplier name resolved from SupplierId.
    /// </summary>
    public class ExpenseViewItem
    {
        public int Id { get; set; }
        public string DateText { get; set; } = "";
        public string SupplierName { get; set; } = "";
        public decimal Amount { get; set; }
        public string Currency { get; set; } = "";
        public string Description { get; set; } = "";
    }

    public partial class ExpensesWindow : Window
    {
        /// <summary>
        /// This single context is reused by every load, add, delete and refresh for the window's
        /// lifetime.
        /// </summary>
        private AppDbContext db = new AppDbContext();

        /// <summary>
        /// This stays null with the parameterless constructor, and then Add_Click writes no cash
        /// operation.
        /// </summary>
        private int? currentCashShiftId;
        private string currentCashierName = "";

        public ExpensesWindow()
        {
            InitializeComponent();
            // This preselects the first currency item. Add_Click still falls back to "UAH" if
            // nothing is selected.
            CurrencyBox.SelectedIndex = 0;

            LoadSuppliers();
            LoadExpenses();
        }

        public ExpensesWindow(int cashShiftId, string cashierName)
        {
            InitializeComponent();

            currentCashShiftId = cashShiftId;
            currentCashierName = cashierName;

            CurrencyBox.SelectedIndex = 0;

            LoadSuppliers();
            LoadExpenses();

            StatusText.Text = "Витрати будуть списані з поточної зміни касира.";
        }

        private void LoadSuppliers()
        {
            List<Supplier> suppliers = db.Suppliers
                .OrderBy(x => x.Name)
                .ToList();

            SupplierBox.ItemsSource = suppliers;
        }

        private void LoadExpenses()
        {
            // Suppliers are loaded once and matched in memory. An expense whose supplier no longer
            // exists shows an empty name.
            List<Supplier> suppliers = db.Suppliers.ToList();

            List<Expense> expenses = db.Expenses
                .OrderByDescending(x => x.CreatedAt)
                .ToList();

            List<ExpenseViewItem> list = expenses
                .Select(x =>
                {
                    Supplier? supplier = suppliers.FirstOrDefault(s => s.Id == x.SupplierId);

                    return new ExpenseViewItem
                    {
                        Id = x.Id,
                        DateText = x.CreatedAt.ToString("dd.MM.yyyy HH:mm"),
                        SupplierName = supplier ==
                        null ? "" : supplier.Name,
                        Amount = x.Amount,
                        Currency = x.Currency,
                        Description = x.Description
                    };
                })
                .ToList();

            ExpensesGrid.ItemsSource = list;

            // The totals are not converted between currencies. An expense in any code other than
            // these three counts toward no total.
            decimal uah = expenses
                .Where(x => x.Currency == "UAH")
                .Sum(x => x.Amount);

            decimal usd = expenses
                .Where(x => x.Currency == "USD")
                .Sum(x => x.Amount);

            decimal eur = expenses
                .Where(x => x.Currency == "EUR")
                .Sum(x => x.Amount);

            TotalUahText.Text = "Витрати UAH: " + uah.ToString("0.00");
            TotalUsdText.Text = "Витрати USD: " + usd.ToString("0.00");
            TotalEurText.Text = "Витрати EUR: " + eur.ToString("0.00");
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = "";

            // The supplier list also holds non-supplier recipients, as the message below lists, so
            // a selection is always required.
            Supplier? supplier = SupplierBox.SelectedItem as Supplier;

            if (supplier == null)
            {
                StatusText.Text = "Вибери, куди пішли гроші: постачальник, власник, бухгалтер, касир або інше.";
                return;
            }

            // Parsing accepts both "5000.50" and "5000,50" through TryReadDecimal.
            if (!TryReadDecimal(AmountBox.Text, out decimal amount))
            {
                StatusText.Text = "Сума має бути числом. Наприклад: 5000 або 5000.50";
                return;
            }

            if (amount <= 0)
            {
                StatusText.Text = "Сума має бути більшою за нуль.";
                return;
            }

            // The currency is the selected ComboBoxItem's content text. A missing item or empty
            // content gives "UAH".
            string currency = (CurrencyBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "UAH";

            string description = DescriptionBox.Text.Trim();

            // A blank description is replaced by the supplier's name, so the stored Description is
            // never empty.
            if (string.IsNullOrWhiteSpace(description))
            {
                description = supplier.Name;
            }

            Expense expense = new Expense
            {
                CreatedAt = DateTime.Now,
                SupplierId = supplier.Id,
                Description = description,
                Amount = amount,
                Currency = currency,
                Category = "Витрата"
            };

            // The expense is saved before the cash operation is built, because that operation's
            // group id is taken from expense.Id.
            db.Expenses.Add(expense);
            db.SaveChanges();

            if (currentCashShiftId.HasValue)
            {
                AddCashOperationForExpense(expense, supplier, amount, currency, description);
            }

            AmountBox.Text = "";
            DescriptionBox.Text = "";

            LoadExpenses();

            StatusText.Text = "Витрату додано.";
        }

        private void AddCashOperationForExpense(Expense expense, Supplier supplier, decimal amount, string currency, string description)
        {
            // Money leaves the till, so the operation is stored as negative; 5000 becomes -5000.
            decimal minusAmount = -amount;

            decimal rate = 0;
            decimal amountUah = 0;

            // Only UAH gets rate 1 and an AmountUah equal to the negative amount. USD and EUR
            // operations keep rate 0 and AmountUah 0.
            if (currency == "UAH")
            {
                rate = 1;
                amountUah = minusAmount;
            }

            CashOperation operation = new CashOperation
            {
                CreatedAt = DateTime.Now,
                CashShiftId = currentCashShiftId!.Value,
                CashierName = currentCashierName,
                OperationGroupId = "EXPENSE-" + expense.Id,
                OperationType = "Витрата",
                Currency = currency,
                Amount = minusAmount,
                ExchangeRateToUah = rate,
                AmountUah = amountUah,
                SupplierId = supplier.Id,
                SupplierName = supplier.Name,
                Description = description
            };

            db.CashOperations.Add(operation);
            // This is a second save, so the expense row is already stored even if this one fails.
            db.SaveChanges();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            ExpenseViewItem? selected = ExpensesGrid.SelectedItem as ExpenseViewItem;

            if (selected == null)
            {
                StatusText.Text = "Вибери витрату.";
                return;
            }

            MessageBoxResult result = MessageBox.Show(
                "Видалити витрату?",
                "Підтвердження",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // The expense is re-read by Id. If it is already gone, nothing is removed and the grid
            // simply reloads.
            Expense? expense = db.Expenses.FirstOrDefault(x => x.Id == selected.Id);

            if (expense != null)
            {
                // The id must match the format built in AddCashOperationForExpense, or the linked
                // cash operations would not be found and would stay in the shift.
                string expenseGroupId = "EXPENSE-" + expense.Id;

                List<CashOperation> oldOperations = db.CashOperations
                    .Where(x => x.OperationGroupId == expenseGroupId)
                    .ToList();

                if (oldOperations.Count > 0)
                {
                    db.CashOperations.RemoveRange(oldOperations);
                }

                db.Expenses.Remove(expense);
                // One SaveChanges removes the expense and its cash operations together.
                db.SaveChanges();
            }

            LoadExpenses();

            StatusText.Text = "Витрату видалено.";
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadSuppliers();
            LoadExpenses();

            StatusText.Text = "Оновлено.";
        }

        /// <summary>
        /// Commas become dots and parsing uses InvariantCulture, so "5000,50" turns into "5000.50"
        /// and yields 5000.50 whatever the machine's locale. NumberStyles.Any also lets a leading
        /// sign or currency symbol through.
        /// </summary>
        internal static bool TryReadDecimal(string text, out decimal value)
        {
            // The value is zero whenever the method returns false, including for blank or
            // whitespace input.
            value = 0;

            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            text = text.Trim().Replace(",", ".");

            return decimal.TryParse(
                text,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out value);
        }
    }
}
