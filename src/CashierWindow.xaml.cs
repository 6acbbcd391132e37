/*
 * Runs the point-of-sale screen: products are found by typing or scanning, collected into an
 * in-memory cart with stock caps and fixed discount steps, and sold for cash, by IBAN QR payment,
 * or on debt. One AppDbContext field backs the reads and writes, and currentShift is reloaded from
 * the newest open CashShift before most shift-dependent actions, so the database, not the field,
 * holds the shift state. Opening and closing a shift record cash count differences as
 * CashOperation rows and, when PRRO is enabled in StoreSettings, also open or close the PRRO shift
 * through PrroService. A sale is saved and stock reduced before any fiscal call; the fiscal result
 * is written back onto the Sale, and only then is the receipt built from the cart and printed on
 * the printer named in Settings/receipt_printer.txt.
 */
using Microsoft.EntityFrameworkCore;
using Cyrera.Data;
using Cyrera.Models;
using Cyrera.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;
using Microsoft.Win32;

namespace Cyrera
{
    public partial class CashierWindow : Window
    {
        /// <summary>
        /// Product shown in the product card and the one AddProductToCart adds; set from a search
        /// pick or an exact barcode hit, and reset to null by ClearProductCard after a sale.
        /// </summary>
        private Product selectedProduct;
        /// <summary>
        /// Context used across the window. It is replaced with a new instance after an import, a
        /// return and the expenses window, so later queries do not hand back entities this context
        /// already tracks with their old values.
        /// </summary>
        private AppDbContext db = new AppDbContext();
        /// <summary>
        /// Unsaved sale lines held only in memory; AddProductToCart merges repeat scans of one
        /// product into a single line, and the list is cleared after each completed sale.
        /// </summary>
        private List<CartItem> cart = new List<CartItem>();
        /// <summary>
        /// Newest open shift, or null when none is open. Most handlers call LoadCurrentShift first
        /// instead of relying on this field, because shift state lives in the database.
        /// </summary>
        private CashShift currentShift;

        public CashierWindow()
        {
            InitializeComponent();
            // EnsureCreated builds the schema when the database does not exist yet; it does not
            // apply migrations to an existing database.
            db.Database.EnsureCreated();

            // Shift state is read before the shift button and PRRO badge are painted; the empty
            // search that follows leaves the results list empty until the cashier types.
            LoadCurrentShift();
            UpdateShiftButton();
            LoadSearchResults("");
            SearchBox.Focus();
        }

        private void ToggleCashierMenu_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the menu popup; the menu handlers below each close it before running their
            // action, so the popup is not left open over a dialog the action shows.
            CashierMenuPopup.IsOpen = !CashierMenuPopup.IsOpen;
        }

        private void CloseCashierMenu_Click(object sender, RoutedEventArgs e)
        {
            CashierMenuPopup.IsOpen = false;
        }

        private void OpenReceiptsHistoryMenu_Click(object sender, RoutedEventArgs e)
        {
            CashierMenuPopup.IsOpen = false;
            // Menu entries reuse the toolbar handlers, passing the menu's sender and arguments
            // through unchanged.
            OpenReceiptsHistory_Click(sender, e);
        }

        private void OpenPriceChangesMenu_Click(object sender, RoutedEventArgs e)
        {
            CashierMenuPopup.IsOpen = false;
            OpenPriceChanges_Click(sender, e);
        }

        private void OpenBarcodePrintMenu_Click(object sender, RoutedEventArgs e)
        {
            CashierMenuPopup.IsOpen = false;

            BarcodePrintWindow barcodeWindow = new BarcodePrintWindow();
            // Owner keeps the dialog above the cashier window while it is open.
            barcodeWindow.Owner = this;
            barcodeWindow.ShowDialog();
        }

        private void OpenPrinterSettingsMenu_Click(object sender, RoutedEventArgs e)
        {
            CashierMenuPopup.IsOpen = false;

            PrinterSettingsWindow printerWindow = new PrinterSettingsWindow();
            printerWindow.Owner = this;
            printerWindow.ShowDialog();
        }

        private void OpenMoneyMenu_Click(object sender, RoutedEventArgs e)
        {
            CashierMenuPopup.IsOpen = false;
            OpenMoneyWindow_Click(sender, e);
        }

        private void OpenDebtsMenu_Click(object sender, RoutedEventArgs e)
        {
            CashierMenuPopup.IsOpen = false;
            OpenDebtsWindow_Click(sender, e);
        }

        private void ImportProductsMenu_Click(object sender, RoutedEventArgs e)
        {
            CashierMenuPopup.IsOpen = false;
            ImportProducts_Click(sender, e);
        }

        private void OpenReturnMenu_Click(object sender, RoutedEventArgs e)
        {
            CashierMenuPopup.IsOpen = false;
            OpenReturnWindow_Click(sender, e);
        }

        private void OpenLowStockMenu_Click(object sender, RoutedEventArgs e)
        {
            CashierMenuPopup.IsOpen = false;
            OpenLowStock_Click(sender, e);
        }

        private void OpenExpensesMenu_Click(object sender, RoutedEventArgs e)
        {
            CashierMenuPopup.IsOpen = false;
            OpenExpensesWindow_Click(sender, e);
        }

        private void SearchBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter is acted on in SearchBox_KeyDown; any other key release reruns the search on
            // the trimmed text, so the list follows each keystroke.
            if (e.Key == Key.Enter)
            {
                return;
            }

            LoadSearchResults(SearchBox.Text.Trim());
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            string barcode = SearchBox.Text.Trim();

            // An empty box adds nothing: products without a barcode would match it.
            if (barcode == "")
            {
                e.Handled = true;
                return;
            }

            // Exact barcode equality is tried first, so a scanned code picks its product even when
            // the substring search would list other products ahead of it.
            Product exactProduct = db.Products.FirstOrDefault(p => p.Barcode == barcode);

            if (exactProduct != null)
            {
                selectedProduct = exactProduct;
                ShowProduct(selectedProduct);

                // A barcode hit goes straight into the cart; AddProductToCart also clears the box
                // and the list, ready for the next scan.
                AddProductToCart();

                e.Handled = true;
                return;
            }

            // With no exact barcode, Enter takes the first listed result, which is the best-ranked
            // match from FindProducts.
            if (SearchResultsList.Items.Count > 0)
            {
                // Setting SelectedIndex raises SelectionChanged only when the index actually
                // changes, so SelectCurrentSearchItem is called directly to cover a first row that
                // was already selected.
                SearchResultsList.SelectedIndex = 0;
                SelectCurrentSearchItem();

                // selectedProduct is null when the row's Id no longer matches a product, and then
                // nothing is added.
                if (selectedProduct != null)
                {
                    AddProductToCart();
                }
            }

