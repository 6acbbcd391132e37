/*
 * Lists every debt, newest first, and shows the remaining total of the debts not marked closed. It
 * lets the cashier accept a payment or close a debt by hand. Both actions re-read the selected
 * debt from this window's own AppDbContext, change it, save, and rebuild the grid from that
 * context. The context lives until the window closes or Refresh replaces it. When the window is
 * opened with a shift, a payment also writes a cash operation to that shift. The parameterless
 * constructor leaves the shift null, so payments then change only the debt records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Cyrera.Data;
using Cyrera.Models;

namespace Cyrera
{
    /// <summary>
    /// A flat grid row copied from a Debt, with the date already formatted. Edits go to the tracked
    /// Debt, never to this row.
    /// </summary>
    public class DebtViewItem
    {
        public int Id { get; set; }
        public string DateText { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string CustomerPhone { get; set; } = "";
        public string CashierName { get; set; } = "";
        public decimal OriginalAmount { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal RemainingAmount { get; set; }
        public string Status { get; set; } = "";
        public string Description { get; set; } = "";
    }

    public partial class DebtsWindow : Window
    {
        /// <summary>
        /// One context serves every click while the window is open. It is disposed on Closed and
        /// swapped out by Refresh_Click.
        /// </summary>
        private AppDbContext db = new AppDbContext();

        /// <summary>
        /// This is null when the window was opened without a shift, and then payments create no
        /// CashOperation.
        /// </summary>
        private int? cashShiftId;
        private string cashierName = "";

        public DebtsWindow()
        {
            InitializeComponent();
            Closed += (s, e) => db.Dispose();
            LoadDebts();
        }

        public DebtsWindow(int cashShiftId, string cashierName)
        {
            InitializeComponent();
            Closed += (s, e) => db.Dispose();

            this.cashShiftId = cashShiftId;
            this.cashierName = cashierName;

            LoadDebts();
        }

        private void LoadDebts()
        {
            // ToList runs before Select, so the date formatting happens in memory on loaded
            // entities rather than inside the database query.
            List<DebtViewItem> list = db.Debts
                .OrderByDescending(x => x.CreatedAt)
                .ToList()
                .Select(x => new DebtViewItem
                {
                    Id = x.Id,
                    DateText = x.CreatedAt.ToString("dd.MM.yyyy HH:mm"),
                    CustomerName = x.CustomerName,
                    CustomerPhone = x.CustomerPhone,
                    CashierName = x.CashierName,
                    OriginalAmount = x.OriginalAmount,
                    PaidAmount = x.PaidAmount,
                    RemainingAmount = x.RemainingAmount,
                    Status = x.Status,
                    Description = x.Description
                })
                .ToList();

            DebtsGrid.ItemsSource = list;

            // Debts marked "Закритий" are left out of the sum. For example, open remainders of 100
            // and 250 plus a closed debt give 350.00.
            decimal total = list
                .Where(x => x.Status != "Закритий")
                .Sum(x => x.RemainingAmount);

            TotalDebtText.Text = "Залишок боргів: " + total.ToString("0.00") + " грн";
        }

        private void PayDebt_Click(object sender, RoutedEventArgs e)
        {
            DebtViewItem? selected = DebtsGrid.SelectedItem as DebtViewItem;

            if (selected == null)
            {
                MessageBox.Show("Вибери борг у таблиці.");
                return;
            }

            // The row is only a copy, so the tracked entity is fetched by Id for the changes below
            // to be saved.
            Debt? debt = db.Debts.FirstOrDefault(x => x.Id == selected.Id);

            if (debt == null)
            {
                MessageBox.Show("Борг не знайдено.");
                return;
            }

            // The status and the remainder are both checked, so a debt at zero is refused even if
            // its status text was never set to closed.
            if (debt.Status == "Закритий" || debt.RemainingAmount <= 0)
            {
                MessageBox.Show("Цей борг уже закритий.");
                return;
            }

            // The dialog receives the current remainder. A false or cancelled result leaves the
            // debt and the database untouched.
            DebtPaymentDialog dlg = new DebtPaymentDialog(debt.RemainingAmount);
            dlg.Owner = this;

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            decimal amount = dlg.EnteredAmount;

            DebtPayment payment = new DebtPayment
            {
                CreatedAt = DateTime.Now,
                DebtId = debt.Id,
                CashShiftId = cashShiftId,
                CashierName = cashierName,
                Amount = amount,
                PaymentMethod = "Готівка",
                Description = dlg.EnteredDescription
            };

            db.DebtPayments.Add(payment);

            // With a remainder of 300, a payment of 120 leaves 180 and the debt stays open. A
            // payment of 350 gives -50, which the block below clamps to 0 and closes, while
            // PaidAmount still grows by 350.
            debt.PaidAmount += amount;
            debt.RemainingAmount -= amount;

            if (debt.RemainingAmount <= 0)
            {
                debt.RemainingAmount = 0;
                debt.Status = "Закритий";
                debt.ClosedAt = DateTime.Now;
            }

            if (cashShiftId.HasValue)
            {
                CashOperation paymentOperation = new CashOperation
                {
                    CreatedAt = DateTime.Now,
                    CashShiftId = cashShiftId.Value,
                    CashierName = cashierName,
                    OperationGroupId = "DEBT-PAYMENT-" + debt.Id + "-" + DateTime.Now.ToString("yyyyMMddHHmmss"),
                    OperationType = "Оплата боргу",
                    Currency = "UAH",
                    Amount = amount,
                    ExchangeRateToUah = 1,
                    AmountUah = amount,
                    SupplierId = null,
                    SupplierName = "",
                    Description = "Оплата боргу: " + debt.CustomerName + " " + debt.CustomerPhone
                };

                db.CashOperations.Add(paymentOperation);
            }

            // A single SaveChanges writes the payment, the debt update and the optional cash
            // operation together.
            db.SaveChanges();

            LoadDebts();

            MessageBox.Show("Оплату боргу прийнято.");
        }

        private void CloseDebtManually_Click(object sender, RoutedEventArgs e)
        {
            DebtViewItem? selected = DebtsGrid.SelectedItem as DebtViewItem;

            if (selected == null)
            {
                MessageBox.Show("Вибери борг у таблиці.");
                return;
            }

            Debt? debt = db.Debts.FirstOrDefault(x => x.Id == selected.Id);

            if (debt == null)
            {
                MessageBox.Show("Борг не знайдено.");
                return;
            }

            MessageBoxResult result = MessageBox.Show(
                "Закрити борг вручну без прийому грошей?\n\n" +
                "Це НЕ додасть гроші в касу.",
                "Підтвердження",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // A manual close zeroes the remainder but leaves PaidAmount as it was. It also adds no
            // DebtPayment or CashOperation, so the shift's cash is unaffected.
            debt.RemainingAmount = 0;
            debt.Status = "Закритий";
            debt.ClosedAt = DateTime.Now;

            db.SaveChanges();

            LoadDebts();

            MessageBox.Show("Борг закрито вручну.");
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // A fresh context drops every tracked entity, so LoadDebts reads the current database
            // state rather than cached objects.
            db.Dispose();
            db = new AppDbContext();
            LoadDebts();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
