/*
 * Lets the user find products, queue them with a number of label copies, and print price labels
 * that carry Code 128 barcodes. Search results are display-only BarcodeSearchItem rows. Picking
 * one reloads the Product by Id into selectedProduct, and adding it copies the product's name,
 * article, price and barcode into printItems, where repeats of a product are merged into one row.
 * One database context serves searches, price-change queries and the final save. Printing saves
 * the chosen template index, lays out every copy as a table cell sized by LabelPrintTemplate, and
 * only after the print dialog is accepted offers to mark the queued products' pending price
 * changes as processed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using ZXing;

namespace Cyrera
{
    /// <summary>
    /// Display row for the search list. The texts are preformatted for binding, and Id is the only
    /// link back to the product, used to reload it on selection.
    /// </summary>
    public class BarcodeSearchItem
    {
        public int Id { get; set; }

        public string Name { get; set; } = "";

        public string BarcodeText { get; set; } = "";

        public string QuantityText { get; set; } = "";

        public string PriceText { get; set; } = "";

        /// <summary>
        /// Empty when the product has no image path or the file does not exist.
        /// </summary>
        public string ImageFullPath { get; set; } = "";
    }

    /// <summary>
    /// One queued product in the print list. Quantity is the number of label copies printed for it.
    /// The other fields are assigned from the product when it is first queued, so a later reload of
    /// the product does not change a queued row.
    /// </summary>
    public class BarcodePrintItem
    {
        public int ProductId { get; set; }

        /// <summary>
        /// The label layout formats Price itself; PriceText is not read when building the labels.
        /// </summary>
        public decimal Price { get; set; }

        public int Quantity { get; set; }

        public string Name { get; set; } = "";

        public string Article { get; set; } = "";

        public string PriceText { get; set; } = "";

        public string Barcode { get; set; } = "";
    }

    public partial class BarcodePrintWindow : Window
    {
        /// <summary>
        /// Kept for the window's lifetime and replaced by Refresh_Click so that later queries see
        /// current data. The price-change flags are also saved through this context.
        /// </summary>
        private Data.AppDbContext db = new Data.AppDbContext();
        /// <summary>
        /// Set only from a search selection, by reloading the product by Id. It stays on the last
        /// pick until another row is chosen.
        /// </summary>
        private Models.Product? selectedProduct;

        /// <summary>
        /// This is a plain list, so the grid learns of changes only through RefreshPrintGrid.
        /// </summary>
        private List<BarcodePrintItem> printItems = new List<BarcodePrintItem>();

        public BarcodePrintWindow()
        {
            InitializeComponent();
            // The saved template is applied before any label is laid out. The empty search leaves
            // the results list blank until the user types.
            LoadSavedBarcodeTemplate();
            LoadSearchResults("");
            SearchBox.Focus();
        }

        private void SearchBox_KeyUp(object sender, KeyEventArgs e)
        {
            LoadSearchResults(SearchBox.Text.Trim());
        }

        private void LoadSearchResults(string search)
        {
            // Every matching step runs in memory: AsEnumerable loads all products, and the text
            // checks use the current culture and ignore case. A blank search clears the list
            // instead of showing everything.
            search = search.Trim();

            if (string.IsNullOrWhiteSpace(search))
            {
                SearchResultsList.ItemsSource = null;
                return;
            }

            // Matches on name, article or barcode. Names that start with the search text come
            // first, then the rest by name, capped at 100 rows; for example, "mil" puts "Milk"
            // ahead of "Soy milk".
            var products = db.Products
                .AsEnumerable()
                .Where(p =>
                    (!string.IsNullOrEmpty(p.Name) && p.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)) ||
                    (!string.IsNullOrEmpty(p.Article) && p.Article.Contains(search, StringComparison.CurrentCultureIgnoreCase)) ||
                    (!string.IsNullOrEmpty(p.Barcode) && p.Barcode.Contains(search, StringComparison.CurrentCultureIgnoreCase)))
                .OrderBy(p => !string.IsNullOrEmpty(p.Name) && p.Name.StartsWith(search, StringComparison.CurrentCultureIgnoreCase) ? 0 : 1)
                .ThenBy(p => p.Name)
                .Take(100)
                .ToList()
                .Select(p => new BarcodeSearchItem
                {
                    Id = p.Id,
                    Name = p.Name,
                    BarcodeText = "Код: " + p.Barcode,
                    QuantityText = "Є: " + p.Quantity + " " + p.Unit,
                    PriceText = p.SellPrice.ToString("0.00") + " грн",
                    ImageFullPath = GetFullImagePath(p.ImagePath)
                })
                .ToList();

            SearchResultsList.ItemsSource = products;
        }

        private static string GetFullImagePath(string? imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath))
                return "";

            // A relative path is resolved against the process's current directory. A missing file
            // yields "", so the row shows no image.
            string path = Path.GetFullPath(imagePath);

            if (!File.Exists(path))
                return "";

            return path;
        }

        private void SearchResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectProductFromSearch();
        }

        private void SearchResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click both selects and queues, using whatever count is in QuantityBox.
            SelectProductFromSearch();
            AddSelectedProductToPrint();
        }

        private void SelectProductFromSearch()
        {
            // The product is reloaded by Id because list rows hold only display text. If it is no
            // longer in the database, selectedProduct becomes null and the shown text is left as
            // it was.
            if (SearchResultsList.SelectedItem is not BarcodeSearchItem selected)
                return;

            selectedProduct = db.Products
                .FirstOrDefault(p => p.Id == selected.Id);

            if (selectedProduct == null)
                return;

            SelectedProductText.Text =
                selectedProduct.Name +
                " | Арт: " + selectedProduct.Article +
                " | " + selectedProduct.SellPrice.ToString("0.00") + " грн";
        }

        private void SaveBarcodeTemplate_Click(object sender, RoutedEventArgs e)
        {
            // Only the combo box index is stored, not the label size.
            if (!SaveSelectedBarcodeTemplate())
            {
                MessageBox.Show("Не вдалося зберегти шаблон цінника.");
                return;
            }

            MessageBox.Show(
                "Шаблон цінника збережено.\n\nТепер цей формат буде використовуватись для друку цінників і зміни цін.",
                "Шаблон збережено",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void AddPriceChangesToPrint_Click(object sender, RoutedEventArgs e)
        {
            // Unprocessed changes are pulled into memory, grouped per product and reduced to the
            // newest one, so a product with several pending changes still gets a single label
            // here.
            var changes = db.PriceChanges
                .Where(x => x.IsProcessed == false)
                .ToList()
                .GroupBy(x => x.ProductId)
                .Select(g => g.OrderByDescending(x => x.CreatedAt).First())
                .ToList();

            if (changes.Count == 0)
            {
                MessageBox.Show("Нових цінників для друку немає.");
                return;
            }

            int added = 0;

            foreach (var change in changes)
            {
                var product = db.Products
                    .FirstOrDefault(x => x.Id == change.ProductId);

                if (product == null)
                    continue;

                // Each price change adds one label; if the product is already queued, its quantity
                // grows by one instead of adding a new row. A product without a barcode is refused
                // there and not counted.
                AddProductToPrintList(product, 1);

                if (!string.IsNullOrWhiteSpace(product.Barcode))
                    added++;
            }

            // The grid is refreshed once after the loop, not once per product.
            RefreshPrintGrid();

            // added counts products that have a barcode, including ones whose existing row only
            // grew by one.
            MessageBox.Show("Додано у друк нових цінників: " + added);
        }

        private void AddToPrint_Click(object sender, RoutedEventArgs e)
        {
            AddSelectedProductToPrint();
        }

        /// <summary>
        /// Queues quantity copies of product. A second call for the same product adds to the
        /// existing row instead; for example, 3 and then 2 gives one row with 5.
        /// </summary>
        private void AddProductToPrintList(Models.Product product, int quantity)
        {
            if (product == null)
                return;

            if (string.IsNullOrWhiteSpace(product.Barcode))
            {
                MessageBox.Show("У товару немає штрихкоду: " + product.Name);
                return;
            }

            var existingItem = printItems.FirstOrDefault(x => x.ProductId == product.Id);

            if (existingItem != null)
            {
                existingItem.Quantity += quantity;
                return;
            }

            printItems.Add(new BarcodePrintItem
            {
                ProductId = product.Id,
                Name = product.Name,
                Article = product.Article,
                Price = product.SellPrice,
                PriceText = product.SellPrice.ToString("0.00") + " грн",
                Barcode = product.Barcode,
                Quantity = quantity
            });
        }

        private void AddSelectedProductToPrint()
        {
            if (selectedProduct == null)
            {
                MessageBox.Show("Спочатку вибери товар");
                return;
            }

            // The count comes from QuantityBox. Non-numbers, zero and negatives are refused before
            // anything is queued.
            if (!int.TryParse(QuantityBox.Text, out int quantity))
            {
                MessageBox.Show("Кількість має бути числом");
                return;
            }

            if (quantity <= 0)
            {
                MessageBox.Show("Кількість має бути більше 0");
                return;
            }

            AddProductToPrintList(selectedProduct, quantity);
            RefreshPrintGrid();

            // The count resets to one copy and focus returns to search for the next entry.
            QuantityBox.Text = "1";
            SearchBox.Focus();
        }

        /// <summary>
        /// Resetting ItemsSource to null forces the grid to re-read the plain List, which sends no
        /// change notifications. WPF refuses that while a row edit is open, so an open edit is
        /// committed first, keeping the typed quantity; one that cannot be committed is cancelled.
        /// </summary>
        private void RefreshPrintGrid()
        {
            if (!PrintGrid.CommitEdit(DataGridEditingUnit.Row, true))
            {
                PrintGrid.CancelEdit(DataGridEditingUnit.Row);
            }

            PrintGrid.ItemsSource = null;
            PrintGrid.ItemsSource = printItems;
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (PrintGrid.SelectedItem is not BarcodePrintItem item)
            {
                MessageBox.Show("Вибери товар у списку друку");
                return;
            }

            // Removes the whole row, whatever its quantity.
            printItems.Remove(item);
            RefreshPrintGrid();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            printItems.Clear();
            RefreshPrintGrid();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // A fresh context discards what the old one had loaded, so the search re-reads current
            // data.
            db = new Data.AppDbContext();
            LoadSearchResults(SearchBox.Text.Trim());
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            if (printItems.Count == 0)
            {
                MessageBox.Show("Список друку пустий");
                return;
            }

            // The template is saved before the document is built. The save result is ignored, so a
            // failed save does not stop printing.
            SaveSelectedBarcodeTemplate();

            // The document is built from the current list before the dialog opens; the printer
            // chosen in the dialog does not change the layout.
            var doc = CreateBarcodeDocument();

            PrintDialog dialog = new PrintDialog();

            // The label printer saved in the printer settings comes preselected.
            PrintQueue labelPrinter = CashierWindow.GetSavedPrinterFromSettings("label_printer.txt");

            if (labelPrinter != null)
            {
                dialog.PrintQueue = labelPrinter;
            }

            // Price changes are offered for marking only when the dialog returns true. Cancelling
            // prints nothing and leaves them pending.
            if (dialog.ShowDialog() == true)
            {
                IDocumentPaginatorSource src = doc;
                dialog.PrintDocument(src.DocumentPaginator, "Cyrera штрихкоди");
                MarkPrintedPriceChangesAsProcessed();
            }
        }

        /// <summary>
        /// Every unprocessed change for every queued product is marked, not only the newest one
        /// that AddPriceChangesToPrint picked, and only after the user answers Yes.
        /// </summary>
        private void MarkPrintedPriceChangesAsProcessed()
        {
            var productIds = printItems
                .Select(x => x.ProductId)
                .Distinct()
                .ToList();

            if (productIds.Count == 0)
                return;

            var changes = db.PriceChanges
                .Where(x => productIds.Contains(x.ProductId) && x.IsProcessed == false)
                .ToList();

            if (changes.Count == 0)
                return;

            var result = MessageBox.Show(
                "Позначити надруковані цінники як виконані?\n\nВони зникнуть зі списку нових цінників.",
                "Цінники надруковано",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            foreach (var change in changes)
            {
                change.IsProcessed = true;
            }

            // One save writes all the flags through the window's context.
            db.SaveChanges();
        }

        private void LoadSavedBarcodeTemplate()
        {
            // Errors are swallowed, and an unparsable or out-of-range index is ignored, so the
            // initial selection from XAML stays.
            try
            {
                Directory.CreateDirectory("Settings");

                string file = Path.Combine("Settings", "barcode_template.txt");

                if (!File.Exists(file))
                    return;

                if (int.TryParse(File.ReadAllText(file), out int index))
                {
                    if (BarcodeTemplateBox != null && index >= 0 && index < BarcodeTemplateBox.Items.Count)
                        BarcodeTemplateBox.SelectedIndex = index;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false on any IO error instead of throwing. The file holds the index as text,
        /// which LoadSavedBarcodeTemplate reads back.
        /// </summary>
        private bool SaveSelectedBarcodeTemplate()
        {
            try
            {
                Directory.CreateDirectory("Settings");
                File.WriteAllText(Path.Combine("Settings", "barcode_template.txt"), BarcodeTemplateBox.SelectedIndex.ToString());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lays out one table cell per printed copy, filling rows left to right.
        /// </summary>
        private FlowDocument CreateBarcodeDocument()
        {
            LabelPrintTemplate template = GetSelectedLabelTemplate();

            var doc = new FlowDocument();

            // A thermal page is the label plus 4 DIP, and 2 DIP of padding on each side leaves
            // exactly the label's width and height. A4 uses 21 × 29.7 cm with 8 DIP of padding.
            doc.PagePadding = template.IsThermal
                ? new Thickness(2)
                : new Thickness(8);

            doc.FontFamily = new FontFamily("Arial");
            doc.FontSize = 10;
            // A very large column width stops the FlowDocument from splitting the page into
            // several text columns.
            doc.ColumnWidth = 999999;

            // CmToDip(21) ≈ 793.7 DIP and CmToDip(29.7) ≈ 1122.5 DIP.
            doc.PageWidth = template.IsThermal
                ? template.WidthDip + 4
                : CmToDip(21);

            doc.PageHeight = template.IsThermal
                ? template.HeightDip + 4
                : CmToDip(29.7);

            // For A4: 793.7 − 16 = 777.7 DIP usable.
            double printableWidth = doc.PageWidth - doc.PagePadding.Left - doc.PagePadding.Right;

            // As many whole labels as fit across the page, never fewer than one. A label 189 DIP
            // wide gives floor(777.7 / 189) = 4 columns.
            int columns = template.IsThermal
                ? 1
                : Math.Max(1, (int)Math.Floor(printableWidth / template.WidthDip));

            Table table = new Table();

            for (int i = 0; i < columns; i++)
            {
                table.Columns.Add(new TableColumn
                {
                    Width = new GridLength(template.WidthDip)
                });
            }

            var group = new TableRowGroup();
            var row = new TableRow();

            // cellIndex counts the cells in the current row. When it reaches columns, the row is
            // closed and a new one begun.
            int cellIndex = 0;

            foreach (var item in printItems)
            {
                // Copies of one product run on across rows. With 4 columns, 3 copies of A and 2 of
                // B fill row one with A, A, A, B and put the last B on row two.
                for (int i = 0; i < item.Quantity; i++)
                {
                    var cell = new TableCell();
                    cell.Padding = new Thickness(0);
                    cell.BorderThickness = new Thickness(0.5);
                    cell.BorderBrush = Brushes.LightGray;

                    var panel = CreateLabelPanel(item, template);
                    cell.Blocks.Add(new BlockUIContainer(panel));

                    row.Cells.Add(cell);
                    cellIndex++;

                    if (cellIndex == columns)
                    {
                        group.Rows.Add(row);
                        row = new TableRow();
                        cellIndex = 0;
                    }
                }
            }

            // A last partial row is added here. It stays short rather than being padded with empty
            // cells.
            if (row.Cells.Count > 0)
            {
                group.Rows.Add(row);
            }

            table.RowGroups.Add(group);
            doc.Blocks.Add(table);

            return doc;
        }

        /// <summary>
        /// Stacks the name, article, price, barcode image and barcode digits. The five height
        /// shares add up to 92% of the label, leaving the rest for margins and the 2 DIP the panel
        /// gives up around its edge.
        /// </summary>
        private StackPanel CreateLabelPanel(BarcodePrintItem item, LabelPrintTemplate template)
        {
            double width = template.WidthDip;
            double height = template.HeightDip;

            // Leaves 4 DIP on each side for the name wrapping estimate.
            double innerWidth = width - 8;
            double nameHeight = height * 0.33;
            double articleHeight = height * 0.10;
            double priceHeight = height * 0.18;
            double barcodeHeight = height * 0.23;
            double barcodeTextHeight = height * 0.08;

            int nameMaxLines = GetNameMaxLines(template);
            double nameFont = GetAdaptiveNameFont(item.Name, template, innerWidth, nameMaxLines, nameHeight);

            // Each font scales with label height but is clamped. A label 189 DIP tall gives 9.45
            // for the article, 22.68 for the price and 8.5 for the barcode digits.
            double articleFont = Math.Max(7, Math.Min(11, height * 0.05));
            double priceFont = Math.Max(12, Math.Min(30, height * 0.12));
            double barcodeTextFont = Math.Max(6, Math.Min(10, height * 0.045));

            var panel = new StackPanel
            {
                Width = width - 2,
                Height = height - 2,
                Margin = new Thickness(1),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // LineHeight is font + 1 with BlockLineHeight, so every line takes the same height,
            // close to the font + 1.5 that FitFontToBox budgets per line.
            var nameText = new TextBlock
            {
                Text = item.Name,
                FontWeight = FontWeights.Bold,
                FontSize = nameFont,
                LineHeight = nameFont + 1,
                LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextTrimming = System.Windows.TextTrimming.None,
                Height = nameHeight,
                Margin = new Thickness(2, 1, 2, 2)
            };

            var articleText = new TextBlock
            {
                Text = "Арт: " + item.Article,
                FontSize = articleFont,
                TextAlignment = System.Windows.TextAlignment.Center,
                Foreground = Brushes.Gray,
                Height = articleHeight,
                Margin = new Thickness(0, 2, 0, 0)
            };

            // NoWrap keeps the price on one line at any label width.
            var priceText = new TextBlock
            {
                Text = item.Price.ToString("0.00") + " грн",
                FontWeight = FontWeights.Bold,
                FontSize = priceFont,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.NoWrap,
                Height = priceHeight,
                Margin = new Thickness(0, 0, 0, 1)
            };

            // The barcode takes 90% of the inner width.
            double barcodeWidth = innerWidth * 0.90;

            // The bitmap is rendered at twice the display size, at least 180 × 70 pixels, and
            // Stretch.Fill scales it to the box.
            var barcodeImage = new System.Windows.Controls.Image
            {
                Source = GenerateBarcodeImage(
                    item.Barcode,
                    Math.Max(180, (int)(barcodeWidth * 2)),
                    Math.Max(70, (int)(barcodeHeight * 2))),
                Width = barcodeWidth,
                Height = barcodeHeight,
                Stretch = System.Windows.Media.Stretch.Fill,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0)
            };

            var barcodeNumber = new TextBlock
            {
                Text = item.Barcode,
                FontSize = barcodeTextFont,
                TextAlignment = System.Windows.TextAlignment.Center,
                Height = barcodeTextHeight
            };

            panel.Children.Add(nameText);
            panel.Children.Add(articleText);
            panel.Children.Add(priceText);
            panel.Children.Add(barcodeImage);
            panel.Children.Add(barcodeNumber);

            return panel;
        }

        /// <summary>
        /// Heights up to 3.1 cm allow 2 name lines, up to 5.1 cm allow 3, and taller labels allow
        /// 4. The small margins above 3 and 5 put the 3 cm and 5 cm templates inside their bands.
        /// </summary>
        private int GetNameMaxLines(LabelPrintTemplate template)
        {
            if (template.HeightCm <= 3.1)
                return 2;

            if (template.HeightCm <= 5.1)
                return 3;

            return 4;
        }

        private double GetAdaptiveNameFont(
            string text,
            LabelPrintTemplate template,
            double innerWidth,
            int maxLines,
            double nameHeight)
        {
            double maxFont;
            double minFont;

            // Bands are checked in order by width and height. A 5 × 3 template gets 14 down to
            // 7.5, 10 × 5 gets 24 down to 9, and 10 × 10 falls through to 22 down to 9.
            if (template.WidthCm <= 5 && template.HeightCm <= 3.1)
            {
                maxFont = 14;
                minFont = 7.5;
            }
            else if (template.WidthCm <= 5 && template.HeightCm <= 5.1)
            {
                maxFont = 18;
                minFont = 8;
            }
            else if (template.WidthCm <= 7 && template.HeightCm <= 5.1)
            {
                maxFont = 20;
                minFont = 8.5;
            }
            else if (template.WidthCm <= 10 && template.HeightCm <= 5.1)
            {
                maxFont = 24;
                minFont = 9;
            }
            else
            {
                maxFont = 22;
                minFont = 9;
            }

            return FitFontToBox(text, innerWidth, nameHeight, maxFont, minFont, maxLines);
        }

        /// <summary>
        /// Steps down from maxFont by 0.5 and returns the first size whose estimated line count is
        /// within maxLines and whose lines, at font + 1.5 each, fit in height. If none fits, it
        /// returns minFont. For example, with maxFont 14, maxLines 2 and height 40, two lines at 14
        /// need 31, so 14 is returned.
        /// </summary>
        private double FitFontToBox(
            string text,
            double width,
            double height,
            double maxFont,
            double minFont,
            int maxLines)
        {
            // A blank name keeps the largest size.
            if (string.IsNullOrWhiteSpace(text))
                return maxFont;

            text = text.Trim();

            for (double font = maxFont; font >= minFont; font -= 0.5)
            {
                int estimatedLines = EstimateWrappedLines(text, width, font);
                double lineHeight = font + 1.5;
                double neededHeight = estimatedLines * lineHeight;

                if (estimatedLines <= maxLines && neededHeight <= height)
                    return font;
            }

            return minFont;
        }

        /// <summary>
        /// A greedy word wrap with estimated widths: each character counts as 0.56 of the font size
        /// and a space as 0.35. Words are split only on spaces.
        /// </summary>
        private int EstimateWrappedLines(string text, double width, double font)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 1;

            text = text.Trim();

            var words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // At font 10, a character is 5.6 DIP wide and a space 3.5 DIP.
            double avgCharWidth = font * 0.56;
            double spaceWidth = font * 0.35;

            double currentLineWidth = 0;
            int lines = 1;

            foreach (var word in words)
            {
                double wordWidth = word.Length * avgCharWidth;

                // A word wider than the line is spread over ceil(wordWidth / width) lines,
                // starting on a fresh line. For example, 25 characters at font 10 is 140 against a
                // width of 100, so it takes 2 lines, with 40 left on the last.
                if (wordWidth > width)
                {
                    int partLines = (int)Math.Ceiling(wordWidth / width);

                    if (currentLineWidth > 0)
                    {
                        lines++;
                        currentLineWidth = 0;
                    }

                    lines += partLines - 1;
                    currentLineWidth = wordWidth % width;
                    continue;
                }

                if (currentLineWidth == 0)
                {
                    currentLineWidth = wordWidth;
                    continue;
                }

                // Otherwise the word joins the current line if it still fits after a space; if
                // not, it starts a new line.
                double nextWidth = currentLineWidth + spaceWidth + wordWidth;

                if (nextWidth <= width)
                {
                    currentLineWidth = nextWidth;
                }
                else
                {
                    lines++;
                    currentLineWidth = wordWidth;
                }
            }

            return lines;
        }

        /// <summary>
        /// Maps the combo box index to a label size. Indexes 0–4 are A4 sheets and 5–9 thermal
        /// rolls in the same five sizes. A missing box falls back to index 1, and any other index,
        /// including -1 for no selection, goes to the default; both give 5 × 5 A4.
        /// </summary>
        private LabelPrintTemplate GetSelectedLabelTemplate()
        {
            int selectedIndex = 1;

            if (BarcodeTemplateBox != null)
                selectedIndex = BarcodeTemplateBox.SelectedIndex;

            switch (selectedIndex)
            {
                case 0:
                    return new LabelPrintTemplate { Name = "A4 — 5×3 см", WidthCm = 5, HeightCm = 3, IsThermal = false };

                case 1:
                    return new LabelPrintTemplate { Name = "A4 — 5×5 см", WidthCm = 5, HeightCm = 5, IsThermal = false };

                case 2:
                    return new LabelPrintTemplate { Name = "A4 — 7×5 см", WidthCm = 7, HeightCm = 5, IsThermal = false };

                case 3:
                    return new LabelPrintTemplate { Name = "A4 — 10×5 см", WidthCm = 10, HeightCm = 5, IsThermal = false };

                case 4:
                    return new LabelPrintTemplate { Name = "A4 — 10×10 см", WidthCm = 10, HeightCm = 10, IsThermal = false };

                case 5:
                    return new LabelPrintTemplate { Name = "Термопринтер — 50×30 мм", WidthCm = 5, HeightCm = 3, IsThermal = true };

                case 6:
                    return new LabelPrintTemplate { Name = "Термопринтер — 50×50 мм", WidthCm = 5, HeightCm = 5, IsThermal = true };

                case 7:
                    return new LabelPrintTemplate { Name = "Термопринтер — 70×50 мм", WidthCm = 7, HeightCm = 5, IsThermal = true };

                case 8:
                    return new LabelPrintTemplate { Name = "Термопринтер — 100×50 мм", WidthCm = 10, HeightCm = 5, IsThermal = true };

                case 9:
                    return new LabelPrintTemplate { Name = "Термопринтер — 100×100 мм", WidthCm = 10, HeightCm = 10, IsThermal = true };

                default:
                    return new LabelPrintTemplate { Name = "A4 — 5×5 см", WidthCm = 5, HeightCm = 5, IsThermal = false };
            }
        }

        /// <summary>
        /// Uses 96 DIP per inch and 2.54 cm per inch: 5 cm ≈ 189 DIP.
        /// </summary>
        private static double CmToDip(double cm)
        {
            return cm / 2.54 * 96.0;
        }

        private BitmapSource GenerateBarcodeImage(string barcode, int width, int height)
        {
            // An empty barcode is encoded as a fixed placeholder, so the label still gets an
            // image.
            if (string.IsNullOrWhiteSpace(barcode))
                barcode = "000000";

            // PureBarcode leaves out ZXing's own text under the bars, since the digits are printed
            // in a separate TextBlock.
            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.CODE_128,
                Options = new ZXing.Common.EncodingOptions
                {
                    Width = width,
                    Height = height,
                    Margin = 1,
                    PureBarcode = true
                }
            };

            var pixelData = writer.Write(barcode);

            // The pixel data is four bytes per pixel, so the stride is width × 4, with the Bgra32
            // format at 96 DPI.
            return BitmapSource.Create(
                pixelData.Width,
                pixelData.Height,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                pixelData.Pixels,
                pixelData.Width * 4);
        }
    }
}
