/*
 * Lets a cashier browse past sales by date range and receipt-number search, see one sale's items
 * and fiscal details, reprint it as a narrow paper receipt with a QR code, and export the filtered
 * list as an Excel or PDF report. LoadReceipts and GetFilteredSales run the same date and search
 * filter against the single untracked context. The first feeds the grid newest-first, and the
 * second feeds both exports oldest-first. Grid rows carry only preformatted text plus the sale Id,
 * so the detail panel and reprints re-read the sale and its items by that Id. The date pickers and
 * search box are the shared state every query reads at the moment it runs.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Cyrera.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Cyrera
{
    public partial class ReceiptsHistoryWindow : Window
    {
        /// <summary>
        /// One context serves the window for its whole life. It tracks nothing, so every load and
        /// reprint reads the sale as it is now, fiscal status and number included.
        /// </summary>
        private AppDbContext db = new AppDbContext();
        /// <summary>
        /// Rows currently bound to the receipts grid. Each LoadReceipts call replaces the whole
        /// list, and the Enter handler reads its count right after a reload to decide whether to
        /// open the only match.
        /// </summary>
        private List<ReceiptListItem> currentReceipts = new List<ReceiptListItem>();

        public ReceiptsHistoryWindow()
        {
            InitializeComponent();
            // Tracking is switched off before the first query runs, so every later read through
            // this context returns fresh, unattached objects.
            db.ChangeTracker.QueryTrackingBehavior = Microsoft.EntityFrameworkCore.QueryTrackingBehavior.NoTracking;

            // Both pickers are set before LoadReceipts because it refuses to query, and shows a
            // message instead, when either date is empty.
            StartDatePicker.SelectedDate = DateTime.Today;
            EndDatePicker.SelectedDate = DateTime.Today;

            LoadReceipts();
            SearchBox.Focus();
        }

        private void Load_Click(object sender, RoutedEventArgs e)
        {
            LoadReceipts();
        }

        /// <summary>
        /// Restores the state the window opens with: empty search, a today-to-today range, a fresh
        /// load and focus back in the search box for the next entry.
        /// </summary>
        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            SearchBox.Text = "";
            StartDatePicker.SelectedDate = DateTime.Today;
            EndDatePicker.SelectedDate = DateTime.Today;

            LoadReceipts();
            SearchBox.Focus();
        }

        /// <summary>
        /// Enter reloads with the current text. When exactly one sale matches, it is selected and
        /// its details are shown, so entering a full receipt number opens it in one step.
        /// </summary>
        private void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                LoadReceipts();

                if (currentReceipts.Count == 1)
                {
                    ReceiptsGrid.SelectedIndex = 0;
                    LoadSelectedReceipt();
                }

                // Marking the key handled stops Enter from routing further once the search has
                // run.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Reprints the grid's selected row. The sale is fetched again by SaleId because the row
        /// holds only display strings, and it may no longer exist, in which case a message is shown
        /// instead of printing.
        /// </summary>
        private void PrintSelectedReceipt_Click(object sender, RoutedEventArgs e)
        {
            var selected = ReceiptsGrid.SelectedItem as ReceiptListItem;

            if (selected == null)
            {
                MessageBox.Show("Вибери чек для друку");
                return;
            }

            var sale = db.Sales.FirstOrDefault(x => x.Id == selected.SaleId);

            if (sale == null)
            {
                MessageBox.Show("Чек не знайдено");
                return;
            }

            PrintReceiptFromSale(sale);
        }

        /// <summary>
        /// Builds the receipt as a FlowDocument and sends it to the printer the user picks. The
        /// page height is computed up front from the item names so the paginator cuts pages of that
        /// size.
        /// </summary>
        private void PrintReceiptFromSale(Models.Sale sale)
        {
            var items = db.SaleItems
                .Where(x => x.SaleId == sale.Id)
                .ToList();

            // A sale with no item rows is not printed at all.
            if (items.Count == 0)
            {
                MessageBox.Show("У цьому чеку немає товарів");
                return;
            }

            var settings = db.StoreSettingsTable.FirstOrDefault();

            // Without a settings row a default StoreSettings is used, so the header, cashier line
            // and footer take whatever values that type starts with.
            if (settings == null)
            {
                settings = new Models.StoreSettings();
            }
            // Sales without a stored number get a synthetic label; for example, Id 15 prints as
            // OLD-15. The list, the detail panel and both exports build the same label.
            string receiptNumber =
    string.IsNullOrWhiteSpace(sale.ReceiptNumber)
    ? "OLD-" + sale.Id.ToString()
    : sale.ReceiptNumber;

            FlowDocument receipt = new FlowDocument();

            // Sizes are in WPF device-independent units of 1/96 inch.
            double paperWidth = 280;
            double paperHeight = CalculateReceiptPageHeight(items);

            receipt.FontFamily = new FontFamily("Consolas");
            receipt.FontSize = 12;
            receipt.PagePadding = new Thickness(24, 8, 8, 8);
            // The content width is 280 minus the 24 and 8 side paddings, which is 248. A
            // ColumnWidth of 260 leaves room for only one column and keeps FlowDocument from
            // splitting the text into side-by-side columns.
            receipt.ColumnWidth = 260;
            receipt.PageWidth = paperWidth;
            receipt.PageHeight = paperHeight;

            receipt.Blocks.Add(new Paragraph(new Run(settings.StoreName))
            {
                TextAlignment = TextAlignment.Center,
                FontWeight = FontWeights.Bold,
                FontSize = 16
            });
            // The return number is printed under the store name and again below the QR code, so it
            // appears at both ends of the receipt.
            receipt.Blocks.Add(new Paragraph(new Run("Номер чека для повернення: " + receiptNumber))
            {
                TextAlignment = TextAlignment.Center,
                FontWeight = FontWeights.Bold,
                FontSize = 13
            });
            // Address, phone and email are joined with line breaks into one centered paragraph; a
            // blank value leaves an empty line.
            receipt.Blocks.Add(new Paragraph(new Run(
                settings.Address + "\n" +
                settings.Phone + "\n" +
                settings.Email))
            {
                TextAlignment = TextAlignment.Center
            });

            // The 32-character rule lines match the 32-character wrap width used for item names in
            // the fixed-width Consolas font.
            receipt.Blocks.Add(new Paragraph(new Run("--------------------------------")));

            receipt.Blocks.Add(new Paragraph(new Run(
                "Чек №: " + receiptNumber)));

            receipt.Blocks.Add(new Paragraph(new Run(
                "Дата/час: " + sale.CreatedAt.ToString("dd.MM.yyyy HH:mm"))));

            receipt.Blocks.Add(new Paragraph(new Run(
                "Касир: " + settings.CashierName)));

            receipt.Blocks.Add(new Paragraph(new Run("--------------------------------")));

            receipt.Blocks.Add(new Paragraph(new Run(
                "Назва        К-сть   Ціна   Сума"))
            {
                FontWeight = FontWeights.Bold
            });

            receipt.Blocks.Add(new Paragraph(new Run("--------------------------------")));

            // Each item prints its name wrapped to 32 characters, one paragraph per line, then a
            // quantity × price = total line. CalculateReceiptPageHeight walks the same wrapping,
            // so its line count matches what is printed here.
            foreach (var item in items)
            {
                var nameLines = WrapReceiptText(item.ProductName, 32);

                foreach (string line in nameLines)
                {
                    receipt.Blocks.Add(new Paragraph(new Run(line))
                    {
                        Margin = new Thickness(0)
                    });
                }

                receipt.Blocks.Add(new Paragraph(new Run(
                    item.Quantity + " шт x " +
                    item.SellPrice.ToString("0.00") + " = " +
                    item.Total.ToString("0.00") + " грн"))
                {
                    // This 6-unit gap is overwritten later, because MakeReceiptCompact sets every
                    // paragraph's bottom margin to 1.
                    Margin = new Thickness(0, 0, 0, 6)
                });
            }

            receipt.Blocks.Add(new Paragraph(new Run("--------------------------------")));

            receipt.Blocks.Add(new Paragraph(new Run(
                "РАЗОМ: " + sale.TotalAmount.ToString("0.00") + " грн"))
            {
                FontWeight = FontWeights.Bold,
                FontSize = 16
            });

            receipt.Blocks.Add(new Paragraph(new Run("--------------------------------")));

            // A receipt prints as fiscal only when the flag is set and a fiscal number is present.
            // The detail panel checks the flag alone.
            bool isFiscalized =
                sale.IsFiscalized &&
                !string.IsNullOrWhiteSpace(sale.FiscalNumber);

            // The default payload is the prefix plus the receipt number; for example, number A-100
            // gives CYRERA_RECEIPT:A-100, which LoadReceipts turns back into A-100 when scanned
            // into the search box.
            string qrText = "CYRERA_RECEIPT:" + receiptNumber;
            string qrLabelText = "QR для пошуку чека";

            if (isFiscalized)
            {
                receipt.Blocks.Add(new Paragraph(new Run("ФІСКАЛЬНИЙ ЧЕК"))
                {
                    TextAlignment = TextAlignment.Center,
                    FontWeight = FontWeights.Bold,
                    FontSize = 14
                });

                receipt.Blocks.Add(new Paragraph(new Run(
                    "Фіскальний код: " + sale.FiscalNumber))
                {
                    TextAlignment = TextAlignment.Center,
                    FontWeight = FontWeights.Bold,
                    FontSize = 11
                });

                if (!string.IsNullOrWhiteSpace(sale.FiscalReceiptId))
                {
                    receipt.Blocks.Add(new Paragraph(new Run(
                        "ID ПРРО: " + sale.FiscalReceiptId))
                    {
                        TextAlignment = TextAlignment.Center,
                        FontSize = 10
                    });
                }

                // The fiscal verification URL replaces the search payload only for fiscal receipts
                // that have one. Otherwise the QR keeps "CYRERA_RECEIPT:" + number, which the
                // search box strips when scanned back in.
                if (!string.IsNullOrWhiteSpace(sale.FiscalQrUrl))
                {
                    qrText = sale.FiscalQrUrl;
                    qrLabelText = "QR для перевірки фіскального чека";
                }
            }

            // The QR is a WPF Image element, so it enters the document through a BlockUIContainer
            // rather than as a text run.
            var receiptQrImage = CreateReceiptQrImage(qrText);

            var receiptQrContainer = new BlockUIContainer(receiptQrImage)
            {
                TextAlignment = TextAlignment.Center
            };

            receipt.Blocks.Add(receiptQrContainer);

            receipt.Blocks.Add(new Paragraph(new Run(qrLabelText))
            {
                TextAlignment = TextAlignment.Center,
                FontWeight = FontWeights.Bold,
                FontSize = 11
            });

            receipt.Blocks.Add(new Paragraph(new Run(
                "Номер чека для повернення: " + receiptNumber))
            {
                TextAlignment = TextAlignment.Center,
                FontWeight = FontWeights.Bold,
                FontSize = 13
            });

            receipt.Blocks.Add(new Paragraph(new Run("--------------------------------")));

            // The reprint marker and the store footer close every receipt printed from this
            // window.
            receipt.Blocks.Add(new Paragraph(new Run(
                "Повторний друк чека"))
            {
                TextAlignment = TextAlignment.Center,
                FontWeight = FontWeights.Bold
            });

            receipt.Blocks.Add(new Paragraph(new Run(settings.ReceiptFooter))
            {
                TextAlignment = TextAlignment.Center,
                FontWeight = FontWeights.Bold
            });

            // Compaction loops over the finished block list, so it must run after every block is
            // added; a block added afterwards would keep its own margins.
            MakeReceiptCompact(receipt);

            PrintDialog dialog = new PrintDialog();

            // Nothing is printed when the dialog is cancelled, and the built document is
            // discarded.
            if (dialog.ShowDialog() == true)
            {
                IDocumentPaginatorSource paginatorSource = receipt;

                DocumentPaginator paginator =
                    paginatorSource.DocumentPaginator;

                // Setting the paginator's PageSize to the same width and computed height makes
                // each printed page that size instead of the printer's default sheet.
                paginator.PageSize =
                    new System.Windows.Size(paperWidth, paperHeight);

                dialog.PrintDocument(
                    paginator,
                    "Cyrera повторний друк чека");
            }
        }

        /// <summary>
        /// Estimates the receipt height from a fixed 700-unit base for everything that does not
        /// depend on items. Each wrapped name line adds 14 units, the line height
        /// MakeReceiptCompact sets, and each item adds 26 more, followed by 60 at the end. For
        /// example, one 40-character name (2 lines) and one short name (1 line) give 700 + 28 + 26
        /// + 14 + 26 + 60 = 854. The result is floored at 760.
        /// </summary>
        private double CalculateReceiptPageHeight(List<Models.SaleItem> items)
        {
            double height = 700;

            foreach (var item in items)
            {
                int nameLines =
                    WrapReceiptText(item.ProductName, 32).Count;

                height += nameLines * 14;
                height += 26;
            }

            height += 60;

            if (height < 760)
            {
                height = 760;
            }

            return height;
        }

        /// <summary>
        /// Greedy word wrap: words are joined with single spaces while the line stays within
        /// maxLength. A word longer than maxLength is cut into maxLength-sized pieces on lines of
        /// their own; with 32, a 70-character word becomes pieces of 32, 32 and 6. Null or blank
        /// text yields one empty line, so every item contributes at least one line to both the
        /// receipt and the height estimate.
        /// </summary>
        private List<string> WrapReceiptText(string text, int maxLength)
        {
            var lines = new List<string>();

            if (string.IsNullOrWhiteSpace(text))
            {
                lines.Add("");
                return lines;
            }

            // Only the space character separates words. Consecutive spaces give empty entries,
            // skipped below, so they collapse to one space, while tabs and other whitespace stay
            // inside words.
            string[] words = text.Split(' ');

            string currentLine = "";

            foreach (string word in words)
            {
                if (string.IsNullOrWhiteSpace(word))
                    continue;

                if (word.Length > maxLength)
                {
                    // Any partly filled line is flushed first, so the long word's pieces start on
                    // a fresh line and word order is kept.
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
                }
                else if (currentLine.Length + 1 + word.Length <= maxLength)
                {
                    currentLine = currentLine + " " + word;
                }
                else
                {
                    lines.Add(currentLine);
                    currentLine = word;
                }
            }

            // The last line is still pending after the loop and is added here.
            if (!string.IsNullOrWhiteSpace(currentLine))
            {
                lines.Add(currentLine);
            }

            return lines;
        }

        /// <summary>
        /// Forces a uniform tight layout. Every paragraph gets a 14-unit BlockLineHeight, so each
        /// line is 14 units tall whatever its font size, plus a 1-unit bottom margin. The QR
        /// container gets 2 units above and below. Only top-level blocks are visited, which covers
        /// everything PrintReceiptFromSale adds.
        /// </summary>
        private void MakeReceiptCompact(FlowDocument receipt)
        {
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

        /// <summary>
        /// Encodes the text as a QR code at error-correction level M and renders it as a PNG at 20
        /// pixels per module. It is then decoded into a BitmapImage and shown in a 120×120 Image,
        /// so the large bitmap is scaled down for print.
        /// </summary>
        private System.Windows.Controls.Image CreateReceiptQrImage(string text)
        {
            QRCodeGenerator generator = new QRCodeGenerator();

            QRCodeData data = generator.CreateQrCode(
                text,
                QRCodeGenerator.ECCLevel.M
            );

            PngByteQRCode png = new PngByteQRCode(data);
            byte[] pngBytes = png.GetGraphic(20);

            BitmapImage bitmap = new BitmapImage();

            using (var stream = new MemoryStream(pngBytes))
            {
                bitmap.BeginInit();
                // OnLoad decodes the whole stream during EndInit, which lets the MemoryStream be
                // disposed when the using block ends. Freeze then makes the bitmap immutable for
                // use during printing.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
            }

            System.Windows.Controls.Image image =
                new System.Windows.Controls.Image();

            image.Source = bitmap;
            image.Width = 120;
            image.Height = 120;
            image.Margin = new Thickness(0, 5, 0, 5);

            return image;
        }

        /// <summary>
        /// Validates the pickers, queries sales in the chosen days with the optional search, and
        /// rebinds the grid newest-first. It also clears the item grid and detail texts, since any
        /// previous selection is gone.
        /// </summary>
        private void LoadReceipts()
        {
            // On a missing date the query is not run and the grid keeps its previous rows.
            if (!StartDatePicker.SelectedDate.HasValue || !EndDatePicker.SelectedDate.HasValue)
            {
                MessageBox.Show("Вибери дату від і дату до");
                return;
            }

            DateTime startDate = StartDatePicker.SelectedDate.Value.Date;
            DateTime endDate = EndDatePicker.SelectedDate.Value.Date;

            if (endDate < startDate)
            {
                MessageBox.Show("Дата до не може бути меншою за дату від");
                return;
            }

            // The end date is made exclusive by adding a day. Picking the same day for both
            // pickers covers midnight of that day up to, but not including, the next midnight, so
            // times late in the last day are included.
            DateTime endExclusive = endDate.AddDays(1);

            string search = SearchBox.Text.Trim();

            // A scanned receipt QR holds "CYRERA_RECEIPT:" plus the receipt number, so the
            // prefix is stripped to leave a plain number. Both prefixes are removed
            // case-sensitively; a differently cased prefix stays in the search text and matches
            // nothing.
            search = search.Replace("CYRERA_RECEIPT:", "");
            search = search.Replace("cyrera://receipt/", "");
            // Trimming again removes spaces left between a removed prefix and the number.
            search = search.Trim();

            var query = db.Sales
                .Where(x => x.CreatedAt >= startDate && x.CreatedAt < endExclusive);

            // A non-blank search keeps sales whose ReceiptNumber contains the text anywhere, or
            // whose Id as text equals it exactly. For example, "15" matches Id 15 and any number
            // containing 15, and sales without a stored number are found by their bare Id.
            if (!string.IsNullOrWhiteSpace(search))
            {
                query = query.Where(x =>
                    x.ReceiptNumber.Contains(search) ||
                    x.Id.ToString() == search);
            }

            var sales = query
                .OrderByDescending(x => x.CreatedAt)
                .ToList();

            // Sales are flattened into display strings here. A dash stands in for an empty fiscal
            // status or number, and amounts are formatted to two decimals with the current
            // culture's separator.
            currentReceipts = sales.Select(x => new ReceiptListItem
            {
                SaleId = x.Id,
                Date = x.CreatedAt.ToString("dd.MM.yyyy HH:mm"),
                ReceiptNumber = string.IsNullOrWhiteSpace(x.ReceiptNumber)
                    ? "OLD-" + x.Id
                    : x.ReceiptNumber,
                PaymentMethod = x.PaymentMethod,
                TotalAmount = x.TotalAmount.ToString("0.00"),
                FiscalStatus = string.IsNullOrWhiteSpace(x.FiscalStatus)
                    ? "-"
                    : x.FiscalStatus,
                FiscalNumber = string.IsNullOrWhiteSpace(x.FiscalNumber)
                    ? "-"
                    : x.FiscalNumber
            }).ToList();

            ReceiptsGrid.ItemsSource = currentReceipts;
            ReceiptItemsGrid.ItemsSource = null;

            ReceiptInfoText.Text = "Чек не вибрано";
            ReceiptTotalText.Text = "";
            StatusText.Text = "Знайдено чеків: " + currentReceipts.Count;
        }

        /// <summary>
        /// Applies the same picker checks and search filter as LoadReceipts but returns the sales
        /// oldest-first for the reports. On a missing or reversed date range it shows the message
        /// and returns an empty list, which the export handlers treat as nothing to export.
        /// </summary>
        private List<Models.Sale> GetFilteredSales()
        {
            if (!StartDatePicker.SelectedDate.HasValue || !EndDatePicker.SelectedDate.HasValue)
            {
                MessageBox.Show("Вибери дату від і дату до");
                return new List<Models.Sale>();
            }

            DateTime startDate = StartDatePicker.SelectedDate.Value.Date;
            DateTime endDate = EndDatePicker.SelectedDate.Value.Date;

            if (endDate < startDate)
            {
                MessageBox.Show("Дата до не може бути меншою за дату від");
                return new List<Models.Sale>();
            }

            DateTime endExclusive = endDate.AddDays(1);

            string search = SearchBox.Text.Trim();

            search = search.Replace("CYRERA_RECEIPT:", "");
            search = search.Replace("cyrera://receipt/", "");
            search = search.Trim();

            var query = db.Sales
                .Where(x => x.CreatedAt >= startDate && x.CreatedAt < endExclusive);

            if (!string.IsNullOrWhiteSpace(search))
            {
                query = query.Where(x =>
                    x.ReceiptNumber.Contains(search) ||
                    x.Id.ToString() == search);
            }

            return query
                .OrderBy(x => x.CreatedAt)
                .ToList();
        }

        /// <summary>
        /// Writes one worksheet: title, period and creation time in rows 1 to 3, then the count and
        /// three totals in rows 5 to 8. A header row follows at row 11, then one row per sale, and
        /// finally a totals row after one blank row.
        /// </summary>
        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            var filteredSales = GetFilteredSales();

            if (filteredSales.Count == 0)
            {
                MessageBox.Show("Немає чеків для експорту");
                return;
            }

            // Both dates are known to be set here because GetFilteredSales returns a non-empty
            // list only after checking them.
            DateTime startDate = StartDatePicker.SelectedDate.Value.Date;
            DateTime endDate = EndDatePicker.SelectedDate.Value.Date;

            // Cash counts only the exact cash method name, while the IBAN total takes either of
            // the two cashless names. A sale with any other method counts in the overall total but
            // in neither column; for example, 100 cash, 50 IBAN and 30 other give 180, 100 and 50.
            decimal totalSales = filteredSales.Sum(x => x.TotalAmount);

            decimal cashTotal = filteredSales
                .Where(x => x.PaymentMethod == "Готівка")
                .Sum(x => x.TotalAmount);

            decimal ibanTotal = filteredSales
                .Where(x => x.PaymentMethod == "Безготівка IBAN" || x.PaymentMethod == "Безготівка")
                .Sum(x => x.TotalAmount);

            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "Excel File|*.xlsx";
            dialog.FileName = "Cyrera_Zvit_po_chekah_" +
                startDate.ToString("dd_MM_yyyy") + "_" +
                endDate.ToString("dd_MM_yyyy");

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            using (var workbook = new XLWorkbook())
            {
                var sheet = workbook.Worksheets.Add("Чеки");

                sheet.Cell(1, 1).Value = "CYRERA - ЗВІТ ПО ЧЕКАХ";
                sheet.Cell(1, 1).Style.Font.Bold = true;
                sheet.Cell(1, 1).Style.Font.FontSize = 16;

                sheet.Cell(2, 1).Value = "Період:";
                sheet.Cell(2, 2).Value = startDate.ToString("dd.MM.yyyy") + " - " + endDate.ToString("dd.MM.yyyy");

                sheet.Cell(3, 1).Value = "Дата створення:";
                sheet.Cell(3, 2).Value = DateTime.Now.ToString("dd.MM.yyyy HH:mm");

                int infoRow = 5;

                sheet.Cell(infoRow, 1).Value = "Кількість чеків:";
                sheet.Cell(infoRow, 2).Value = filteredSales.Count;
                infoRow++;

                sheet.Cell(infoRow, 1).Value = "Продажі всього:";
                sheet.Cell(infoRow, 2).Value = totalSales;
                infoRow++;

                sheet.Cell(infoRow, 1).Value = "Готівка:";
                sheet.Cell(infoRow, 2).Value = cashTotal;
                infoRow++;

                sheet.Cell(infoRow, 1).Value = "Безготівка IBAN:";
                sheet.Cell(infoRow, 2).Value = ibanTotal;

                // infoRow stays at 8 after the IBAN line because it is not advanced there. The
                // table header therefore lands at row 11, leaving rows 9 and 10 empty.
                int row = infoRow + 3;

                sheet.Cell(row, 1).Value = "№";
                sheet.Cell(row, 2).Value = "Дата/час";
                sheet.Cell(row, 3).Value = "Номер чека";
                sheet.Cell(row, 4).Value = "Оплата";
                sheet.Cell(row, 5).Value = "Сума";
                sheet.Cell(row, 6).Value = "Готівка";
                sheet.Cell(row, 7).Value = "Безготівка IBAN";

                sheet.Range(row, 1, row, 7).Style.Font.Bold = true;

                row++;

                int number = 1;

                foreach (var sale in filteredSales)
                {
                    string receiptNumber =
                        string.IsNullOrWhiteSpace(sale.ReceiptNumber)
                        ? "OLD-" + sale.Id
                        : sale.ReceiptNumber;

                    decimal cashAmount =
                        sale.PaymentMethod == "Готівка"
                        ? sale.TotalAmount
                        : 0;

                    decimal ibanAmount =
                        sale.PaymentMethod == "Безготівка IBAN" || sale.PaymentMethod == "Безготівка"
                        ? sale.TotalAmount
                        : 0;

                    sheet.Cell(row, 1).Value = number;
                    sheet.Cell(row, 2).Value = sale.CreatedAt.ToString("dd.MM.yyyy HH:mm");
                    sheet.Cell(row, 3).Value = receiptNumber;
                    sheet.Cell(row, 4).Value = sale.PaymentMethod;
                    sheet.Cell(row, 5).Value = sale.TotalAmount;
                    sheet.Cell(row, 6).Value = cashAmount;
                    sheet.Cell(row, 7).Value = ibanAmount;

                    row++;
                    number++;
                }

                // One blank row separates the last sale from the totals. With three sales the data
                // fill rows 12 to 14 and the totals go to row 16.
                row++;

                sheet.Cell(row, 4).Value = "ПІДСУМОК:";
                sheet.Cell(row, 4).Style.Font.Bold = true;

                sheet.Cell(row, 5).Value = totalSales;
                sheet.Cell(row, 6).Value = cashTotal;
                sheet.Cell(row, 7).Value = ibanTotal;

                sheet.Range(row, 4, row, 7).Style.Font.Bold = true;

                // Column widths are fitted after every cell, totals included, has been written.
                sheet.Columns().AdjustToContents();

                // A file still open in a spreadsheet program cannot be written over.
                try
                {
                    workbook.SaveAs(dialog.FileName);
                }
                catch (IOException ex)
                {
                    MessageBox.Show("Не вдалося зберегти Excel файл.\n\n" + ex.Message);
                    return;
                }
            }

            MessageBox.Show("Excel звіт по чеках збережено");
        }

        /// <summary>
        /// Builds the same report with QuestPDF: a header with title, period and creation time, a
        /// summary block, and a seven-column table of the sales oldest-first. The result is written
        /// straight to the chosen path.
        /// </summary>
        private void ExportPdf_Click(object sender, RoutedEventArgs e)
        {
            var filteredSales = GetFilteredSales();

            if (filteredSales.Count == 0)
            {
                MessageBox.Show("Немає чеків для експорту");
                return;
            }

            DateTime startDate = StartDatePicker.SelectedDate.Value.Date;
            DateTime endDate = EndDatePicker.SelectedDate.Value.Date;

            decimal totalSales = filteredSales.Sum(x => x.TotalAmount);

            decimal cashTotal = filteredSales
                .Where(x => x.PaymentMethod == "Готівка")
                .Sum(x => x.TotalAmount);

            decimal ibanTotal = filteredSales
                .Where(x => x.PaymentMethod == "Безготівка IBAN" || x.PaymentMethod == "Безготівка")
                .Sum(x => x.TotalAmount);

            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "PDF File|*.pdf";
            dialog.FileName = "Cyrera_Zvit_po_chekah_" +
                startDate.ToString("dd_MM_yyyy") + "_" +
                endDate.ToString("dd_MM_yyyy");

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // QuestPDF requires a license type before generating a document, and it is set here on
            // each export.
            QuestPDF.Settings.License = LicenseType.Community;

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Margin(25);

                    page.Header()
                        .Column(column =>
                        {
                            column.Item()
                                .Text("CYRERA - ЗВІТ ПО ЧЕКАХ")
                                .FontSize(22)
                                .Bold();

                            column.Item()
                                .Text("Період: " + startDate.ToString("dd.MM.yyyy") + " - " + endDate.ToString("dd.MM.yyyy"))
                                .FontSize(12);

                            column.Item()
                                .Text("Дата створення: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"))
                                .FontSize(11);
                        });

                    page.Content()
                        .PaddingTop(15)
                        .Column(column =>
                        {
                            column.Item()
                                .Text("ПІДСУМОК")
                                .FontSize(15)
                                .Bold();

                            column.Item().Text("Кількість чеків: " + filteredSales.Count);
                            column.Item().Text("Продажі всього: " + totalSales.ToString("0.00") + " грн");
                            column.Item().Text("Готівка: " + cashTotal.ToString("0.00") + " грн");
                            column.Item().Text("Безготівка IBAN: " + ibanTotal.ToString("0.00") + " грн");

                            column.Item()
                                .PaddingTop(15)
                                .Text("СПИСОК ЧЕКІВ")
                                .FontSize(15)
                                .Bold();

                            column.Item().Table(table =>
                            {
                                // The six fixed columns take 35 + 95 + 100 + 80 + 80 + 90 = 480
                                // points, and the payment-method column gets whatever width the
                                // page has left.
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.ConstantColumn(35);
                                    columns.ConstantColumn(95);
                                    columns.ConstantColumn(100);
                                    columns.RelativeColumn(2);
                                    columns.ConstantColumn(80);
                                    columns.ConstantColumn(80);
                                    columns.ConstantColumn(90);
                                });

                                // Cells declared in the table header are repeated at the top of
                                // each page the table spans.
                                table.Header(header =>
                                {
                                    header.Cell().Border(1).Padding(3).Text("№").Bold();
                                    header.Cell().Border(1).Padding(3).Text("Дата").Bold();
                                    header.Cell().Border(1).Padding(3).Text("Чек").Bold();
                                    header.Cell().Border(1).Padding(3).Text("Оплата").Bold();
                                    header.Cell().Border(1).Padding(3).Text("Сума").Bold();
                                    header.Cell().Border(1).Padding(3).Text("Готівка").Bold();
                                    header.Cell().Border(1).Padding(3).Text("Безгот.").Bold();
                                });

                                int number = 1;

                                // Cells fill the seven columns left to right, so each sale must
                                // add exactly seven cells in the header's order, or every
                                // following row shifts.
                                foreach (var sale in filteredSales)
                                {
                                    string receiptNumber =
                                        string.IsNullOrWhiteSpace(sale.ReceiptNumber)
                                        ? "OLD-" + sale.Id
                                        : sale.ReceiptNumber;

                                    decimal cashAmount =
                                        sale.PaymentMethod == "Готівка"
                                        ? sale.TotalAmount
                                        : 0;

                                    decimal ibanAmount =
                                        sale.PaymentMethod == "Безготівка IBAN" || sale.PaymentMethod == "Безготівка"
                                        ? sale.TotalAmount
                                        : 0;

                                    table.Cell().Border(1).Padding(3).Text(number.ToString());
                                    // The table shows only day, month and time; the year appears
                                    // in the period line of the header.
                                    table.Cell().Border(1).Padding(3).Text(sale.CreatedAt.ToString("dd.MM HH:mm"));
                                    table.Cell().Border(1).Padding(3).Text(receiptNumber);
                                    table.Cell().Border(1).Padding(3).Text(sale.PaymentMethod);
                                    table.Cell().Border(1).Padding(3).Text(sale.TotalAmount.ToString("0.00"));
                                    table.Cell().Border(1).Padding(3).Text(cashAmount.ToString("0.00"));
                                    table.Cell().Border(1).Padding(3).Text(ibanAmount.ToString("0.00"));

                                    number++;
                                }
                            });
                        });

                    page.Footer()
                        .AlignRight()
                        .Text("Сформовано в Cyrera POS")
                        .FontSize(10);
                });
            }).GeneratePdf(dialog.FileName);

            MessageBox.Show("PDF звіт по чеках збережено");
        }
        /// <summary>
        /// Any selection change refreshes the detail panel for the current row, including a
        /// selection made in code by the Enter handler.
        /// </summary>
        private void ReceiptsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadSelectedReceipt();
        }

        /// <summary>
        /// A double-click reloads the same row's details, picking up any change made to the sale
        /// since it was selected.
        /// </summary>
        private void ReceiptsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            LoadSelectedReceipt();
        }

        /// <summary>
        /// Re-reads the selected sale and its items by SaleId and fills the item grid and detail
        /// texts. A missing selection, or a sale no longer in the database, leaves the panel as it
        /// is.
        /// </summary>
        private void LoadSelectedReceipt()
        {
            var selected = ReceiptsGrid.SelectedItem as ReceiptListItem;

            if (selected == null)
            {
                return;
            }

            var sale = db.Sales.FirstOrDefault(x => x.Id == selected.SaleId);

            if (sale == null)
            {
                return;
            }

            var items = db.SaleItems
                .Where(x => x.SaleId == sale.Id)
                .Select(x => new ReceiptProductItem
                {
                    ProductName = x.ProductName,
                    Article = x.Article,
                    Quantity = x.Quantity,
                    SellPrice = x.SellPrice.ToString("0.00"),
                    Total = x.Total.ToString("0.00")
                })
                .ToList();

            ReceiptItemsGrid.ItemsSource = items;

            string receiptNumber =
                string.IsNullOrWhiteSpace(sale.ReceiptNumber)
                ? "OLD-" + sale.Id
                : sale.ReceiptNumber;

            // A fiscalized sale shows its status and fiscal number. An unfiscalized sale with a
            // recorded status shows that status and the stored error, and a sale with no status
            // shows only a dash.
            string fiscalInfo = "ПРРО: -";

            if (sale.IsFiscalized)
            {
                fiscalInfo =
                    "ПРРО: " + sale.FiscalStatus +
                    "\nФіскальний код: " + sale.FiscalNumber;
            }
            else if (!string.IsNullOrWhiteSpace(sale.FiscalStatus))
            {
                fiscalInfo =
                    "ПРРО: " + sale.FiscalStatus +
                    "\nПомилка: " + sale.FiscalError;
            }

            ReceiptInfoText.Text =
                "Чек №: " + receiptNumber +
                "\nДата: " + sale.CreatedAt.ToString("dd.MM.yyyy HH:mm") +
                "\nОплата: " + sale.PaymentMethod +
                "\n" + fiscalInfo;

            ReceiptTotalText.Text = "РАЗОМ: " + sale.TotalAmount.ToString("0.00") + " грн";
        }
    }

    /// <summary>
    /// One row of the receipt list. Every field is display text except SaleId, which is the only
    /// link back to the sale for details and reprints.
    /// </summary>
    public class ReceiptListItem
    {
        public int SaleId { get; set; }
        public string Date { get; set; } = "";
        public string ReceiptNumber { get; set; } = "";
        public string PaymentMethod { get; set; } = "";
        public string TotalAmount { get; set; } = "";
        public string FiscalStatus { get; set; } = "";
        public string FiscalNumber { get; set; } = "";
    }

    /// <summary>
    /// One row of the item grid for the selected receipt, with prices already formatted to two
    /// decimals.
    /// </summary>
    public class ReceiptProductItem
    {
        public string ProductName { get; set; } = "";
        public string Article { get; set; } = "";
        public int Quantity { get; set; }
        public string SellPrice { get; set; } = "";
        public string Total { get; set; } = "";
    }
}
