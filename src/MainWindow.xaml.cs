/*
 * Runs the administrator's catalogue form. Typing in the search box lists matching products, and
 * picking a row loads that product into the form. Save then either edits the loaded product or
 * adds a new one, and records a price change when the selling price is new or different. All
 * catalogue reads and writes go through the one db context held by the window, and selectedProduct
 * tells each handler whether the form holds an existing product or a new one. A chosen picture is
 * only previewed until a save copies it into Images. The remaining buttons open the other admin
 * windows modally, or run the export, backup and restore services through file dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Cyrera.Data;
using Cyrera.Models;
using Cyrera.Services;
using Microsoft.Win32;

namespace Cyrera
{
    /// <summary>
    /// The administrator's window, opened by LoginWindow after the admin password: the product
    /// catalogue, and the windows and files that only the administrator reaches.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One context for the window's life, so products loaded from the list stay tracked and a
        /// save writes the edits made to them; restoring a backup replaces it with a fresh context.
        /// </summary>
        private AppDbContext db = new AppDbContext();

        /// <summary>
        /// Null while the form holds a new product.
        /// </summary>
        private Product? selectedProduct;

        /// <summary>
        /// A picture chosen for the form; it is copied into Images only when the product is saved.
        /// </summary>
        private string chosenImagePath = "";

        public MainWindow()
        {
            InitializeComponent();
            // ClearForm needs the controls that InitializeComponent creates, and puts the form
            // into new-product mode with its defaults.
            ClearForm();
            SearchBox.Focus();
        }

        private void SearchBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Runs on every key release, arrows and modifiers included, so the list follows each
            // edit of the text.
            LoadSearchResults(SearchBox.Text.Trim());
        }

        private void LoadSearchResults(string search)
        {
            // An empty or blank search shows no list at all, and FindProducts is not asked.
            if (string.IsNullOrWhiteSpace(search))
            {
                SearchResultsList.ItemsSource = null;
                return;
            }

            // Each match becomes a display row of ready-made strings, and the Id is kept so a
            // selection can load the product itself. Prices use two decimals in the current
            // culture, so 250.5 shows as 250.50 (or 250,50) грн.
            List<AdminProductSearchItem> items = CashierWindow.FindProducts(db, search)
                .Select(p => new AdminProductSearchItem
                {
                    Id = p.Id,
                    Name = p.Name,
                    ArticleText = "Арт: " + p.Article,
                    BarcodeText = "Код: " + p.Barcode,
                    QuantityText = "Є: " + p.Quantity + " " + p.Unit,
                    PriceText = p.SellPrice.ToString("0.00") + " грн",
                    ImageFullPath = CashierWindow.GetFullImagePath(p.ImagePath)
                })
                .ToList();

            SearchResultsList.ItemsSource = items;
        }

        private void SearchResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This also fires with no item, for example when the list is reset to null; the form
            // then keeps what it holds.
            if (SearchResultsList.SelectedItem is not AdminProductSearchItem item)
            {
                return;
            }

            // The row carries only display text, so the product is loaded again by Id through db;
            // SaveProduct_Click later saves the edits made to this tracked entity.
            Product? product = db.Products.FirstOrDefault(p => p.Id == item.Id);

            // A product removed since the list was built leaves the form unchanged.
            if (product == null)
            {
                return;
            }

            selectedProduct = product;
            // A picture chosen while the previous product was shown must not be copied onto this
            // one.
            chosenImagePath = "";

            FormTitleText.Text = "Товар: " + product.Name;
            NameBox.Text = product.Name;
            ArticleBox.Text = product.Article;
            BarcodeBox.Text = product.Barcode;
            UnitBox.Text = product.Unit;
            BuyPriceBox.Text = product.BuyPrice.ToString("0.00");
            SellPriceBox.Text = product.SellPrice.ToString("0.00");
            QuantityBox.Text = product.Quantity.ToString();
            MinQuantityBox.Text = product.MinQuantity.ToString();
            StatusText.Text = "";

            ShowImage(CashierWindow.GetFullImagePath(product.ImagePath));
        }

        private void ClearForm()
        {
            // A null selectedProduct puts Save into add mode, and the unit default matches the one
            // Product itself starts with. The status line is left for the caller to set.
            selectedProduct = null;
            chosenImagePath = "";

            FormTitleText.Text = "Новий товар";
            NameBox.Text = "";
            ArticleBox.Text = "";
            BarcodeBox.Text = "";
            UnitBox.Text = "шт";
            BuyPriceBox.Text = "0";
            SellPriceBox.Text = "0";
            QuantityBox.Text = "0";
            MinQuantityBox.Text = "0";

            ShowImage("");
        }

        private void ShowImage(string fullPath)
        {
            // Cleared first, so an empty path never leaves the previous product's picture on
            // screen.
            ProductImage.Source = null;

            // Only the empty string means no picture; any other value goes into new Uri, which
            // needs an absolute path.
            if (fullPath == "")
            {
                NoImageText.Text = "Фото товару";
                return;
            }

            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file stays free to be replaced.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(fullPath);
            bitmap.EndInit();

            ProductImage.Source = bitmap;
            NoImageText.Text = "";
        }

        private void ChooseImage_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Фото|*.jpg;*.jpeg;*.png;*.bmp;*.gif";

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // The file is only remembered and previewed here and is copied when the product is
            // saved; cancelling the dialog keeps any earlier choice.
            chosenImagePath = dialog.FileName;
            ShowImage(chosenImagePath);
        }

        private void NewProduct_Click(object sender, RoutedEventArgs e)
        {
            ClearForm();
            // ClearForm keeps the status line, so it is cleared here.
            StatusText.Text = "";
            NameBox.Focus();
        }

        private void SaveProduct_Click(object sender, RoutedEventArgs e)
        {
            // Every check below returns before the tracked product is touched, so a rejected form
            // leaves the entity as loaded and nothing reaches the database.
            string name = NameBox.Text.Trim();

            if (name == "")
            {
                StatusText.Text = "Введи назву товару";
                return;
            }

            if (!ExpensesWindow.TryReadDecimal(BuyPriceBox.Text, out decimal buyPrice) ||
                !ExpensesWindow.TryReadDecimal(SellPriceBox.Text, out decimal sellPrice))
            {
                StatusText.Text = "Ціна має бути числом. Наприклад: 250 або 250.50";
                return;
            }

            if (!int.TryParse(QuantityBox.Text.Trim(), out int quantity) ||
                !int.TryParse(MinQuantityBox.Text.Trim(), out int minQuantity))
            {
                StatusText.Text = "Кількість має бути цілим числом";
                return;
            }

            // With no selected product, a fresh Product is created and added to the context;
            // otherwise the loaded entity is edited in place.
            bool isNew = selectedProduct == null;
            Product product = selectedProduct ?? new Product();

            if (isNew)
            {
                // The demo version keeps its product limit.
                if (!LicenseManager.CanAddProduct(db.Products.Count(), out string message))
                {
                    MessageBox.Show(message);
                    return;
                }

                // Added before its fields are filled: the context tracks the object, so the values
                // set below are what SaveChanges inserts.
                db.Products.Add(product);
            }

            // Taken before the fields are overwritten. Editing a price from 100 to 120 records
            // OldPrice 100 and NewPrice 120, while an unchanged 120 records nothing.
            decimal oldPrice = isNew ? 0 : product.SellPrice;

            product.Name = name;
            product.Article = ArticleBox.Text.Trim();
            product.Barcode = BarcodeBox.Text.Trim();
            // An empty unit falls back to шт, the same default ClearForm shows.
            product.Unit = UnitBox.Text.Trim() == "" ? "шт" : UnitBox.Text.Trim();
            product.BuyPrice = buyPrice;
            product.SellPrice = sellPrice;
            product.Quantity = quantity;
            product.MinQuantity = minQuantity;

            if (chosenImagePath != "")
            {
                // The picture is kept under Images with its relative path, as the import does.
                Directory.CreateDirectory("Images");
                // Only the file name is kept, so the copy lands directly in Images under the
                // current directory; overwrite true replaces a file of that name already there.
                string targetImage = Path.Combine("Images", Path.GetFileName(chosenImagePath));

                // A picture chosen from Images itself would be copied onto itself, which File.Copy
                // refuses, so the copy is skipped in that case.
                if (Path.GetFullPath(targetImage) != Path.GetFullPath(chosenImagePath))
                {
                    File.Copy(chosenImagePath, targetImage, true);
                }

                // The stored path stays relative, for example Images\photo.jpg.
                product.ImagePath = targetImage;
            }

            // Saved first so that a new product has its Id for the price-change record.
            db.SaveChanges();

            // A new product counts as a change from price 0, so the cashier's price-label list
            // sees it, as after an import.
            if (isNew || oldPrice != sellPrice)
            {
                db.PriceChanges.Add(new PriceChange
                {
                    CreatedAt = DateTime.Now,
                    ProductId = product.Id,
                    ProductName = product.Name,
                    Article = product.Article,
                    Barcode = product.Barcode,
                    OldPrice = oldPrice,
                    NewPrice = sellPrice,
                    IsProcessed = false
                });

                db.SaveChanges();
            }

            // The form now holds the saved product, so another Save edits it instead of adding a
            // copy. The picture path is reset so the file is not copied again.
            selectedProduct = product;
            chosenImagePath = "";
            FormTitleText.Text = "Товар: " + product.Name;
            // Rebuilds the rows, whose name, price and stock texts were built before the save.
            LoadSearchResults(SearchBox.Text.Trim());

            StatusText.Text = isNew ? "Товар додано" : "Зміни збережено";
        }

        private void DeleteProduct_Click(object sender, RoutedEventArgs e)
        {
            if (selectedProduct == null)
            {
                StatusText.Text = "Вибери товар";
                return;
            }

            MessageBoxResult result = MessageBox.Show(
                "Видалити товар: " + selectedProduct.Name + "?",
                "Підтвердження",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // selectedProduct is the entity tracked by db, so it can be removed directly;
            // ClearForm afterwards drops the reference.
            db.Products.Remove(selectedProduct);
            db.SaveChanges();

            ClearForm();
            LoadSearchResults(SearchBox.Text.Trim());

            StatusText.Text = "Товар видалено";
        }

        /// <summary>
        /// Opens one of the administrator's windows over this one until it is closed.
        /// </summary>
        private void ShowOwned(Window window)
        {
            // Owner keeps the child window above this one, and ShowDialog blocks here until it
            // closes; each button passes a new window instance.
            window.Owner = this;
            window.ShowDialog();
        }

        private void OpenReports_Click(object sender, RoutedEventArgs e)
        {
            ShowOwned(new ReportsWindow());
        }

        private void OpenDebts_Click(object sender, RoutedEventArgs e)
        {
            // Opened without a shift, so payments are recorded on the debt without a cash
            // operation.
            ShowOwned(new DebtsWindow());
        }

        private void OpenExpenses_Click(object sender, RoutedEventArgs e)
        {
            ShowOwned(new ExpensesWindow());
        }

        private void OpenSuppliers_Click(object sender, RoutedEventArgs e)
        {
            ShowOwned(new SuppliersWindow());
        }

        private void OpenStoreSettings_Click(object sender, RoutedEventArgs e)
        {
            ShowOwned(new StoreSettingsWindow());
        }

        private void OpenPrroSettings_Click(object sender, RoutedEventArgs e)
        {
            ShowOwned(new PrroSettingsWindow());
        }

        private void OpenLicense_Click(object sender, RoutedEventArgs e)
        {
            ShowOwned(new LicenseWindow());
        }

        private void ExportProducts_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "Cyrera export file|*.zip";
            dialog.FileName = "Cyrera_Tovary_" + DateTime.Now.ToString("dd_MM_yyyy");

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // Any exception from the service is shown with its message, and the window stays open.
            try
            {
                ImportExportService.ExportProducts(dialog.FileName);
                MessageBox.Show("Товари експортовано.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося експортувати товари.\n\n" + ex.Message);
            }
        }

        private void CreateBackup_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "Cyrera backup|*.zip";
            // Hour and minute in the default name keep several backups made on one day apart,
            // unlike the export name, which carries only the day.
            dialog.FileName = "Cyrera_Backup_" + DateTime.Now.ToString("dd_MM_yyyy_HH_mm");

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                BackupService.CreateBackup(dialog.FileName);
                MessageBox.Show("Резервну копію збережено.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося створити резервну копію.\n\n" + ex.Message);
            }
        }

        private void RestoreBackup_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Cyrera backup|*.zip";

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            MessageBoxResult result = MessageBox.Show(
                "Відновити дані з резервної копії?\n\n" +
                "Поточна база, фото товарів і ліцензія будуть замінені.",
                "Відновлення",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // This runs only after both the file dialog and the confirmation. If it throws,
                // the catch below reports it and db is still the old context.
                BackupService.RestoreBackup(dialog.FileName);

                // The catalogue reads the restored file through a new context.
                db = new AppDbContext();
                // ClearForm drops selectedProduct, which belongs to the old context; edits to it
                // would not reach the new context's SaveChanges.
                ClearForm();
                LoadSearchResults(SearchBox.Text.Trim());

                MessageBox.Show("Дані відновлено.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося відновити дані.\n\n" + ex.Message);
            }
        }
    }
}