            // Enter is marked handled in each branch, so no other element reacts to the same key
            // press.
            e.Handled = true;
        }

        private void LoadSearchResults(string search)
        {
            search = search.Trim();

            // A blank query clears the list instead of searching; FindProducts with an empty
            // string would match every product that has a name, article or barcode, since any
            // string contains the empty string.
            if (string.IsNullOrWhiteSpace(search))
            {
                SearchResultsList.ItemsSource = null;
                return;
            }

            // Rows hold display-ready text plus the product Id, and the image path is resolved to
            // an absolute path or an empty string; SelectCurrentSearchItem uses the Id to fetch
            // the Product again.
            List<ProductSearchItem> items = FindProducts(db, search)
                .Select(p => new ProductSearchItem
                {
                    Id = p.Id,
                    Name = p.Name,
                    Article = "Арт: " + p.Article,
                    Barcode = "Код: " + p.Barcode,
                    QuantityText = "Є: " + p.Quantity + " " + p.Unit,
                    SellPriceText = p.SellPrice.ToString("0.00") + " грн",
                    ImageFullPath = GetFullImagePath(p.ImagePath)
                })
                .ToList();

            SearchResultsList.ItemsSource = items;
        }

        /// <summary>
        /// Also serves the administrator's catalogue in MainWindow.
        /// </summary>
        internal static List<Product> FindProducts(AppDbContext db, string search)
        {
            // AsEnumerable pulls the whole Products table into memory, and the filter then runs in
            // .NET with current-culture, case-insensitive Contains on name, article and barcode,
            // skipping null or empty fields. Name-prefix matches sort first, then by name, and at
            // most 100 are returned; for the search "bol", "Bolt M8" ranks above "Anchor bolt"
            // although both match.
            return db.Products
                .AsEnumerable()
                .Where(p =>
                    (!string.IsNullOrEmpty(p.Name) && p.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)) ||
                    (!string.IsNullOrEmpty(p.Article) && p.Article.Contains(search, StringComparison.CurrentCultureIgnoreCase)) ||
                    (!string.IsNullOrEmpty(p.Barcode) && p.Barcode.Contains(search, StringComparison.CurrentCultureIgnoreCase))
                )
                .OrderBy(p => !string.IsNullOrEmpty(p.Name) && p.Name.StartsWith(search, StringComparison.CurrentCultureIgnoreCase) ? 0 : 1)
                .ThenBy(p => p.Name)
                .Take(100)
                .ToList();
        }

        internal static string GetFullImagePath(string imagePath)
        {
            // Returns the absolute path only for a file that exists and an empty string otherwise,
            // so bindings get either a loadable path or nothing. Relative paths resolve against
            // the process working directory.
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                return "";
            }

            string fullPath = Path.GetFullPath(imagePath);

            if (!File.Exists(fullPath))
            {
                return "";
            }

            return fullPath;
        }


        /// <summary>
        /// Moving the selection with keys or mouse only shows the product in the card; double-click
        /// or Enter adds it to the cart.
        /// </summary>
        private void SearchResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectCurrentSearchItem();
        }

        private void SearchResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectCurrentSearchItem();

            if (selectedProduct != null)
            {
                AddProductToCart();
            }
        }

        private void SelectCurrentSearchItem()
        {
            // A null selection, such as after the list is cleared, is ignored.
            if (SearchResultsList.SelectedItem is not ProductSearchItem item)
            {
                return;
            }

            // The row carries only display text and the Id, so the Product entity is fetched by
            // that Id.
            selectedProduct = db.Products.FirstOrDefault(p => p.Id == item.Id);

            if (selectedProduct == null)
            {
                return;
            }

            ShowProduct(selectedProduct);
        }

        private void ShowProduct(Product product)
        {
            ProductNameText.Text = product.Name;
            ArticleText.Text = "Артикль: " + product.Article;
            BarcodeText.Text = "Штрихкод: " + product.Barcode;
            StockText.Text = "На складі: " + product.Quantity + " " + product.Unit;
            PriceText.Text = "Ціна: " + product.SellPrice.ToString("0.00") + " грн";

            ShowProductImage(product.ImagePath);
        }

        private void ShowProductImage(string imagePath)
        {
            // The previous picture is cleared first, so a product without a photo never shows the
            // last product's image.
            ProductImage.Source = null;

            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                NoImageText.Text = "Фото нема";
                return;
            }

            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit and releases it, so the image file is not
            // held open while displayed.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Uri needs an absolute path here, hence GetFullPath for relative ImagePath values.
            bitmap.UriSource = new Uri(Path.GetFullPath(imagePath));
            bitmap.EndInit();

            ProductImage.Source = bitmap;
            NoImageText.Text = "";
        }

        private void AddToCart_Click(object sender, RoutedEventArgs e)
        {
            AddProductToCart();
        }

        private void AddProductToCart()
        {
            if (selectedProduct == null)
            {
                MessageBox.Show("Спочатку вибери товар");
                return;
            }

            // A stock of zero or less blocks even the first unit; for a product already in the
            // cart, the line quantity is capped at the stock figure below.
            if (selectedProduct.Quantity <= 0)
            {
                MessageBox.Show("Немає товару на складі");
                return;
            }

            // Lines are keyed by ProductId, so a second scan of the same product raises the
            // quantity instead of adding a row.
            CartItem existing = cart.FirstOrDefault(x => x.ProductId == selectedProduct.Id);

            if (existing != null)
            {
                // Example: with stock 3 and 3 already in the cart the add stops here; with 2 in
                // the cart the line becomes 3.
                if (existing.Quantity >= selectedProduct.Quantity)
                {
                    MessageBox.Show("Більше нема на складі");
                    return;
                }

                existing.Quantity = existing.Quantity + 1;
                existing.Total = existing.Quantity * existing.Price;

                // RecalculateCartItem then sets Price, Total and Profit from OriginalPrice and any
                // discount already on the line.
                RecalculateCartItem(existing);
            }
            else
            {

                // New lines start at one unit, full price and no discount; OriginalPrice keeps the
                // undiscounted price that any later discount is applied to.
                cart.Add(new CartItem
                {
                    ProductId = selectedProduct.Id,
                    Name = selectedProduct.Name,
                    Article = selectedProduct.Article,
                    Unit = selectedProduct.Unit,
                    Quantity = 1,

                    OriginalPrice = selectedProduct.SellPrice,
                    Price = selectedProduct.SellPrice,
                    DiscountPercent = 0,

                    Total = selectedProduct.SellPrice,
                    Profit = selectedProduct.SellPrice - selectedProduct.BuyPrice
                });
            }

            // RefreshCart recalculates every line, rebinds the grid and updates the total before
            // the box is cleared for the next product.
            RefreshCart();

            SearchBox.Text = "";
            LoadSearchResults("");
            SearchBox.Focus();
        }

        private void IncreaseItem_Click(object sender, RoutedEventArgs e)
        {
            CartItem item = CartGrid.SelectedItem as CartItem;

            if (item == null)
            {
                MessageBox.Show("Вибери товар у кошику");
                return;
            }

            // The stock cap uses the product's Quantity as this context returns it, not a value
            // stored on the cart line.
            Product product = db.Products.FirstOrDefault(p => p.Id == item.ProductId);

            if (product == null)
            {
                return;
            }

            // Same cap as AddProductToCart: the line may not exceed the product's stock.
            if (item.Quantity >= product.Quantity)
            {
                MessageBox.Show("Більше нема на складі");
                return;
            }

            item.Quantity = item.Quantity + 1;
            RecalculateCartItem(item);
            RefreshCart();
        }

        private void DecreaseItem_Click(object sender, RoutedEventArgs e)
        {
            CartItem item = CartGrid.SelectedItem as CartItem;

            if (item == null)
            {
                MessageBox.Show("Вибери товар у кошику");
                return;
            }

            // Going from 1 to 0 removes the line rather than keeping a zero-quantity row.
            item.Quantity = item.Quantity - 1;

            if (item.Quantity <= 0)
            {
                cart.Remove(item);
            }
            else
            {
                Product product = db.Products.FirstOrDefault(p => p.Id == item.ProductId);

            if (product != null)
            {
                RecalculateCartItem(item);
            }
            }

            RefreshCart();
        }

        private void RemoveItem_Click(object sender, RoutedEventArgs e)
        {
            CartItem item = CartGrid.SelectedItem as CartItem;

            if (item == null)
            {
                MessageBox.Show("Вибери товар у кошику");
                return;
            }

            // Removes the whole line regardless of its quantity.
            cart.Remove(item);
            RefreshCart();
        }

        private void CartGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Deferred with BeginInvoke so the loop runs after the grid has written the edited
            // value into the CartItem; CellEditEnding itself fires before that write.
            Dispatcher.BeginInvoke(new Action(() =>
            {
            // Iterates over a copy because lines may be removed from cart inside the loop, which
            // would break enumeration of the list itself.
            foreach (var item in cart.ToList())
            {
                Product product = db.Products.FirstOrDefault(p => p.Id == item.ProductId);

                // A quantity edited to zero or below deletes the line.
                if (item.Quantity <= 0)
                {
                    cart.Remove(item);
                    continue;
                }

                // Quantities above stock are clamped down with a message; example: stock 4, typed
                // 10, the line becomes 4.
                if (product != null && item.Quantity > product.Quantity)
                {
                    item.Quantity = product.Quantity;
                    MessageBox.Show("На складі тільки: " + product.Quantity + " " + product.Unit);
                }

                if (product != null)
                {
                    RecalculateCartItem(item);
                }
            }

            RefreshCart();
            }));
        }

        private void ApplyDiscountToSelectedItem(int discountPercent)
        {
            if (!(CartGrid.SelectedItem is CartItem item))
            {
                MessageBox.Show("Вибери товар у кошику.");
                return;
            }

            // Only these steps are accepted; the Discount buttons below pass exactly these values,
            // so the check matters only for any other caller.
            bool allowed =
                discountPercent == 0 ||
                discountPercent == 5 ||
                discountPercent == 10 ||
                discountPercent == 20 ||
                discountPercent == 30;

            if (!allowed)
            {
                MessageBox.Show("Дозволена знижка тільки 0%, 5%, 10%, 20% або 30%.");
                return;
            }

            // The percent replaces any earlier discount; RecalculateCartItem applies it to
            // OriginalPrice, so discounts never compound on an already discounted Price.
            item.DiscountPercent = discountPercent;
            RecalculateCartItem(item);

            RefreshCart();
        }

        private void RecalculateCartItem(CartItem item)
        {
            // A line whose product is gone from the database is left unchanged.
            Product product = db.Products.FirstOrDefault(p => p.Id == item.ProductId);

            if (product == null)
            {
                return;
            }

            // An OriginalPrice of zero or less is refilled from the product's current SellPrice.
            if (item.OriginalPrice <= 0)
            {
                item.OriginalPrice = product.SellPrice;
            }

            // Price is OriginalPrice reduced by the percent and rounded to two decimals, with
            // decimal Math.Round defaulting to round-half-to-even. Example: 199.99 at 5% gives
            // 189.9905, rounded to 189.99; three units make Total 569.97.
            item.Price = Math.Round(item.OriginalPrice * (100 - item.DiscountPercent) / 100m, 2);
            item.Total = item.Quantity * item.Price;
            // Profit uses the product's BuyPrice at the moment of recalculation; with BuyPrice 150
            // in the example above, Profit is 39.99 × 3 = 119.97.
            item.Profit = (item.Price - product.BuyPrice) * item.Quantity;
        }

        private void Discount0_Click(object sender, RoutedEventArgs e)
        {
            // Each discount button sets one fixed percent on the selected cart line.
            ApplyDiscountToSelectedItem(0);
        }
        
        private void Discount5_Click(object sender, RoutedEventArgs e)
        {
            ApplyDiscountToSelectedItem(5);
        }

        private void Discount10_Click(object sender, RoutedEventArgs e)
        {
            ApplyDiscountToSelectedItem(10);
        }

        private void Discount20_Click(object sender, RoutedEventArgs e)
        {
            ApplyDiscountToSelectedItem(20);
        }

        private void Discount30_Click(object sender, RoutedEventArgs e)
        {
            ApplyDiscountToSelectedItem(30);
        }

        /// <summary>
        /// Every line is recalculated on each refresh, so buy prices and totals follow the
        /// database. Setting ItemsSource to null first forces the grid to rebind, because a List
        /// raises no change notifications. WPF refuses that rebind while a row edit is open, so an
        /// open edit is committed first, keeping the typed quantity; one that cannot be committed
        /// (text that is not a number) is cancelled.
        /// </summary>
        private void RefreshCart()
        {
            if (!CartGrid.CommitEdit(DataGridEditingUnit.Row, true))
            {
                CartGrid.CancelEdit(DataGridEditingUnit.Row);
            }

            // Runs after the edit commit above, so a quantity just typed into the grid is part of
            // the recalculation.
            foreach (CartItem item in cart)
            {
                RecalculateCartItem(item);
            }

            CartGrid.ItemsSource = null;
            CartGrid.ItemsSource = cart;

            // The displayed total is the sum of the recalculated line totals, the same amount
            // CompleteSale charges.
            decimal totalSum = cart.Sum(x => x.Total);
            TotalText.Text = "РАЗОМ: " + totalSum.ToString("0.00") + " грн";
        }

        private void ClearCart_Click(object sender, RoutedEventArgs e)
        {
            // Only the in-memory cart is cleared; nothing had been written to the database for it.
            cart.Clear();
            RefreshCart();
            SearchBox.Focus();
        }

        private void LoadCurrentShift()
        {
            // If several shifts are flagged open, the one opened most recently is used; null when
            // none is open.
            currentShift = db.CashShifts
                .Where(x => x.IsOpen)
                .OrderByDescending(x => x.OpenedAt)
                .FirstOrDefault();
        }

        private void UpdateShiftButton()
        {
            // Re-reads the shift, then picks the button text and the PRRO badge from the shift and
            // the first StoreSettings row; a missing settings row counts as PRRO disabled.
            LoadCurrentShift();

            StoreSettings settings = db.StoreSettingsTable.FirstOrDefault();
            bool prroEnabled = settings != null && settings.PrroEnabled;

            // Closed shift: the badge reads PRRO closed when PRRO is enabled, or disabled
            // otherwise, each with its own background.
            if (currentShift == null)
            {
                ShiftButton.Content = "Зміна закрита";
                ShiftButton.Background = new SolidColorBrush(Color.FromRgb(127, 140, 141));

                if (prroEnabled)
                {
                    PrroStatusText.Text = "ПРРО закрито";
                    PrroStatusBorder.Background = new SolidColorBrush(Color.FromRgb(192, 57, 43));
                }
                else
                {
                    PrroStatusText.Text = "ПРРО вимкнено";
                    PrroStatusBorder.Background = new SolidColorBrush(Color.FromRgb(127, 140, 141));
                }

                return;
            }

            ShiftButton.Content = "Зміна відкрита";
            ShiftButton.Background = new SolidColorBrush(Color.FromRgb(45, 137, 239));

            if (!prroEnabled)
            {
                PrroStatusText.Text = "ПРРО вимкнено";
                PrroStatusBorder.Background = new SolidColorBrush(Color.FromRgb(127, 140, 141));
                return;
            }

            // Open shift with PRRO enabled: opened when PrroShiftOpened is set, error when a
            // PrroError is stored, closed otherwise.
            if (currentShift.PrroShiftOpened)
            {
                PrroStatusText.Text = "ПРРО відкрито";
                PrroStatusBorder.Background = new SolidColorBrush(Color.FromRgb(39, 174, 96));
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(currentShift.PrroError))
                {
                    PrroStatusText.Text = "ПРРО помилка";
                    PrroStatusBorder.Background = new SolidColorBrush(Color.FromRgb(211, 84, 0));
                }
                else
                {
                    PrroStatusText.Text = "ПРРО закрито";
                    PrroStatusBorder.Background = new SolidColorBrush(Color.FromRgb(192, 57, 43));
                }
            }
        }

        /// <summary>
        /// Queries the PRRO provider for the stored PrroShiftId and syncs the local open flag with
        /// the reply; API replies and exceptions are logged through PrroLogService and shown to the
        /// cashier.
        /// </summary>
        private async void PrroStatusBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            LoadCurrentShift();
            StoreSettings settings = db.StoreSettingsTable.FirstOrDefault();

            if (settings == null || !settings.PrroEnabled)
            {
                MessageBox.Show(
                    "ПРРО вимкнено в налаштуваннях.",
                    "Стан ПРРО",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (currentShift == null)
            {
                MessageBox.Show(
                    "Зміна касира закрита.\n\n" +
                    "Провайдер: " + settings.PrroProvider + "\n" +
                    "ПРРО-зміна: закрита",
                    "Стан ПРРО",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Without a stored shift id there is nothing to query, so only the locally stored
            // state is shown.
            if (string.IsNullOrWhiteSpace(currentShift.PrroShiftId))
            {
                MessageBox.Show(
                    "Провайдер: " + settings.PrroProvider + "\n" +
                    "ПРРО-зміна: " + (currentShift.PrroShiftOpened ? "Відкрита" : "Закрита") + "\n" +
                    "Статус: " + currentShift.PrroShiftStatus + "\n\n" +
                    "ID ПРРО-зміни не збережений.\n" +
                    "Для API-перевірки потрібно закрити і заново відкрити ПРРО-зміну.",
                    "Стан ПРРО",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            try
            {
                PrroResult checkResult = await PrroService.GetPrroShiftStatusAsync(settings, currentShift.PrroShiftId);

                if (checkResult.Success)
                {
                    currentShift.PrroShiftStatus = checkResult.Status;
                    currentShift.PrroError = "";

                    // Status text is matched by lowercase substring with "close" tested first, so
                    // a status containing both words counts as closed. A status matching neither
                    // leaves PrroShiftOpened as it was but still stores the text. Example:
                    // "CLOSED" clears the flag, "OPENED" sets it.
                    string statusLower = checkResult.Status.ToLower();

                    if (statusLower.Contains("close"))
                    {
                        currentShift.PrroShiftOpened = false;
                        currentShift.PrroClosedAt = DateTime.Now;
                    }
                    else if (statusLower.Contains("open") || statusLower.Contains("active") || statusLower.Contains("created"))
                    {
                        currentShift.PrroShiftOpened = true;
                    }

                    // Saved before UpdateShiftButton, which reloads the shift before painting the
                    // badge.
                    db.SaveChanges();
                    UpdateShiftButton();

                    PrroLogService.Add(
                        checkResult.Provider,
                        "Стан зміни",
                        true,
                        checkResult.Status,
                        "Стан ПРРО-зміни отримано через API",
                        "",
                        checkResult.ReceiptId,
                        checkResult.FiscalNumber,
                        null,
                        null,
                        currentShift.Id,
                        "");

                    MessageBox.Show(
                        "Стан ПРРО-зміни отримано через API.\n\n" +
                        "Провайдер: " + checkResult.Provider + "\n" +
                        "ID зміни: " + checkResult.ReceiptId + "\n" +
                        "Статус: " + checkResult.Status + "\n" +
                        "Фіскальний код: " + checkResult.FiscalNumber,
                        "Стан ПРРО",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    PrroLogService.Add(
                        checkResult.Provider,
                        "Стан зміни",
                        false,
                        checkResult.Status,
                        "Не вдалося отримати стан ПРРО-зміни",
                        "",
                        checkResult.ReceiptId,
                        checkResult.FiscalNumber,
                        null,
                        null,
                        currentShift.Id,
                        checkResult.Error);

                    MessageBox.Show(
                        "Не вдалося отримати стан ПРРО-зміни.\n\n" +
                        "Провайдер: " + checkResult.Provider + "\n" +
                        "Статус: " + checkResult.Status + "\n" +
                        "Помилка: " + checkResult.Error,
                        "Стан ПРРО",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // An exception is logged against the stored shift id and shown; nothing on the
                // shift record is changed or saved here.
                PrroLogService.Add(
                    settings.PrroProvider,
                    "Стан зміни",
                    false,
                    "Exception",
                    "Помилка під час перевірки стану ПРРО-зміни",
                    "",
                    currentShift.PrroShiftId,
                    "",
                    null,
                    null,
                    currentShift.Id,
                    ex.Message);

                MessageBox.Show(
                    "Помилка під час перевірки стану ПРРО-зміни.\n\n" + ex.Message,
                    "Стан ПРРО",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Gate run before a sale: passes when PRRO is disabled or settings are missing, blocks
        /// with a message when no shift is open or its PRRO shift is not open, and blocks when the
        /// shift's stored provider differs from the configured one.
        /// </summary>
        private bool EnsurePrroReadyForSale()
        {
            LoadCurrentShift();

            StoreSettings settings = db.StoreSettingsTable.FirstOrDefault();

            if (settings == null || !settings.PrroEnabled)
            {
                return true;
            }

            if (currentShift == null || !currentShift.PrroShiftOpened)
            {
                MessageBox.Show(
                    "ПРРО увімкнений, але ПРРО-зміна не відкрита.\n\n" +
                    "Натисніть кнопку \"Зміна\", щоб відкрити ПРРО-зміну.",
                    "ПРРО",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return false;
            }

            // An empty provider on the shift skips this comparison; a shift opened under one
            // provider blocks sales after settings switch to another until the shift is closed and
            // reopened.
            if (!string.IsNullOrWhiteSpace(currentShift.PrroProvider) &&
                currentShift.PrroProvider != settings.PrroProvider)
            {
                MessageBox.Show(
                    "ПРРО-зміна відкрита для іншого провайдера.\n\n" +
                    "Поточний провайдер у налаштуваннях: " + settings.PrroProvider + "\n" +
                    "Провайдер відкритої зміни: " + currentShift.PrroProvider + "\n\n" +
                    "Закрийте поточну зміну і відкрийте нову.",
                    "ПРРО",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens the PRRO shift for the current cashier shift and stores the outcome on it. With
        /// PRRO disabled it clears the shift's PRRO fields instead, and with no open shift it does
        /// nothing.
        /// </summary>
        private async Task OpenPrroShiftForCurrentShiftAsync()
        {
            LoadCurrentShift();

            if (currentShift == null)
            {
                return;
            }

            StoreSettings prroSettings = db.StoreSettingsTable.FirstOrDefault();

            if (prroSettings == null || !prroSettings.PrroEnabled)
            {
                currentShift.PrroShiftOpened = false;
                currentShift.PrroProvider = "";
                currentShift.PrroShiftStatus = "";
                currentShift.PrroError = "";
                db.SaveChanges();
                UpdateShiftButton();
                return;
            }

            // The shift button is disabled with a progress label while awaiting, so a second click
            // cannot start another open; the finally block re-enables it and UpdateShiftButton
            // restores its label.
            ShiftButton.IsEnabled = false;
            ShiftButton.Content = "Відкриття ПРРО...";
            ShiftButton.UpdateLayout();

            try
            {
                PrroResult prroResult = await PrroService.OpenPrroShiftAsync(prroSettings);

                if (prroResult.Success)
                {
                    currentShift.PrroShiftOpened = true;
                    currentShift.PrroProvider = prroSettings.PrroProvider;
                    currentShift.PrroShiftId = prroResult.ReceiptId;
                    // An empty status from the provider is stored as OPENED; the result's
                    // ReceiptId is kept as PrroShiftId, which the status check later sends to the
                    // provider.
                    currentShift.PrroShiftStatus = string.IsNullOrWhiteSpace(prroResult.Status) ? "OPENED" : prroResult.Status;
                    currentShift.PrroOpenedAt = DateTime.Now;
                    currentShift.PrroError = "";
                    db.SaveChanges();

                    PrroLogService.Add(
                        prroSettings.PrroProvider,
                        "Відкриття зміни",
                        true,
                        currentShift.PrroShiftStatus,
                        "ПРРО-зміну відкрито",
                        "",
                        prroResult.ReceiptId,
                        prroResult.FiscalNumber,
                        null,
                        null,
                        currentShift.Id,
                        "");

                    MessageBox.Show(
                        "ПРРО-зміну відкрито.\n\n" +
                        "Провайдер: " + prroSettings.PrroProvider + "\n" +
                        "ID зміни: " + currentShift.PrroShiftId + "\n" +
                        "Статус: " + currentShift.PrroShiftStatus,
                        "ПРРО",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    // The lowercased error is matched against phrases saying the cashier is
                    // already working or the shift is already open; such a reply is treated as
                    // success with status ALREADY_OPENED.
                    string errorText = (prroResult.Error ?? "").ToLower();

                    bool cashierAlreadyWorking =
                        errorText.Contains("касир вже працює") ||
                        errorText.Contains("вже відкрита") ||
                        errorText.Contains("already opened") ||
                        errorText.Contains("already open");

                    if (cashierAlreadyWorking)
                    {
                        // PrroShiftId is not updated on this path, so it keeps whatever value the
                        // shift already held.
                        currentShift.PrroShiftOpened = true;
                        currentShift.PrroProvider = prroSettings.PrroProvider;
                        currentShift.PrroShiftStatus = "ALREADY_OPENED";
                        currentShift.PrroOpenedAt = DateTime.Now;
                        currentShift.PrroError = "";
                        db.SaveChanges();

                        PrroLogService.Add(
                            prroSettings.PrroProvider,
                            "Відкриття зміни",
                            true,
                            "ALREADY_OPENED",
                            "ПРРО-зміна вже була відкрита",
                            "",
                            prroResult.ReceiptId,
                            prroResult.FiscalNumber,
                            null,
                            null,
                            currentShift.Id,
                            "");

                        MessageBox.Show(
                            "ПРРО-зміна вже була відкрита.\n\n" +
                            "Провайдер: " + prroSettings.PrroProvider,
                            "ПРРО",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        // A genuine failure stores status and error on the shift with the open
                        // flag cleared, which UpdateShiftButton shows as the error badge.
                        currentShift.PrroShiftOpened = false;
                        currentShift.PrroProvider = prroSettings.PrroProvider;
                        currentShift.PrroShiftStatus = prroResult.Status;
                        currentShift.PrroError = prroResult.Error;
                        db.SaveChanges();

                        PrroLogService.Add(
                            prroSettings.PrroProvider,
                            "Відкриття зміни",
                            false,
                            prroResult.Status,
                            "Не вдалося відкрити ПРРО-зміну",
                            "",
                            prroResult.ReceiptId,
                            prroResult.FiscalNumber,
                            null,
                            null,
                            currentShift.Id,
                            prroResult.Error);

                        MessageBox.Show(
                            "Не вдалося відкрити ПРРО-зміну.\n\n" +
                            "Провайдер: " + prroSettings.PrroProvider + "\n" +
                            "Статус: " + prroResult.Status + "\n" +
                            "Помилка: " + prroResult.Error,
                            "ПРРО",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
            }
            finally
            {
                ShiftButton.IsEnabled = true;
                UpdateShiftButton();
            }
        }

        /// <summary>
        /// Closes the PRRO shift before the cashier shift closes. Returns true when there is
        /// nothing to close, on success, or when the provider reports no open shift; on any other
        /// failure the cashier chooses, and the result says whether the caller may go on closing
        /// the cashier shift.
        /// </summary>
        private async Task<bool> ClosePrroShiftForCurrentShiftAsync()
        {
            LoadCurrentShift();

            if (currentShift == null || !currentShift.PrroShiftOpened)
            {
                return true;
            }

            StoreSettings prroSettings = db.StoreSettingsTable.FirstOrDefault();

            if (prroSettings == null || !prroSettings.PrroEnabled)
            {
                return true;
            }

            ShiftButton.IsEnabled = false;
            ShiftButton.Content = "Закриття ПРРО...";
            ShiftButton.UpdateLayout();

            try
            {
                PrroResult prroResult = await PrroService.ClosePrroShiftAsync(prroSettings);

                if (prroResult.Success)
                {
                    currentShift.PrroShiftOpened = false;
                    currentShift.PrroProvider = prroSettings.PrroProvider;
                    currentShift.PrroShiftStatus = string.IsNullOrWhiteSpace(prroResult.Status) ? "CLOSED" : prroResult.Status;
                    currentShift.PrroClosedAt = DateTime.Now;
                    currentShift.PrroError = "";
                    db.SaveChanges();

                    PrroLogService.Add(
                        prroSettings.PrroProvider,
                        "Закриття зміни",
                        true,
                        currentShift.PrroShiftStatus,
                        "ПРРО-зміну закрито",
                        "",
                        prroResult.ReceiptId,
                        prroResult.FiscalNumber,
                        null,
                        null,
                        currentShift.Id,
                        "");

                    MessageBox.Show(
                        "ПРРО-зміну закрито.\n\n" +
                        "Провайдер: " + prroSettings.PrroProvider,
                        "ПРРО",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return true;
                }
                else
                {
                    // Phrases meaning no open shift exists are taken as already closed, so that
                    // reply does not block closing the cashier shift.
                    string errorText = (prroResult.Error ?? "").ToLower();

                    bool alreadyClosed =
                        errorText.Contains("не знайдено відкриту зміну") ||
                        errorText.Contains("відкрита зміна відсутня") ||
                        errorText.Contains("shift not found") ||
                        errorText.Contains("no open shift");

                    if (alreadyClosed)
                    {
                        currentShift.PrroShiftOpened = false;
                        currentShift.PrroProvider = prroSettings.PrroProvider;
                        currentShift.PrroShiftStatus = "ALREADY_CLOSED";
                        currentShift.PrroClosedAt = DateTime.Now;
                        currentShift.PrroError = "";
                        db.SaveChanges();

                        PrroLogService.Add(
                            prroSettings.PrroProvider,
                            "Закриття зміни",
                            true,
                            "ALREADY_CLOSED",
                            "ПРРО-зміна вже була закрита",
                            "",
                            prroResult.ReceiptId,
                            prroResult.FiscalNumber,
                            null,
                            null,
                            currentShift.Id,
                            "");

                        return true;
                    }

                    // On a genuine failure PrroShiftOpened stays true, so the badge keeps showing
                    // the PRRO shift as open while the status and error are stored on the shift.
                    currentShift.PrroShiftStatus = prroResult.Status;
                    currentShift.PrroError = prroResult.Error;
                    db.SaveChanges();

                    PrroLogService.Add(
                        prroSettings.PrroProvider,
                        "Закриття зміни",
                        false,
                        prroResult.Status,
                        "Не вдалося закрити ПРРО-зміну",
                        "",
                        prroResult.ReceiptId,
                        prroResult.FiscalNumber,
                        null,
                        null,
                        currentShift.Id,
                        prroResult.Error);

                    MessageBoxResult result = MessageBox.Show(
                        "Не вдалося закрити ПРРО-зміну.\n\n" +
                        "Провайдер: " + prroSettings.PrroProvider + "\n" +
                        "Статус: " + prroResult.Status + "\n" +
                        "Помилка: " + prroResult.Error + "\n\n" +
                        "Закрити зміну Cyrera все одно?",
                        "ПРРО",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    return result == MessageBoxResult.Yes;
                }
            }
            finally
            {
                ShiftButton.IsEnabled = true;
                UpdateShiftButton();
            }
        }

        /// <summary>
        /// Returns true when a shift is open, otherwise offers to open one; the result is whether a
        /// shift exists after OpenNewShift, so cancelling its dialog returns false. The PRRO shift
        /// is not opened here, so with PRRO enabled the later EnsurePrroReadyForSale check still
        /// stops the sale.
        /// </summary>
        private bool EnsureShiftOpen()
        {
            LoadCurrentShift();

            if (currentShift != null)
            {
                return true;
            }

            var result = MessageBox.Show(
                "Зміна касира не відкрита. Відкрити зміну зараз?",
                "Зміна касира",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                return false;
            }

            OpenNewShift();
            return currentShift != null;
        }

        /// <summary>
        /// Opens a cashier shift from the counts entered in CashShiftDialog, books any gap against
        /// the last closed shift's closing counts, and writes one opening operation per currency
        /// with a positive amount.
        /// </summary>
        private void OpenNewShift()
        {
            LoadCurrentShift();

            if (currentShift != null)
            {
                MessageBox.Show("Зміна вже відкрита.");
                return;
            }

            StoreSettings settings = db.StoreSettingsTable.FirstOrDefault();

            // Default name passed to the dialog: the settings' CashierName when filled, otherwise
            // the literal here.
            string defaultCashierName = "Касир";

            if (settings != null && !string.IsNullOrWhiteSpace(settings.CashierName))
            {
                defaultCashierName = settings.CashierName;
            }

            CashShiftDialog dialog = new CashShiftDialog(defaultCashierName);
            dialog.Owner = this;

            // A cancelled dialog leaves no shift and no operations behind.
            bool? result = dialog.ShowDialog();

            if (result != true)
            {
                return;
            }

            // The last closed shift by ClosedAt supplies the previous closing counts; with none,
            // they stay 0.
            CashShift lastClosedShift = db.CashShifts
                .Where(x => x.IsOpen == false && x.ClosedAt != null)
                .OrderByDescending(x => x.ClosedAt)
                .FirstOrDefault();

            decimal previousCash = 0;
            decimal previousUsd = 0;
            decimal previousEur = 0;

            if (lastClosedShift != null)
            {
                previousCash = lastClosedShift.ClosingCash;
                previousUsd = lastClosedShift.ClosingUsd;
                previousEur = lastClosedShift.ClosingEur;
            }

            // A positive difference means less money is in the drawer now than the last close
            // left. Example: closed with 1000 UAH, opened with 800: difference 200, booked below
            // as a -200 removal; opened with 1200: difference -200, booked as a +200 deposit.
            decimal differenceCash = previousCash - dialog.EnteredCash;
            decimal differenceUsd = previousUsd - dialog.EnteredUsd;
            decimal differenceEur = previousEur - dialog.EnteredEur;

            CashShift shift = new CashShift
            {
                OpenedAt = DateTime.Now,
                CashierName = dialog.EnteredCashierName,

                OpeningCash = dialog.EnteredCash,
                OpeningUsd = dialog.EnteredUsd,
                OpeningEur = dialog.EnteredEur,

                PreviousClosingCash = previousCash,
                PreviousClosingUsd = previousUsd,
                PreviousClosingEur = previousEur,

                BetweenShiftDifferenceCash = differenceCash,
                BetweenShiftDifferenceUsd = differenceUsd,
                BetweenShiftDifferenceEur = differenceEur,

                ClosingCash = 0,
                ClosingUsd = 0,
                ClosingEur = 0,

                TotalCash = 0,
                TotalIban = 0,
                TotalSales = 0,
                ReceiptsCount = 0,

                IsOpen = true
            };

            // Saved first so the shift receives its Id, which the operations below reference
            // through CashShiftId.
            db.CashShifts.Add(shift);
            db.SaveChanges();

            // Gap operations are written only when a previous closed shift exists, share one group
            // id, and are skipped for a currency whose difference is 0. Without a previous shift,
            // only the opening amounts are recorded.
            if (lastClosedShift != null)
            {
                string differenceGroupId = Guid.NewGuid().ToString();

                if (differenceCash != 0)
                {
                    // The sign is flipped so Amount reads as a drawer movement: negative for money
                    // taken out, positive for money put in.
                    decimal amount = differenceCash > 0 ? -differenceCash : Math.Abs(differenceCash);

                    CashOperation cashDifference = new CashOperation
                    {
                        CreatedAt = DateTime.Now,
                        CashShiftId = shift.Id,
                        CashierName = shift.CashierName,
                        OperationGroupId = differenceGroupId,
                        OperationType = differenceCash > 0 ? "Вилучення між змінами" : "Довнесення між змінами",
                        Currency = "UAH",
                        Amount = amount,
                        ExchangeRateToUah = 1,
                        AmountUah = amount,
                        SupplierId = null,
                        SupplierName = "",
                        Description = differenceCash > 0
                            ? "Гроші вилучені з каси між змінами"
                            : "Гроші довнесені в касу між змінами"
                    };

                    db.CashOperations.Add(cashDifference);
                }

                if (differenceUsd != 0)
                {
                    decimal amount = differenceUsd > 0 ? -differenceUsd : Math.Abs(differenceUsd);

                    // USD and EUR rows carry an exchange rate and AmountUah of 0, so only UAH rows
                    // contribute to AmountUah.
                    CashOperation usdDifference = new CashOperation
                    {
                        CreatedAt = DateTime.Now,
                        CashShiftId = shift.Id,
                        CashierName = shift.CashierName,
                        OperationGroupId = differenceGroupId,
                        OperationType = differenceUsd > 0 ? "Вилучення між змінами" : "Довнесення між змінами",
                        Currency = "USD",
                        Amount = amount,
                        ExchangeRateToUah = 0,
                        AmountUah = 0,
                        SupplierId = null,
                        SupplierName = "",
                        Description = differenceUsd > 0
                            ? "Долари вилучені з каси між змінами"
                            : "Долари довнесені в касу між змінами"
                    };

                    db.CashOperations.Add(usdDifference);
                }

                if (differenceEur != 0)
                {
                    decimal amount = differenceEur > 0 ? -differenceEur : Math.Abs(differenceEur);

                    CashOperation eurDifference = new CashOperation
                    {
                        CreatedAt = DateTime.Now,
                        CashShiftId = shift.Id,
                        CashierName = shift.CashierName,
                        OperationGroupId = differenceGroupId,
                        OperationType = differenceEur > 0 ? "Вилучення між змінами" : "Довнесення між змінами",
                        Currency = "EUR",
                        Amount = amount,
                        ExchangeRateToUah = 0,
                        AmountUah = 0,
                        SupplierId = null,
                        SupplierName = "",
                        Description = differenceEur > 0
                            ? "Євро вилучені з каси між змінами"
                            : "Євро довнесені в касу між змінами"
                    };

                    db.CashOperations.Add(eurDifference);
                }
            }

            // Opening operations get their own group id, separate from the gap operations.
            string openingGroupId = Guid.NewGuid().ToString();

            // Only positive opening amounts produce a row; CloseCurrentShift falls back to the
            // shift's Opening fields when no opening row exists.
            if (shift.OpeningCash > 0)
            {
                CashOperation cashOpening = new CashOperation
                {
                    CreatedAt = DateTime.Now,
                    CashShiftId = shift.Id,
                    CashierName = shift.CashierName,
                    OperationGroupId = openingGroupId,
                    OperationType = "Відкриття зміни",
                    Currency = "UAH",
                    Amount = shift.OpeningCash,
                    ExchangeRateToUah = 1,
                    AmountUah = shift.OpeningCash,
                    SupplierId = null,
                    SupplierName = "",
                    Description = "Стартова готівка UAH при відкритті зміни"
                };

                db.CashOperations.Add(cashOpening);
            }

            if (shift.OpeningUsd > 0)
            {
                CashOperation usdOpening = new CashOperation
                {
                    CreatedAt = DateTime.Now,
                    CashShiftId = shift.Id,
                    CashierName = shift.CashierName,
                    OperationGroupId = openingGroupId,
                    OperationType = "Відкриття зміни",
                    Currency = "USD",
                    Amount = shift.OpeningUsd,
                    ExchangeRateToUah = 0,
                    AmountUah = 0,
                    SupplierId = null,
                    SupplierName = "",
                    Description = "Стартові долари USD при відкритті зміни"
                };

                db.CashOperations.Add(usdOpening);
            }

            if (shift.OpeningEur > 0)
            {
                CashOperation eurOpening = new CashOperation
                {
                    CreatedAt = DateTime.Now,
                    CashShiftId = shift.Id,
                    CashierName = shift.CashierName,
                    OperationGroupId = openingGroupId,
                    OperationType = "Відкриття зміни",
                    Currency = "EUR",
                    Amount = shift.OpeningEur,
                    ExchangeRateToUah = 0,
                    AmountUah = 0,
                    SupplierId = null,
                    SupplierName = "",
                    Description = "Стартові євро EUR при відкритті зміни"
                };

                db.CashOperations.Add(eurOpening);
            }

            // One save commits the gap and opening operations; currentShift is then set directly
            // to the new entity.
            db.SaveChanges();

            currentShift = shift;
            UpdateShiftButton();
        }

        /// <summary>
        /// Closes the open shift: totals its sales, computes the expected drawer per currency, lets
        /// the cashier enter counted amounts in CashShiftDialog, and books any difference before
        /// marking the shift closed. Cancelling the dialog changes nothing.
        /// </summary>
        private void CloseCurrentShift()
        {
            LoadCurrentShift();

            if (currentShift == null)
            {
                MessageBox.Show("Немає відкритої зміни");
                return;
            }

            List<Sale> shiftSales = db.Sales
                .Where(x => x.CashShiftId == currentShift.Id)
                .ToList();

            // Cash and IBAN totals are split by PaymentMethod text, where both "Безготівка IBAN"
            // and "Безготівка" count as IBAN. TotalSales sums every method, so debt sales appear
            // in it but in neither split: 500 cash, 300 IBAN and 200 on debt give 500, 300 and
            // 1000.
            decimal totalCash = shiftSales
                .Where(x => x.PaymentMethod == "Готівка")
                .Sum(x => x.TotalAmount);

            decimal totalIban = shiftSales
                .Where(x => x.PaymentMethod == "Безготівка IBAN" ||
                            x.PaymentMethod == "Безготівка")
                .Sum(x => x.TotalAmount);

            decimal totalSales = shiftSales.Sum(x => x.TotalAmount);

            // Expected drawer amounts are summed per currency from this shift's operations,
            // leaving out the between-shift gap rows; the opening operation already carries the
            // counted opening amount.
            List<CashOperation> cashOperations = db.CashOperations
                .Where(x =>
                    x.CashShiftId == currentShift.Id &&
                    x.OperationType != "Вилучення між змінами" &&
                    x.OperationType != "Довнесення між змінами")
                .ToList();

            // When no opening row exists in any currency, the shift's stored opening amounts are
            // added instead. Example: an opening row of 1000 UAH plus a 500 cash sale and no other
            // operations give an expected 1500.
            bool hasOpening = cashOperations.Any(x => x.OperationType == "Відкриття зміни");

            decimal expectedCash = cashOperations
                .Where(x => x.Currency == "UAH")
                .Sum(x => x.Amount);

            decimal expectedUsd = cashOperations
                .Where(x => x.Currency == "USD")
                .Sum(x => x.Amount);

            decimal expectedEur = cashOperations
                .Where(x => x.Currency == "EUR")
                .Sum(x => x.Amount);

            if (!hasOpening)
            {
                expectedCash += currentShift.OpeningCash;
                expectedUsd += currentShift.OpeningUsd;
                expectedEur += currentShift.OpeningEur;
            }

            CashShiftDialog dialog = new CashShiftDialog(
                currentShift,
                totalCash,
                totalIban,
                totalSales,
                shiftSales.Count,
                expectedCash,
                expectedUsd,
                expectedEur);

            dialog.Owner = this;

            bool? result = dialog.ShowDialog();

            if (result != true)
            {
                return;
            }

            // Difference is counted minus expected, the reverse of OpenNewShift's sign: expected
            // 1500 and counted 1450 give -50, booked as a shortage; counted 1520 gives +20, a
            // surplus.
            decimal differenceCash = dialog.EnteredCash - expectedCash;
            decimal differenceUsd = dialog.EnteredUsd - expectedUsd;
            decimal differenceEur = dialog.EnteredEur - expectedEur;

            // The closing difference rows share one group id; a currency with no difference gets
            // no row.
            string groupId = Guid.NewGuid().ToString();

            if (differenceCash != 0)
            {
                CashOperation cashDifference = new CashOperation
                {
                    CreatedAt = DateTime.Now,
                    CashShiftId = currentShift.Id,
                    CashierName = dialog.EnteredCashierName,
                    OperationGroupId = groupId,
                    OperationType = "Різниця при закритті зміни",
                    Currency = "UAH",
                    Amount = differenceCash,
                    ExchangeRateToUah = 1,
                    AmountUah = differenceCash,
                    SupplierId = null,
                    SupplierName = "",
                    Description = differenceCash < 0
                        ? "Нестача готівки при закритті зміни"
                        : "Надлишок готівки при закритті зміни"
                };

                db.CashOperations.Add(cashDifference);
            }

            if (differenceUsd != 0)
            {
                CashOperation usdDifference = new CashOperation
                {
                    CreatedAt = DateTime.Now,
                    CashShiftId = currentShift.Id,
                    CashierName = dialog.EnteredCashierName,
                    OperationGroupId = groupId,
                    OperationType = "Різниця при закритті зміни",
                    Currency = "USD",
                    Amount = differenceUsd,
                    ExchangeRateToUah = 0,
                    AmountUah = 0,
                    SupplierId = null,
                    SupplierName = "",
                    Description = differenceUsd < 0
                        ? "Нестача USD при закритті зміни"
                        : "Надлишок USD при закритті зміни"
                };

                db.CashOperations.Add(usdDifference);
            }

            if (differenceEur != 0)
            {
                CashOperation eurDifference = new CashOperation
                {
                    CreatedAt = DateTime.Now,
                    CashShiftId = currentShift.Id,
                    CashierName = dialog.EnteredCashierName,
                    OperationGroupId = groupId,
                    OperationType = "Різниця при закритті зміни",
                    Currency = "EUR",
                    Amount = differenceEur,
                    ExchangeRateToUah = 0,
                    AmountUah = 0,
                    SupplierId = null,
                    SupplierName = "",
                    Description = differenceEur < 0
                        ? "Нестача EUR при закритті зміни"
                        : "Надлишок EUR при закритті зміни"
                };

                db.CashOperations.Add(eurDifference);
            }

            // The counted amounts become ClosingCash, ClosingUsd and ClosingEur, which the next
            // OpenNewShift compares against; the rows and the shift update are committed in one
            // SaveChanges.
            currentShift.CashierName = dialog.EnteredCashierName;
            currentShift.ClosedAt = DateTime.Now;
            currentShift.TotalCash = totalCash;
            currentShift.TotalIban = totalIban;
            currentShift.TotalSales = totalSales;
            currentShift.ReceiptsCount = shiftSales.Count;
            currentShift.ClosingCash = dialog.EnteredCash;
            currentShift.ClosingUsd = dialog.EnteredUsd;
            currentShift.ClosingEur = dialog.EnteredEur;
            currentShift.IsOpen = false;

            db.SaveChanges();

            currentShift = null;
            UpdateShiftButton();
        }

        /// <summary>
        /// One button drives the whole shift cycle. With no open shift it opens one, then the PRRO
        /// shift when enabled. With an open shift whose PRRO shift should be open but is not, a
        /// click only retries the PRRO open. Otherwise it closes: refused while the cart has lines,
        /// then the PRRO shift, then the cashier shift.
        /// </summary>
        private async void OpenShift_Click(object sender, RoutedEventArgs e)
        {
            LoadCurrentShift();

            if (currentShift == null)
            {
                OpenNewShift();

                // Re-read because the cashier may have cancelled the open dialog; in that case no
                // PRRO open is attempted.
                LoadCurrentShift();

                if (currentShift == null)
                {
                    UpdateShiftButton();
                    return;
                }

                StoreSettings prroSettingsAfterOpen = db.StoreSettingsTable.FirstOrDefault();

                if (prroSettingsAfterOpen != null && prroSettingsAfterOpen.PrroEnabled)
                {
                    await OpenPrroShiftForCurrentShiftAsync();
                }

                UpdateShiftButton();
            }
            else
            {
                StoreSettings prroSettings = db.StoreSettingsTable.FirstOrDefault();

                if (prroSettings != null && prroSettings.PrroEnabled && !currentShift.PrroShiftOpened)
                {
                    await OpenPrroShiftForCurrentShiftAsync();
                    UpdateShiftButton();
                    return;
                }

                if (cart.Count > 0)
                {
                    MessageBox.Show("У кошику є товари. Спочатку заверши продаж або очисти кошик.");
                    return;
                }
                // The PRRO shift is closed before the closing dialog appears, so cancelling that
                // dialog leaves the cashier shift open with PRRO closed, and the next click
                // reopens PRRO instead of closing.
                bool prroClosed = await ClosePrroShiftForCurrentShiftAsync();

                if (!prroClosed)
                {
                    UpdateShiftButton();
                    return;
                }
                CloseCurrentShift();

                UpdateShiftButton();
            }
        }

        private void Sell_Click(object sender, RoutedEventArgs e)
        {
            // Cash sale without a printed receipt; SellWithReceipt_Click below is the same sale
            // with printing.
            CompleteSale(false, "Готівка");
        }

        private void SellWithReceipt_Click(object sender, RoutedEventArgs e)
        {
            CompleteSale(true, "Готівка");
        }
        private void SellCashless_Click(object sender, RoutedEventArgs e)
        {
            // Cashless sale: checks the cart, shift, PRRO gate and the store's IBAN and recipient,
            // shows the QR payment window, and completes the sale only when that window returns
            // true.
            if (cart.Count == 0)
            {
                MessageBox.Show("Кошик пустий");
                return;
            }

            if (!EnsureShiftOpen())
            {
                MessageBox.Show("Продаж скасовано. Зміна не відкрита.");
                return;
            }

            LoadCurrentShift();

            if (!EnsurePrroReadyForSale())
            {
                SearchBox.Focus();
                return;
            }

            // Total is taken from the line totals as RefreshCart last computed them and shown in
            // the QR window.
            decimal total = cart.Sum(x => x.Total);

            StoreSettings settings = db.StoreSettingsTable.FirstOrDefault();

            // Missing settings, IBAN or recipient stop the sale before the payment window opens,
            // since that window receives the settings.
            if (settings == null)
            {
                MessageBox.Show("Не заповнені дані магазину");
                return;
            }

            if (string.IsNullOrWhiteSpace(settings.BankIban))
            {
                MessageBox.Show("У даних магазину не заповнений IBAN");
                return;
            }

            if (string.IsNullOrWhiteSpace(settings.BankRecipientName))
            {
                MessageBox.Show("У даних магазину не заповнений отримувач платежу");
                return;
            }

            // The receipt number is the current local time to the second as fourteen digits; it
            // goes to the QR window and then to CompleteSale, so the payment and the sale carry
            // the same number.
            string receiptNumber = DateTime.Now.ToString("yyyyMMddHHmmss");

            QrPaymentWindow paymentWindow = new QrPaymentWindow(total, settings, receiptNumber);
            bool? paymentResult = paymentWindow.ShowDialog();

            if (paymentResult != true)
            {
                MessageBox.Show("QR-оплату скасовано. Продаж не проведено.");
                SearchBox.Focus();
                return;
            }

            // Cashless sales always print a receipt.
            CompleteSale(true, "Безготівка IBAN", receiptNumber);
        }

        private void SellDebt_Click(object sender, RoutedEventArgs e)
        {
            // Debt sale: checks shift, cart and stock before asking for the customer in
            // DebtSaleDialog; CompleteDebtSale runs the same checks again after the dialog closes.
            if (!EnsureShiftOpen())
            {
                MessageBox.Show("Продаж у борг скасовано. Зміна не відкрита.");
                return;
            }

            // Re-read after EnsureShiftOpen, which may have just opened a shift.
            LoadCurrentShift();

            if (currentShift == null)
            {
                MessageBox.Show("Не вдалося визначити відкриту зміну.");
                return;
            }

            if (cart.Count == 0)
            {
                MessageBox.Show("Кошик пустий");
                return;
            }

            // Any line without a product or over stock stops the whole sale before anything is
            // written.
            foreach (CartItem item in cart)
            {
                Product product = db.Products.FirstOrDefault(p => p.Id == item.ProductId);

                if (product == null)
                {
                    MessageBox.Show("Товар не знайдено: " + item.Name);
                    return;
                }

                if (item.Quantity > product.Quantity)
                {
                    MessageBox.Show("Недостатньо товару: " + item.Name);
                    return;
                }
            }

            // Totals are recomputed from quantity and price, so the amount passed to the dialog
            // matches the cart lines.
            foreach (var item in cart)
            {
                item.Total = item.Quantity * item.Price;
            }

            decimal total = cart.Sum(x => x.Total);

            DebtSaleDialog debtDialog = new DebtSaleDialog(total);
            debtDialog.Owner = this;

            bool? debtResult = debtDialog.ShowDialog();

            if (debtResult != true)
            {
                return;
            }

            CompleteDebtSale(
                debtDialog.CustomerName,
                debtDialog.CustomerPhone,
                debtDialog.Description);
        }

        /// <summary>
        /// Records the debt sale: a Sale with payment method "Борг", its SaleItems, reduced stock
        /// and an open Debt for the full total. It writes no cash operation and makes no PRRO call,
        /// then prints a receipt without a sale, which gives the plain lookup QR.
        /// </summary>
        private void CompleteDebtSale(string customerName, string customerPhone, string description)
        {
            if (!EnsureShiftOpen())
            {
                MessageBox.Show("Продаж у борг скасовано. Зміна не відкрита.");
                return;
            }

            LoadCurrentShift();

            if (currentShift == null)
            {
                MessageBox.Show("Не вдалося визначити відкриту зміну.");
                return;
            }

            if (cart.Count == 0)
            {
                MessageBox.Show("Кошик пустий");
                return;
            }

            foreach (CartItem item in cart)
            {
                Product product = db.Products.FirstOrDefault(p => p.Id == item.ProductId);

                if (product == null)
                {
                    MessageBox.Show("Товар не знайдено: " + item.Name);
                    return;
                }

                if (item.Quantity > product.Quantity)
                {
                    MessageBox.Show("Недостатньо товару: " + item.Name);
                    return;
                }
            }

            foreach (var item in cart)
            {
                item.Total = item.Quantity * item.Price;
            }

            decimal total = cart.Sum(x => x.Total);

            decimal totalProfit = 0;

            // Profit uses each product's current BuyPrice, the same formula as
            // RecalculateCartItem.
            foreach (CartItem item in cart)
            {
                Product product = db.Products.FirstOrDefault(p => p.Id == item.ProductId);

                if (product != null)
                {
                    totalProfit += (item.Price - product.BuyPrice) * item.Quantity;
                }
            }

            // Receipt number is a timestamp to the second, built the same way as in CompleteSale.
            string receiptNumber = DateTime.Now.ToString("yyyyMMddHHmmss");

            Sale sale = new Sale
            {
                CreatedAt = DateTime.Now,
                ReceiptNumber = receiptNumber,
                TotalAmount = total,
                TotalProfit = totalProfit,
                PaymentMethod = "Борг",
                CashShiftId = currentShift.Id
            };

            // Saved first so sale.Id exists for the SaleItems and the Debt.
            db.Sales.Add(sale);
            db.SaveChanges();

            foreach (CartItem item in cart)
            {
                Product product = db.Products.FirstOrDefault(p => p.Id == item.ProductId);

                if (product != null)
                {
                    // Stock is reduced on the tracked Product entity; the SaveChanges after the
                    // Debt is added stores it.
                    product.Quantity = product.Quantity - item.Quantity;

                    SaleItem saleItem = new SaleItem
                    {
                        SaleId = sale.Id,
                        ProductId = product.Id,
                        ProductName = product.Name,
                        Article = product.Article,
                        Quantity = item.Quantity,
                        BuyPrice = product.BuyPrice,
                        SellPrice = item.Price,
                        Profit = (item.Price - product.BuyPrice) * item.Quantity,
                        Total = item.Price * item.Quantity
                    };

                    db.SaleItems.Add(saleItem);
                }
            }

            // The debt starts with nothing paid and the whole total remaining, linked to the sale
            // and the current shift.
            Debt debt = new Debt
            {
                CreatedAt = DateTime.Now,
                ClosedAt = null,
                CustomerName = customerName,
                CustomerPhone = customerPhone,
                SaleId = sale.Id,
                CashShiftId = currentShift.Id,
                CashierName = currentShift.CashierName,
                OriginalAmount = total,
                PaidAmount = 0,
                RemainingAmount = total,
                Status = "Відкритий",
                Description = description
            };

            db.Debts.Add(debt);
            db.SaveChanges();
            // Printed before the cart is cleared, because PrintReceipt builds its lines from cart.
            PrintReceipt("Борг", receiptNumber, null);

            MessageBox.Show(
                "Продаж у борг виконано.\n\n" +
                "Клієнт: " + customerName + "\n" +
                "Телефон: " + customerPhone + "\n" +
                "Сума боргу: " + total.ToString("0.00") + " грн");

            cart.Clear();
            RefreshCart();
            ClearProductCard();
            LoadSearchResults("");
            SearchBox.Text = "";
            SearchBox.Focus();
        }
        /// <summary>
        /// Completes a cash or cashless sale: validates shift, PRRO gate, cart and stock, saves the
        /// Sale, its items, reduced stock and, for cash, a UAH cash operation, then fiscalizes
        /// through PRRO when enabled, prints if asked, and resets the screen. Being async void, it
        /// returns control to its caller at the first await.
        /// </summary>
        private async void CompleteSale(bool printReceipt, string paymentMethod, string receiptNumber = "")
        {
            if (!EnsureShiftOpen())
            {
                MessageBox.Show("Продаж скасовано. Зміна не відкрита.");
                return;
            }

            LoadCurrentShift();

            if (currentShift == null)
            {
                MessageBox.Show("Не вдалося визначити відкриту зміну. Продаж скасовано.");
                return;
            }

            if (!EnsurePrroReadyForSale())
            {
                SearchBox.Focus();
                return;
            }

            // An empty receiptNumber is replaced by a timestamp; the cashless path passes the
            // number already shown with its QR.
            if (string.IsNullOrWhiteSpace(receiptNumber))
            {
                receiptNumber = DateTime.Now.ToString("yyyyMMddHHmmss");
            }

            // The empty-cart check comes after the shift and PRRO checks, so their prompts can
            // appear before the empty-cart message.
            if (cart.Count == 0)
            {
                MessageBox.Show("Кошик пустий");
                return;
            }

            foreach (CartItem item in cart)
            {
                Product product = db.Products.FirstOrDefault(p => p.Id == item.ProductId);

                if (product == null)
                {
                    MessageBox.Show("Товар не знайдено: " + item.Name);
                    return;
                }

                if (item.Quantity > product.Quantity)
                {
                    MessageBox.Show("Недостатньо товару: " + item.Name);
                    return;
                }
            }

            foreach (var item in cart)
            {
                item.Total = item.Quantity * item.Price;
            }

            decimal total = cart.Sum(x => x.Total);
            // Sale profit comes from the line values RefreshCart last computed, while each
            // SaleItem's profit below uses the BuyPrice read at that point.
            decimal totalProfit = cart.Sum(x => x.Profit);

            Sale sale = new Sale
            {
                CreatedAt = DateTime.Now,
                ReceiptNumber = receiptNumber,
                TotalAmount = total,
                TotalProfit = totalProfit,
                PaymentMethod = paymentMethod,
                CashShiftId = currentShift.Id
            };

            db.Sales.Add(sale);
            // Saved first so sale.Id is set for the SaleItems.
            db.SaveChanges();

            List<SaleItem> createdSaleItems = new List<SaleItem>();

            foreach (CartItem item in cart)
            {
                Product product = db.Products.FirstOrDefault(p => p.Id == item.ProductId);

                if (product != null)
                {
                    product.Quantity = product.Quantity - item.Quantity;

                    SaleItem saleItem = new SaleItem
                    {
                        SaleId = sale.Id,
                        ProductId = product.Id,
                        ProductName = product.Name,
                        Article = product.Article,
                        Quantity = item.Quantity,
                        BuyPrice = product.BuyPrice,
                        SellPrice = item.Price,
                        Profit = (item.Price - product.BuyPrice) * item.Quantity,
                        Total = item.Price * item.Quantity
                    };

                    db.SaleItems.Add(saleItem);
                    // The created items are kept so the same lines can be sent to PRRO.
                    createdSaleItems.Add(saleItem);
                }
            }

            // Only cash sales add money to the drawer; the operation's Amount is the sale total in
            // UAH, which CloseCurrentShift counts toward expected cash.
            if (paymentMethod == "Готівка")
            {
                string cashOperationGroupId = Guid.NewGuid().ToString();

                CashOperation cashOperation = new CashOperation
                {
                    CreatedAt = DateTime.Now,
                    CashShiftId = currentShift.Id,
                    CashierName = currentShift.CashierName,
                    OperationGroupId = cashOperationGroupId,
                    OperationType = "Продаж готівкою",
                    Currency = "UAH",
                    Amount = total,
                    ExchangeRateToUah = 1,
                    AmountUah = total,
                    SupplierId = null,
                    SupplierName = "",
                    Description = "Продаж по чеку № " + receiptNumber
                };

                db.CashOperations.Add(cashOperation);
            }

            // The sale is committed before the fiscal call. A failed or thrown fiscalization
            // leaves the sale recorded, and the failure is stored on it. The window takes no input
            // until then, so the same cart cannot be sold or changed a second time meanwhile.
            db.SaveChanges();

            IsEnabled = false;

            try
            {
                // Settings are read again after the sale is saved to decide whether to fiscalize.
                StoreSettings settings = db.StoreSettingsTable.FirstOrDefault();

                if (settings != null && settings.PrroEnabled)
                {
                    PrroResult prroResult = await PrroService.CreatePrroReceiptForSaleAsync(
                        sale,
                        createdSaleItems,
                        settings);

                    // ApplyResultToSale copies the PRRO outcome onto the sale, which PrintReceipt
                    // later reads for the fiscal number and QR link; it is saved before logging.
                    PrroService.ApplyResultToSale(sale, prroResult);
                    db.SaveChanges();

                    if (prroResult.Success)
                    {
                        PrroLogService.Add(
                            prroResult.Provider,
                            "Продаж",
                            true,
                            prroResult.Status,
                            "Чек успішно фіскалізовано",
                            receiptNumber,
                            prroResult.ReceiptId,
                            prroResult.FiscalNumber,
                            sale.Id,
                            null,
                            currentShift.Id,
                            "");

                        MessageBox.Show(
                            "Чек успішно фіскалізовано через ПРРО.\n\n" +
                            "Провайдер: " + prroResult.Provider + "\n" +
                            "Статус: " + prroResult.Status + "\n" +
                            "Фіскальний код: " + prroResult.FiscalNumber,
                            "ПРРО",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        PrroLogService.Add(
                            prroResult.Provider,
                            "Продаж",
                            false,
                            prroResult.Status,
                            "Продаж збережено, але ПРРО не фіскалізовано",
                            receiptNumber,
                            prroResult.ReceiptId,
                            prroResult.FiscalNumber,
                            sale.Id,
                            null,
                            currentShift.Id,
                            prroResult.Error);

                        MessageBox.Show(
                            "Продаж збережено, але ПРРО не фіскалізовано.\n\n" +
                            "Провайдер: " + prroResult.Provider + "\n" +
                            "Статус: " + prroResult.Status + "\n" +
                            "Повідомлення: " + prroResult.Error,
                            "ПРРО",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                string providerName = "ПРРО";

                StoreSettings fiscalSettings = db.StoreSettingsTable.FirstOrDefault();

                if (fiscalSettings != null)
                {
                    providerName = fiscalSettings.PrroProvider;
                }

                // On an exception the sale is marked not fiscalized with status Exception and the
                // message, under the configured provider name or the literal fallback.
                sale.IsFiscalized = false;
                sale.FiscalProvider = providerName;
                sale.FiscalStatus = "Exception";
                sale.FiscalError = ex.Message;
                sale.FiscalizedAt = null;
                db.SaveChanges();

                PrroLogService.Add(
                    providerName,
                    "Продаж",
                    false,
                    "Exception",
                    "Сталася помилка ПРРО при продажі",
                    receiptNumber,
                    "",
                    "",
                    sale.Id,
                    null,
                    currentShift.Id,
                    ex.Message);

                MessageBox.Show(
                    "Продаж збережено, але сталася помилка ПРРО.\n\n" +
                    ex.Message,
                    "ПРРО",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                // Input is restored whether the fiscal call succeeds, fails or throws.
                IsEnabled = true;
            }

            // Printing comes after fiscalization, so a fiscal number, when issued, appears on the
            // receipt, and before the cart is cleared, since the receipt is built from it.
            if (printReceipt)
            {
                PrintReceipt(paymentMethod, receiptNumber, sale);
            }

            // The confirmation is non-modal and closes itself after 2 seconds.
            ShowAutoCloseMessage("Продаж виконано", 2000);

            cart.Clear();
            RefreshCart();
            ClearProductCard();
            LoadSearchResults("");
            SearchBox.Text = "";
            SearchBox.Focus();
        }

        /// <summary>
        /// Shows a borderless, topmost toast owned by this window and closes it after the delay;
        /// the await keeps the UI thread free meanwhile.
        /// </summary>
        private async void ShowAutoCloseMessage(string text, int milliseconds)
        {
            Window messageWindow = new Window();
            messageWindow.Width = 340;
            messageWindow.Height = 120;
            messageWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            messageWindow.ResizeMode = ResizeMode.NoResize;
            messageWindow.WindowStyle = WindowStyle.None;
            messageWindow.AllowsTransparency = true;
            messageWindow.Background = System.Windows.Media.Brushes.Transparent;
            messageWindow.ShowInTaskbar = false;
            messageWindow.Topmost = true;
            messageWindow.Owner = this;

            System.Windows.Controls.Border border = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(39, 174, 96)),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(20)
            };

            border.Child = new TextBlock
            {
                Text = text,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            messageWindow.Content = border;
            messageWindow.Show();

            await Task.Delay(milliseconds);

            // The toast is closed only if it is still showing.
            if (messageWindow.IsVisible)
            {
                messageWindow.Close();
            }
        }

        /// <summary>
        /// Builds a narrow receipt as a FlowDocument from the current cart and store settings and
        /// sends it to the saved receipt printer. A non-null, fiscalized sale with a fiscal number
        /// adds the fiscal block and may swap in the fiscal QR link.
        /// </summary>
        private void PrintReceipt(string paymentMethod, string receiptNumber, Sale sale = null)
        {
            decimal totalSum = 0;

            StoreSettings settings = db.StoreSettingsTable.FirstOrDefault();

            // With no settings row an empty StoreSettings is used, so the receipt still prints
            // with that type's default values.
            if (settings == null)
            {
                settings = new StoreSettings();
            }

            string cashierName = "Касир";

            // Cashier name: the open shift's name first, then the settings name, then the literal
            // default.
            if (currentShift != null && !string.IsNullOrWhiteSpace(currentShift.CashierName))
            {
                cashierName = currentShift.CashierName;
            }
            else if (!string.IsNullOrWhiteSpace(settings.CashierName))
            {
                cashierName = settings.CashierName;
            }

            FlowDocument receipt = new FlowDocument();
            // A fixed-width font keeps the column header and dash lines aligned.
            receipt.FontFamily = new System.Windows.Media.FontFamily("Consolas");
            receipt.FontSize = 12;
            receipt.PagePadding = new Thickness(24, 8, 8, 8);
            // Width is fixed for a narrow roll: 280 device-independent units wide, each a 96th of
            // an inch, with a 260-unit column.
            receipt.ColumnWidth = 260;
            receipt.PageWidth = 280;

            receipt.Blocks.Add(new Paragraph(new Run(settings.StoreName))
            {
                TextAlignment = TextAlignment.Center,
                FontWeight = FontWeights.Bold,
                FontSize = 16
            });

            receipt.Blocks.Add(new Paragraph(new Run(
                settings.Address + "\n" +
                settings.Phone + "\n" +
                settings.Email))
            {
                TextAlignment = TextAlignment.Center
            });

            receipt.Blocks.Add(new Paragraph(new Run("--------------------------------")));

            receipt.Blocks.Add(new Paragraph(new Run("Чек №: " + receiptNumber)));
            receipt.Blocks.Add(new Paragraph(new Run("Дата/час: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"))));
            receipt.Blocks.Add(new Paragraph(new Run("Касир: " + cashierName)));

            receipt.Blocks.Add(new Paragraph(new Run("--------------------------------")));

            receipt.Blocks.Add(new Paragraph(new Run("Назва        К-сть   Ціна   Сума"))
            {
                FontWeight = FontWeights.Bold
            });

            receipt.Blocks.Add(new Paragraph(new Run("--------------------------------")));

            foreach (CartItem item in cart)
            {
                // Line totals and the grand total are recomputed from quantity and price here
                // rather than read from Total.
                decimal itemTotal = item.Quantity * item.Price;
                totalSum += itemTotal;

                // Long names wrap at 32 characters, each piece its own paragraph, before the
                // quantity × price line.
                List<string> nameLines = WrapReceiptText(item.Name, 32);

                foreach (string nameLine in nameLines)
                {
                    receipt.Blocks.Add(new Paragraph(new Run(nameLine))
                    {
                        Margin = new Thickness(0)
                    });
                }

                receipt.Blocks.Add(new Paragraph(
                    new Run(
                        item.Quantity + " " + item.Unit +
                        " x " + item.Price.ToString("0.00") +
                        " = " + itemTotal.ToString("0.00") + " грн")
                )
                {
                    // MakeReceiptCompact later replaces this margin along with all other paragraph
                    // margins.
                    Margin = new Thickness(0, 0, 0, 6)
                });

        }

            receipt.Blocks.Add(new Paragraph(new Run("--------------------------------")));

            receipt.Blocks.Add(new Paragraph(new Run("РАЗОМ: " + totalSum.ToString("0.00") + " грн"))
            {
                FontWeight = FontWeights.Bold,
                FontSize = 16
            });

            receipt.Blocks.Add(new Paragraph(new Run("Оплата: " + paymentMethod)));

            receipt.Blocks.Add(new Paragraph(new Run("--------------------------------")));

            // The fiscal block needs a sale that is marked fiscalized and has a fiscal number;
            // debt receipts pass no sale and get only the lookup QR.
            bool fiscalExists = sale != null && sale.IsFiscalized && !string.IsNullOrWhiteSpace(sale.FiscalNumber);
            // Default QR content is the prefix plus the receipt number; a stored fiscal QR link
            // replaces it only inside the fiscal branch.
            string qrText = "CYRERA_RECEIPT:" + receiptNumber;
            string qrTitle = "QR для пошуку чека";
            
            if (fiscalExists)
            {
                receipt.Blocks.Add(new Paragraph(new Run("ФІСКАЛЬНИЙ ЧЕК"))
                {
                    TextAlignment = TextAlignment.Center,
                    FontWeight = FontWeights.Bold,
                    FontSize = 14
                });

                receipt.Blocks.Add(new Paragraph(new Run("Фіскальний код: " + sale.FiscalNumber))
                {
                    TextAlignment = TextAlignment.Center,
                    FontWeight = FontWeights.Bold,
                    FontSize = 11
                });

                if (!string.IsNullOrWhiteSpace(sale.FiscalReceiptId))
                {
                    receipt.Blocks.Add(new Paragraph(new Run("ID ПРРО: " + sale.FiscalReceiptId))
                    {
                        TextAlignment = TextAlignment.Center,
                        FontSize = 10
                    });
                }

                if (!string.IsNullOrWhiteSpace(sale.FiscalQrUrl))
                {
                    qrText = sale.FiscalQrUrl;
                    qrTitle = "QR для перевірки фіскального чека";
                }
            }

            // The QR image is wrapped in a BlockUIContainer so a UI element can sit among the
            // document's blocks.
            BlockUIContainer receiptQrContainer = new BlockUIContainer(CreateReceiptQrImage(qrText))
            {
                TextAlignment = System.Windows.TextAlignment.Center
            };

            receipt.Blocks.Add(receiptQrContainer);

            receipt.Blocks.Add(new Paragraph(new Run(qrTitle))
            {
                TextAlignment = 
                System.Windows.TextAlignment.Center,
                FontWeight = FontWeights.Bold,
                FontSize = 11
            });

            // The plain receipt number is printed as well, labelled as the number to use for a
            // return.
            receipt.Blocks.Add(new Paragraph(new Run(
                "Номер чека для повернення: " + receiptNumber))
            {
                TextAlignment = System.Windows.TextAlignment.Center,
                FontWeight = FontWeights.Bold,
                FontSize = 13
            });
            
            receipt.Blocks.Add(new Paragraph(new Run("--------------------------------")));
            receipt.Blocks.Add(new Paragraph(new Run("--------------------------------")));

            receipt.Blocks.Add(new Paragraph(new Run(settings.ReceiptFooter))
            {
                TextAlignment = TextAlignment.Center,
                FontWeight = FontWeights.Bold
            });

            // Compacting runs after the last block is added, so it reaches all of them.
            MakeReceiptCompact(receipt);

            PrintReceiptDocument(receipt);
        }

        private void PrintReceiptDocument(FlowDocument receipt)
        {
            // Without a saved receipt printer nothing is printed, but the sale has already been
            // saved.
            PrintQueue receiptPrinter = GetSavedPrinterFromSettings("receipt_printer.txt");

            if (receiptPrinter == null)
            {
                MessageBox.Show(
                    "Принтер чеків не вибраний.\n\n" +
                    "Відкрий меню касира → Принтери → вибери принтер чеків і натисни Зберегти.",
                    "Принтер чеків",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            PrintDialog printDialog = new PrintDialog();

            // PrintDocument is used without ShowDialog, so the receipt goes straight to the saved
            // queue.
            printDialog.PrintQueue = receiptPrinter;

            printDialog.PrintDocument(
                ((IDocumentPaginatorSource)receipt).DocumentPaginator,
                "Cyrera чек");
        }

        /// <summary>
        /// Looks up a printer by the name saved in Settings/&lt;fileName&gt;, relative to the
        /// working directory. It accepts a match on either the short or the full queue name. Any
        /// failure returns null. The label windows find the label printer here too.
        /// </summary>
        internal static PrintQueue GetSavedPrinterFromSettings(string fileName)
        {
            try
            {
                string settingsPath = Path.Combine("Settings", fileName);

                if (!File.Exists(settingsPath))
                {
                    return null;
                }

                // The file holds only the printer name; surrounding whitespace is trimmed.
                string savedPrinterName = File.ReadAllText(settingsPath).Trim();

                if (string.IsNullOrWhiteSpace(savedPrinterName))
                {
                    return null;
                }

                // Queues on the local print server are searched in enumeration order, and the
                // first match is returned.
                PrintServer printServer = new LocalPrintServer();

                foreach (PrintQueue queue in printServer.GetPrintQueues())
                {
                    if (queue.Name == savedPrinterName || queue.FullName == savedPrinterName)
                    {
                        return queue;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private void MakeReceiptCompact(FlowDocument receipt)
        {
            // Each paragraph gets a 1-unit bottom margin and a fixed 14-unit line height; QR
            // containers get 2 units above and below.
            foreach (Block block in receipt.Blocks)
            {
                if (block is Paragraph paragraph)
                {
                    paragraph.Margin = new Thickness(0, 0, 0, 1);
                    paragraph.LineHeight = 14;
                    paragraph.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                }

                if (block is BlockUIContainer container)
                {
                    container.Margin = new Thickness(0, 2, 0, 2);
                }
            }
        }

        private Image CreateReceiptQrImage(string text)
        {
            QRCodeGenerator qrGenerator = new QRCodeGenerator();

            // Error correction level M lets roughly 15% of damaged modules be recovered.
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(
                text,
                QRCodeGenerator.ECCLevel.M);

            PngByteQRCode qrCode = new PngByteQRCode(qrCodeData);

            // 20 pixels per module with the quiet zone drawn; the image is then shown at 120×120,
            // so the bitmap is scaled down.
            byte[] qrBytes = qrCode.GetGraphic(20, true);

            BitmapImage bitmap = new BitmapImage();

            using (MemoryStream stream = new MemoryStream(qrBytes))
            {
                bitmap.BeginInit();
                // OnLoad decodes the stream during EndInit and Freeze makes the bitmap read-only,
                // so the using block can dispose the MemoryStream afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
            }

            return new Image
            {
                Source = bitmap,
                Width = 120,
                Height = 120,
                Margin = new Thickness(0, 5, 0, 5)
            };
        }

        /// <summary>
        /// Splits text on single spaces into lines of at most maxLength characters; a longer word
        /// is cut into maxLength pieces on their own lines. Example with 32: a 40-character word
        /// becomes a 32- and an 8-character line; words of 20 and 15 characters need 36 with the
        /// space, so they go on two lines.
        /// </summary>
        private List<string> WrapReceiptText(string text, int maxLength)
        {
            List<string> lines = new List<string>();

            // Blank text still yields one empty line, so the item still gets a name row.
            if (string.IsNullOrWhiteSpace(text))
            {
                lines.Add("");
                return lines;
            }

            string[] words = text.Split(' ');
            string currentLine = "";

            foreach (string word in words)
            {
                // Repeated spaces produce empty entries from Split, which are skipped.
                if (string.IsNullOrWhiteSpace(word))
                {
                    continue;
                }

                if (word.Length > maxLength)
                {
                    if (!string.IsNullOrWhiteSpace(currentLine))
                    {
                        lines.Add(currentLine);
                        currentLine = "";
                    }

                    for (int i = 0; i < word.Length; i += maxLength)
                    {
                        int length = Math.Min(maxLength, word.Length - i);
                        lines.Add(word.Substring(i, length));
                    }

                    continue;
                }

                if (string.IsNullOrWhiteSpace(currentLine))
                {
                    currentLine = word;
                    continue;
                }

                if (currentLine.Length + 1 + word.Length <= maxLength)
                {
                    currentLine = currentLine + " " + word;
                }
                else
                {
                    lines.Add(currentLine);
                    currentLine = word;
                }
            }

            if (!string.IsNullOrWhiteSpace(currentLine))
            {
                lines.Add(currentLine);
            }

            return lines;
        }

        /// <summary>
        /// Resets the card to its placeholder texts and clears selectedProduct, so the add button
        /// asks for a product again.
        /// </summary>
        private void ClearProductCard()
        {
            selectedProduct = null;

            ProductImage.Source = null;
            NoImageText.Text = "Фото товару";

            ProductNameText.Text = "Товар не вибрано";
            ArticleText.Text = "";
            BarcodeText.Text = "";
            StockText.Text = "";
            PriceText.Text = "";
        }

        private void ImportProducts_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            // Only .zip export files are offered.
            dialog.Filter = "Cyrera export file|*.zip";

            bool? result = dialog.ShowDialog();

            if (result != true)
            {
                return;
            }

            int importedRows;

            // A wrong file (no products.json, an unreadable list, not a zip) is reported, not fatal.
            try
            {
                // Returns the number of processed rows, which the final message shows.
                importedRows = ImportExportService.ImportProducts(dialog.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося імпортувати товари.\n\n" + ex.Message);
                return;
            }

            // A new context replaces the old one so products are read fresh instead of from
            // entities it already tracks; the shift and the empty search are then reloaded.
            db = new AppDbContext();

            LoadCurrentShift();

            LoadSearchResults("");

            MessageBox.Show(
                "Оновлення прийнято. Товарів оброблено: " + importedRows);
        }

        private void OpenReturnWindow_Click(object sender, RoutedEventArgs e)
        {
            ReturnWindow returnWindow = new ReturnWindow();
            returnWindow.ShowDialog();

            // After the return window closes, the context is replaced and the shift and search
            // reloaded, as after an import.
            db = new AppDbContext();
            LoadCurrentShift();
            LoadSearchResults("");

            SearchBox.Focus();
        }
        private void OpenLowStock_Click(object sender, RoutedEventArgs e)
        {
            LowStockWindow lowStockWindow = new LowStockWindow();
            lowStockWindow.ShowDialog();
        }
        private void OpenReceiptsHistory_Click(object sender, RoutedEventArgs e)
        {
            ReceiptsHistoryWindow receiptsHistoryWindow = new ReceiptsHistoryWindow();
            receiptsHistoryWindow.ShowDialog();
        }
        private void OpenPriceChanges_Click(object sender, RoutedEventArgs e)
        {
            PriceChangesWindow priceChangesWindow = new PriceChangesWindow();
            priceChangesWindow.ShowDialog();
        }

        private void OpenMoneyWindow_Click(object sender, RoutedEventArgs e)
        {
            // Money operations need an open shift, but this handler does not offer to open one;
            // the window receives the shift's Id and cashier name.
            LoadCurrentShift();

            if (currentShift == null)
            {
                MessageBox.Show("Спочатку відкрий зміну касира.");
                return;
            }

            CashMoneyWindow moneyWindow = new CashMoneyWindow(
                currentShift.Id,
                currentShift.CashierName);

            moneyWindow.Owner = this;
            moneyWindow.ShowDialog();

            LoadCurrentShift();
        }

        private void OpenDebtsWindow_Click(object sender, RoutedEventArgs e)
        {
            // Debt payments require a shift, and EnsureShiftOpen offers to open one first.
            if (!EnsureShiftOpen())
            {
                MessageBox.Show("Неможливо приймати оплату боргу без відкритої зміни.");
                return;
            }

            LoadCurrentShift();

            if (currentShift == null)
            {
                MessageBox.Show("Не вдалося визначити відкриту зміну.");
                return;
            }

            DebtsWindow debtsWindow = new DebtsWindow(
                currentShift.Id,
                currentShift.CashierName);

            debtsWindow.Owner = this;
            debtsWindow.ShowDialog();

            LoadCurrentShift();
        }

        private void OpenExpensesWindow_Click(object sender, RoutedEventArgs e)
        {
            LoadCurrentShift();

            if (currentShift == null)
            {
                MessageBox.Show("Спочатку відкрий зміну касира.");
                return;
            }

            ExpensesWindow expensesWindow = new ExpensesWindow(
                currentShift.Id,
                currentShift.CashierName);

            expensesWindow.Owner = this;
            expensesWindow.ShowDialog();

            // After the expenses window the context is replaced and the shift button repainted
            // from fresh data.
            db = new AppDbContext();

            LoadCurrentShift();
            UpdateShiftButton();
        }
    }
}
