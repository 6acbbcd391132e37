/*
 * Handles product returns against an earlier sale. The user finds a receipt by typing or scanning
 * its number, then picks a line and enters a quantity. The return adds stock, writes a return
 * record and, for cash sales, books a negative cash operation in the open shift. A fiscalized sale
 * must first be returned through the same PRRO provider via PrroService, and the outcome is logged
 * with PrroLogService. The fields selectedSale and selectedReceiptItem carry state from search to
 * row selection to the Return button, so a receipt must be found and a row selected before a
 * return can go through.
 */
using Microsoft.EntityFrameworkCore;
using Cyrera.Data;
using Cyrera.Models;
using Cyrera.Services;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Cyrera
{
    public partial class ReturnWindow : Window
    {
        /// <summary>
        /// A single context serves every query and save for the life of the window, so entities it
        /// loaded stay tracked across searches and returns.
        /// </summary>
        private AppDbContext db = new AppDbContext();
        /// <summary>
        /// Set by FindReceipt, and set to null when no sale matches. Every return is made against
        /// this sale.
        /// </summary>
        private Sale? selectedSale;
        /// <summary>
        /// Cleared each time the grid is reloaded, so the user must select a row again after every
        /// search or return.
        /// </summary>
        private ReceiptReturnItem? selectedReceiptItem;

        public ReturnWindow()
        {
            InitializeComponent();
            ReceiptSearchBox.Focus();
        }

        /// <summary>
        /// Enter starts a search, which suits scanners that end their input with Enter. Marking the
        /// key handled keeps it from going further.
        /// </summary>
        private void ReceiptSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                FindReceipt();
                e.Handled = true;
            }
        }

        private void FindReceipt_Click(object sender, RoutedEventArgs e)
        {
            FindReceipt();
        }

        /// <summary>
        /// A missing sale clears every receipt panel and the selected line, so nothing from an
        /// earlier receipt stays on screen to be returned.
        /// </summary>
        private void FindReceipt()
        {
            var receiptNumber = NormalizeReceiptSearchText(ReceiptSearchBox.Text);

            if (string.IsNullOrWhiteSpace(receiptNumber))
            {
                ShowError("Введи номер чека.");
                return;
            }

            // Exact match on the stored receipt number, after normalization.
            selectedSale = db.Sales
                .FirstOrDefault(x => x.ReceiptNumber == receiptNumber);

            if (selectedSale == null)
            {
                ReceiptInfoText.Text = "Чек не знайдено.";
                ReceiptFiscalText.Text = "";
                ReceiptItemsGrid.ItemsSource = null;
                SelectedItemText.Text = "Товар не вибрано";
                ReturnInfoText.Text = "";
                selectedReceiptItem = null;

                ShowError("Чек з номером " + receiptNumber + " не знайдено.");
                return;
            }

            LoadSaleItems();

            StatusText.Foreground = Brushes.Green;
            StatusText.Text = "Чек знайдено.";
        }

        /// <summary>
        /// Accepts either a bare number or scanned text carrying a prefix. For example, the input "
        /// CYRERA_RECEIPT:A-12\r\nx" becomes "A-12\r\nx" after the prefix is cut and the text
        /// trimmed, then "A-12" after the line split. The prefix is matched case-insensitively at
        /// its first position, and anything before it is dropped.
        /// </summary>
        private string NormalizeReceiptSearchText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            text = text.Trim();

            var prefix = "CYRERA_RECEIPT:";
            var index = text.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);

            if (index >= 0)
            {
                text = text.Substring(index + prefix.Length).Trim();
            }

            // Splitting on \r first covers \r\n and a lone \r. The \n split that follows catches a
            // lone \n, so only the first line is kept.
            if (text.Contains("\r"))
            {
                text = text.Split('\r')[0].Trim();
            }

            if (text.Contains("\n"))
            {
                text = text.Split('\n')[0].Trim();
            }

            return text;
        }

        /// <summary>
        /// Builds the grid rows from the sale's items and all its earlier returns, both loaded into
        /// memory. A line's returned quantity is the sum of the returns that carry its SaleItemId,
        /// or 0 when there are none. For example, a line sold as 5 with returns of 2 and 1 shows 3
        /// returned and 2 available.
        /// </summary>
        private void LoadSaleItems()
        {
            if (selectedSale == null)
            {
                return;
            }

            var saleItems = db.SaleItems
                .Where(x => x.SaleId == selectedSale.Id)
                .ToList();

            var returnItems = db.Returns
                .Where(x => x.SaleId == selectedSale.Id)
                .ToList();

            var receiptItems = saleItems
                .Select(x =>
                {
                    var returnedQuantity = returnItems
                        .Where(r => r.SaleItemId == x.Id)
                        .Sum(r => r.Quantity);

                    return new ReceiptReturnItem
                    {
                        SaleItemId = x.Id,
                        ProductId = x.ProductId,
                        ProductName = x.ProductName,
                        Article = x.Article,
                        Quantity = x.Quantity,
                        ReturnedQuantity = returnedQuantity,
                        AvailableQuantity = x.Quantity - returnedQuantity,
                        SellPrice = x.SellPrice,
                        Total = x.Total
                    };
                })
                .ToList();

            ReceiptItemsGrid.ItemsSource = receiptItems;

            // Sales without a receipt number are shown as OLD-<Id>. That label is display text
            // only and is not stored.
            var receiptNumber = string.IsNullOrWhiteSpace(selectedSale.ReceiptNumber)
                ? "OLD-" + selectedSale.Id.ToString()
                : selectedSale.ReceiptNumber;

            ReceiptInfoText.Text =
                "Чек № " + receiptNumber + "\n" +
                "Дата: " + selectedSale.CreatedAt.ToString("dd.MM.yyyy HH:mm") + "\n" +
                "Оплата: " + selectedSale.PaymentMethod + "\n" +
                "Сума: " + selectedSale.TotalAmount.ToString("0.00") + " грн";

            if (selectedSale.IsFiscalized)
            {
                ReceiptFiscalText.Text =
                    "Фіскальний чек\n" +
                    "Провайдер: " + selectedSale.FiscalProvider + "\n" +
                    "Фіскальний код: " + selectedSale.FiscalNumber;
            }
            else
            {
                ReceiptFiscalText.Text = "Звичайний чек Cyrera.";
            }

            // The grid now holds new row objects, so the previous selection no longer points into
            // it and is reset.
            selectedReceiptItem = null;
            SelectedItemText.Text = "Товар не вибрано";
            ReturnInfoText.Text = "";
        }

        private void ReceiptItemsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The result is null when the selection is cleared, for example after the grid
            // reloads. The early return then leaves the text fields as LoadSaleItems set them.
            selectedReceiptItem = ReceiptItemsGrid.SelectedItem as ReceiptReturnItem;

            if (selectedReceiptItem == null)
            {
                return;
            }

            SelectedItemText.Text =
                selectedReceiptItem.ProductName + "\n" +
                selectedReceiptItem.SellPrice.ToString("0.00") + " грн";

            ReturnInfoText.Text =
                "Продано: " + selectedReceiptItem.Quantity.ToString() + "\n" +
                "Вже повернено: " + selectedReceiptItem.ReturnedQuantity.ToString() + "\n" +
                "Можна повернути: " + selectedReceiptItem.AvailableQuantity.ToString();

            // Defaults to returning one unit, or to 0 when the line is already fully returned;
            // Return_Click rejects 0.
            QuantityBox.Text = selectedReceiptItem.AvailableQuantity > 0 ? "1" : "0";
            StatusText.Text = "";
        }

        /// <summary>
        /// All checks run before anything is written, and each failure shows a message and returns
        /// with stock and data untouched. The quantity limit uses AvailableQuantity as computed
        /// when the grid was last loaded.
        /// </summary>
        private async void Return_Click(object sender, RoutedEventArgs e)
        {
            if (selectedSale == null)
            {
                ShowError("Спочатку знайди чек.");
                return;
            }

            if (selectedReceiptItem == null)
            {
                ShowError("Вибери товар з чека.");
                return;
            }

            if (selectedReceiptItem.AvailableQuantity <= 0)
            {
                ShowError("Цей товар уже повністю повернений.");
                return;
            }

            if (!int.TryParse(QuantityBox.Text, out var quantity))
            {
                ShowError("Кількість має бути числом.");
                return;
            }

            if (quantity <= 0)
            {
                ShowError("Кількість має бути більше 0.");
                return;
            }

            if (quantity > selectedReceiptItem.AvailableQuantity)
            {
                ShowError("Не можна повернути більше, ніж залишилось.\n\nМожна повернути: " + selectedReceiptItem.AvailableQuantity.ToString());
                return;
            }

            // The product supplies the barcode and unit for the return record, and its stock is
            // increased below.
            var product = db.Products.FirstOrDefault(x => x.Id == selectedReceiptItem.ProductId);

            if (product == null)
            {
                ShowError("Товар не знайдено в базі.");
                return;
            }

            var currentShift = GetCurrentShift();

            // A cash refund needs an open shift, because AddCashOperationForReturn books the money
            // into it. Non-cash returns may go ahead without one.
            if (selectedSale.PaymentMethod == "Готівка" && currentShift == null)
            {
                ShowError("Для готівкового повернення спочатку відкрий зміну касира.");
                return;
            }

            // The line's unit price times the quantity, for example 49.50 × 2 = 99.00.
            var total = selectedReceiptItem.SellPrice * quantity;

            // The fiscal fields start empty and are filled only after PRRO accepts the return.
            // With no open shift, the cashier name falls back to the one in store settings.
            var returnItem = new ReturnItem
            {
                CreatedAt = DateTime.Now,
                ProductId = product.Id,
                ProductName = selectedReceiptItem.ProductName,
                Article = selectedReceiptItem.Article,
                Barcode = product.Barcode,
                Quantity = quantity,
                Unit = product.Unit,
                SellPrice = selectedReceiptItem.SellPrice,
                Total = total,
                CashierName = currentShift != null
                    ? currentShift.CashierName
                    : GetDefaultCashierName(),
                SaleId = selectedSale.Id,
                SaleItemId = selectedReceiptItem.SaleItemId,
                ReceiptNumber = selectedSale.ReceiptNumber,
                PaymentMethod = selectedSale.PaymentMethod,

                IsFiscalReturn = false,
                FiscalProvider = "",
                FiscalReturnReceiptId = "",
                FiscalReturnNumber = "",
                FiscalReturnQrUrl = "",
                FiscalReturnStatus = "",
                FiscalReturnError = "",
                FiscalReturnedAt = null
            };

            // A fiscal sale needs three things: PRRO enabled in settings, the same provider that
            // made the sale, and an open PRRO shift. Any failure stops the return before any
            // change.
            if (selectedSale.IsFiscalized)
            {
                var settings = db.StoreSettingsTable.FirstOrDefault();

                if (settings == null || !settings.PrroEnabled)
                {
                    ShowError("Чек фіскальний, але ПРРО у налаштуваннях вимкнений.");
                    return;
                }

                // When the sale records no provider, the provider check is skipped.
                if (!string.IsNullOrWhiteSpace(selectedSale.FiscalProvider) &&
                    settings.PrroProvider != selectedSale.FiscalProvider)
                {
                    ShowError(
                        "Повернення має пройти через того самого ПРРО-провайдера, що й продаж.\n\n" +
                        "Продаж був через: " + selectedSale.FiscalProvider + "\n" +
                        "Зараз вибрано: " + settings.PrroProvider);
                    return;
                }

                if (currentShift == null || !currentShift.PrroShiftOpened)
                {
                    ShowError("Для фіскального повернення треба відкрити ПРРО-зміну.");
                    return;
                }

                StatusText.Foreground = Brushes.DarkOrange;
                StatusText.Text = "Створення ПРРО-повернення...";
                ReturnInfoText.Text = "Зачекай, повернення відправляється в ПРРО.";

                // The window takes no input while the return is sent, so no second return and no
                // other receipt can start before this one ends.
                IsEnabled = false;

                // The PRRO call comes before any database write, so a failed fiscal return leaves
                // stock, returns and cash operations unchanged.
                var prro = await PrroService.CreatePrroReturnReceiptAsync(
                    selectedSale,
                    returnItem,
                    settings);

                IsEnabled = true;

                // A failure is logged and shown, and nothing is saved.
                if (!prro.Success)
                {
                    PrroLogService.Add(
                        prro.Provider,
                        "Повернення",
                        false,
                        prro.Status,
                        "ПРРО-повернення не виконано",
                        selectedSale.ReceiptNumber,
                        prro.ReceiptId,
                        prro.FiscalNumber,
                        selectedSale.Id,
                        null,
                        currentShift?.Id,
                        prro.Error);

                    ShowError(
                        "ПРРО-повернення не виконано.\n\n" +
                        "Провайдер: " + prro.Provider + "\n" +
                        "Статус: " + prro.Status + "\n" +
                        "Помилка: " + prro.Error);
                    return;
                }

                returnItem.IsFiscalReturn = true;
                returnItem.FiscalProvider = prro.Provider;
                returnItem.FiscalReturnReceiptId = prro.ReceiptId;
                returnItem.FiscalReturnNumber = prro.FiscalNumber;
                returnItem.FiscalReturnQrUrl = prro.FiscalQrUrl;
                returnItem.FiscalReturnStatus = prro.Status;
                returnItem.FiscalReturnError = prro.Error;
                // Uses the provider's fiscalization time when it gives one, and the local time
                // otherwise.
                returnItem.FiscalReturnedAt = prro.FiscalizedAt ?? DateTime.Now;

                PrroLogService.Add(
                    prro.Provider,
                    "Повернення",
                    true,
                    prro.Status,
                    "Фіскальне повернення виконано",
                    selectedSale.ReceiptNumber,
                    prro.ReceiptId,
                    prro.FiscalNumber,
                    selectedSale.Id,
                    null,
                    currentShift?.Id,
                    "");
            }

            // The stock change is made on the tracked product, so the same SaveChanges stores it
            // together with the return record.
            product.Quantity += quantity;
            db.Returns.Add(returnItem);

            // This save gives returnItem its database Id, which AddCashOperationForReturn needs
            // for the RETURN-<Id> group id.
            db.SaveChanges();

            AddCashOperationForReturn(returnItem, currentShift);

            // Stores the cash operation, if one was added.
            db.SaveChanges();

            // Reloading recomputes the returned and available quantities to include this return.
            LoadSaleItems();
            QuantityBox.Text = "1";

            StatusText.Foreground = Brushes.Green;

            if (returnItem.IsFiscalReturn)
            {
                StatusText.Text =
                    "Фіскальне повернення виконано.\n" +
                    "На склад додано: " + quantity.ToString() + " " + product.Unit + "\n" +
                    "Сума повернення: " + total.ToString("0.00") + " грн\n" +
                    "Фіскальний код повернення: " + returnItem.FiscalReturnNumber;
            }
            else
            {
                StatusText.Text =
                    "Повернення виконано.\n" +
                    "На склад додано: " + quantity.ToString() + " " + product.Unit + "\n" +
                    "Сума повернення: " + total.ToString("0.00") + " грн";
            }
        }

        /// <summary>
        /// Books the refund only for cash sales with an open shift. The amount is negative and in
        /// hryvnia at rate 1, so a total of 99.00 gives Amount and AmountUah of -99.00. The
        /// operation is only added to the context, and the caller saves it.
        /// </summary>
        private void AddCashOperationForReturn(ReturnItem returnItem, CashShift? currentShift)
        {
            if (selectedSale == null)
            {
                return;
            }

            if (currentShift == null)
            {
                return;
            }

            if (selectedSale.PaymentMethod != "Готівка")
            {
                return;
            }

            var operation = new CashOperation
            {
                CreatedAt = DateTime.Now,
                CashShiftId = currentShift.Id,
                CashierName = currentShift.CashierName,
                OperationGroupId = "RETURN-" + returnItem.Id.ToString(),
                OperationType = "Повернення",
                Currency = "UAH",
                Amount = -returnItem.Total,
                ExchangeRateToUah = 1,
                AmountUah = -returnItem.Total,
                SupplierId = null,
                SupplierName = "",
                Description = "Повернення по чеку № " + returnItem.ReceiptNumber + ": " + returnItem.ProductName
            };

            db.CashOperations.Add(operation);
        }

        /// <summary>
        /// If several shifts are open, the one opened most recently is used. Returns null when none
        /// is open.
        /// </summary>
        private CashShift? GetCurrentShift()
        {
            return db.CashShifts
                .Where(x => x.IsOpen)
                .OrderByDescending(x => x.OpenedAt)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns an empty name when no settings row exists.
        /// </summary>
        private string GetDefaultCashierName()
        {
            var settings = db.StoreSettingsTable.FirstOrDefault();

            if (settings == null)
            {
                return "";
            }

            return settings.CashierName;
        }

        private void ShowError(string text)
        {
            StatusText.Foreground = Brushes.Red;
            StatusText.Text = text;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    /// <summary>
    /// One grid row for a receipt line. AvailableQuantity is Quantity minus ReturnedQuantity at
    /// load time, and it stays fixed until LoadSaleItems runs again.
    /// </summary>
    public class ReceiptReturnItem
    {
        public int SaleItemId { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; } = "";
        public string Article { get; set; } = "";
        public int Quantity { get; set; }
        public int ReturnedQuantity { get; set; }
        public int AvailableQuantity { get; set; }
        public decimal SellPrice { get; set; }
        public decimal Total { get; set; }
    }
}
