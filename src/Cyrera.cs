global using ClosedXML.Excel;
global using Microsoft.EntityFrameworkCore;
global using QRCoder;
global using Cyrera.Data;
global using Cyrera.Models;
global using Cyrera.Services;
global using System;
global using System.Collections.Generic;
global using System.Diagnostics;
global using System.Drawing.Imaging;
global using System.IO;
global using System.Linq;
global using System.Linq.Expressions;
global using System.Net.Http;
global using System.Printing;
global using System.Reflection;
global using System.Runtime.CompilerServices;
global using System.Runtime.InteropServices;
global using System.Runtime.Versioning;
global using System.Security.Cryptography;
global using System.Text;
global using System.Text.Json;
global using System.Windows;
global using System.Windows.Controls;
global using System.Windows.Controls.Primitives;
global using System.Windows.Documents;
global using System.Windows.Input;
global using System.Windows.Interop;
global using System.Windows.Markup;
global using System.Windows.Media;
global using System.Windows.Media.Imaging;
global using System.Windows.Media.TextFormatting;
global using System.Windows.Threading;
global using System.Xml;
global using QuestPDF.Fluent;
global using ZXing;

namespace Cyrera
{
    public class AdminProductSearchItem
    {
        public int Id { get; set; }

        public string Name { get; set; } = "";

        public string ArticleText { get; set; } = "";

        public string BarcodeText { get; set; } = "";

        public string QuantityText { get; set; } = "";

        public string PriceText { get; set; } = "";

        public string ImageFullPath { get; set; } = "";
    }

    public partial class OwnerPasswordCheckWindow : Window
    {
        public OwnerPasswordCheckWindow()
        {
            InitializeComponent();

            PasswordManager.LoadPasswords();

            OwnerPasswordBox.Focus();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            CheckPassword();
        }

        private void OwnerPasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CheckPassword();
            }
        }

        private void CheckPassword()
        {
            PasswordManager.LoadPasswords();

            if (PasswordManager.Verify(OwnerPasswordBox.Password, PasswordManager.MasterPassword))
            {
                DialogResult = true;
                Close();
            }
            else
            {
                ErrorText.Text = "Невірний пароль власника";
                OwnerPasswordBox.Password = "";
                OwnerPasswordBox.Focus();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    public partial class OwnershipWindow : Window
    {
        public OwnershipWindow()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    public partial class PasswordWindow : Window
    {
        public PasswordWindow()
        {
            InitializeComponent();

            PasswordManager.LoadPasswords();

            NewAdminPasswordBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            PasswordManager.LoadPasswords();

            if (NewAdminPasswordBox.Password.Trim() == "")
            {
                StatusText.Foreground = System.Windows.Media.Brushes.Red;
                StatusText.Text = "Введи новий пароль адміністратора";
                NewAdminPasswordBox.Focus();
                return;
            }

            if (NewCashierPasswordBox.Password.Trim() == "")
            {
                StatusText.Foreground = System.Windows.Media.Brushes.Red;
                StatusText.Text = "Введи новий пароль продавця / касира";
                NewCashierPasswordBox.Focus();
                return;
            }

            string oldMaster = PasswordManager.MasterPassword;

            string newMaster =
                NewMasterPasswordBox.Password.Trim() == ""
                ? oldMaster
                : NewMasterPasswordBox.Password.Trim();

            PasswordManager.SavePasswords(
                NewAdminPasswordBox.Password.Trim(),
                NewCashierPasswordBox.Password.Trim(),
                newMaster
            );

            StatusText.Foreground = System.Windows.Media.Brushes.Green;
            StatusText.Text = "Паролі збережено";

            NewAdminPasswordBox.Password = "";
            NewCashierPasswordBox.Password = "";
            NewMasterPasswordBox.Password = "";

            NewAdminPasswordBox.Focus();
        }
    }

    public partial class PriceChangesWindow : Window
    {
        private AppDbContext db = new AppDbContext();

        public PriceChangesWindow()
        {
            InitializeComponent();
            Closed += (s, e) => db.Dispose();
            LoadChanges();
        }

        private void LoadChanges()
        {
            var items = db.PriceChanges
                .Where(x => x.IsProcessed == false)
                .ToList()
                .GroupBy(x => x.ProductId)
                .Select(g => g
                    .OrderByDescending(x => x.CreatedAt)
                    .First()
                )
                .OrderByDescending(x => x.CreatedAt)
                .ToList();

            PriceChangesGrid.ItemsSource = items;
        }

        private void PrintLabels_Click(object sender, RoutedEventArgs e)
        {
            var labels = db.PriceChanges
    .Where(x => x.IsProcessed == false)
    .OrderByDescending(x => x.CreatedAt)
    .ToList();

            if (labels.Count == 0)
            {
                System.Windows.MessageBox.Show("Немає товарів для друку цінників");
                return;
            }

            var uniqueLabels = labels
    .GroupBy(x => x.ProductId)
    .Select(g => g
        .OrderByDescending(x => x.CreatedAt)
        .First()
    )
    .ToList();

            FlowDocument doc = CreatePriceChangesPrintDocument(uniqueLabels);

            PrintDialog printDialog = new PrintDialog();

            // The label printer saved in the printer settings comes preselected.
            PrintQueue labelPrinter = CashierWindow.GetSavedPrinterFromSettings("label_printer.txt");

            if (labelPrinter != null)
            {
                printDialog.PrintQueue = labelPrinter;
            }

            if (printDialog.ShowDialog() == true)
            {
                IDocumentPaginatorSource paginatorSource = doc;
                printDialog.PrintDocument(paginatorSource.DocumentPaginator, "Cyrera зміни цін");
            }
        }

        private FlowDocument CreatePriceChangesPrintDocument(List<PriceChange> labels)
        {
            LabelPrintTemplate template = GetSavedLabelTemplate();

            FlowDocument doc = new FlowDocument();

            doc.PagePadding = template.IsThermal
                ? new Thickness(2)
                : new Thickness(8);
            doc.FontFamily = new System.Windows.Media.FontFamily("Arial");
            doc.FontSize = 10;
            doc.ColumnWidth = 999999;

            if (template.IsThermal)
            {
                doc.PageWidth = template.WidthDip + 4;
                doc.PageHeight = template.HeightDip + 4;
            }
            else
            {
                doc.PageWidth = CmToDip(21.0);
                doc.PageHeight = CmToDip(29.7);
            }

            double pageContentWidth = doc.PageWidth - doc.PagePadding.Left - doc.PagePadding.Right;
            int columns = template.IsThermal
                ? 1
                : Math.Max(1, (int)Math.Floor(pageContentWidth / template.WidthDip));

            Table table = new Table();

            for (int c = 0; c < columns; c++)
            {
                table.Columns.Add(new TableColumn
                {
                    Width = new GridLength(template.WidthDip)
                });
            }

            TableRowGroup group = new TableRowGroup();
            TableRow currentRow = new TableRow();

            int cellInRow = 0;

            foreach (PriceChange item in labels)
            {
                TableCell cell = new TableCell();
                cell.Padding = new Thickness(0);
                cell.BorderThickness = new Thickness(0.5);
                cell.BorderBrush = System.Windows.Media.Brushes.LightGray;

                StackPanel panel = CreatePriceChangeLabelPanel(item, template);
                cell.Blocks.Add(new BlockUIContainer(panel));

                currentRow.Cells.Add(cell);
                cellInRow++;

                if (cellInRow == columns)
                {
                    group.Rows.Add(currentRow);
                    currentRow = new TableRow();
                    cellInRow = 0;
                }
            }

            if (currentRow.Cells.Count > 0)
            {
                group.Rows.Add(currentRow);
            }

            table.RowGroups.Add(group);
            doc.Blocks.Add(table);

            return doc;
        }
        private StackPanel CreatePriceChangeLabelPanel(PriceChange item, LabelPrintTemplate template)
        {
            double w = template.WidthDip;
            double h = template.HeightDip;

            double innerW = w - 8;
            double nameHeight = h * 0.33;
            double articleHeight = h * 0.10;
            double priceHeight = h * 0.18;
            double barcodeHeight = h * 0.23;
            double barcodeNumberHeight = h * 0.08;

            int maxNameLines = GetNameMaxLines(template);

            double nameFont = GetAdaptiveNameFont(
                item.ProductName,
                template,
                innerW,
                maxNameLines,
                nameHeight
            );

            double smallFont = Math.Max(7, Math.Min(11, h * 0.05));
            double priceFont = Math.Max(12, Math.Min(30, h * 0.12));
            double barcodeNumberFont = Math.Max(6, Math.Min(10, h * 0.045));

            StackPanel panel = new StackPanel
            {
                Width = w - 2,
                Height = h - 2,
                Margin = new Thickness(1),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            TextBlock name = new TextBlock
            {
                Text = item.ProductName,
                FontWeight = FontWeights.Bold,
                FontSize = nameFont,
                LineHeight = nameFont + 1,
                LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = System.Windows.TextTrimming.None,
                Height = nameHeight,
                Margin = new Thickness(2, 1, 2, 2)
            };

            TextBlock article = new TextBlock
            {
                Text = "Арт: " + item.Article,
                FontSize = smallFont,
                TextAlignment = System.Windows.TextAlignment.Center,
                Foreground = System.Windows.Media.Brushes.Gray,
                Height = articleHeight,
                Margin = new Thickness(0, 2, 0, 0)
            };

            TextBlock price = new TextBlock
            {
                Text = item.NewPrice.ToString("0.00") + " грн",
                FontWeight = FontWeights.Bold,
                FontSize = priceFont,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                Height = priceHeight,
                Margin = new Thickness(0, 0, 0, 1)
            };

            double barcodeWidth = innerW * 0.90;

            System.Windows.Controls.Image barcodeImage = new System.Windows.Controls.Image
            {
                Source = GenerateBarcodeImage(
                    item.Barcode,
                    Math.Max(180, (int)(barcodeWidth * 2)),
                    Math.Max(70, (int)(barcodeHeight * 2))
                ),
                Width = barcodeWidth,
                Height = barcodeHeight,
                Stretch = System.Windows.Media.Stretch.Fill,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0)
            };

            TextBlock barcode = new TextBlock
            {
                Text = item.Barcode,
                FontSize = barcodeNumberFont,
                TextAlignment = System.Windows.TextAlignment.Center,
                Height = barcodeNumberHeight
            };

            panel.Children.Add(name);
            panel.Children.Add(article);
            panel.Children.Add(price);
            panel.Children.Add(barcodeImage);
            panel.Children.Add(barcode);

            return panel;
        }
        private LabelPrintTemplate GetSavedLabelTemplate()
        {
            int savedIndex = 1;

            try
            {
                string path = Path.Combine("Settings", "barcode_template.txt");

                if (File.Exists(path))
                {
                    if (int.TryParse(File.ReadAllText(path), out int value))
                    {
                        savedIndex = value;
                    }
                }
            }
            catch
            {
                savedIndex = 1;
            }

            return savedIndex switch
            {
                0 => new LabelPrintTemplate { Name = "A4 — 5×3 см", WidthCm = 5, HeightCm = 3, IsThermal = false },
                1 => new LabelPrintTemplate { Name = "A4 — 5×5 см", WidthCm = 5, HeightCm = 5, IsThermal = false },
                2 => new LabelPrintTemplate { Name = "A4 — 7×5 см", WidthCm = 7, HeightCm = 5, IsThermal = false },
                3 => new LabelPrintTemplate { Name = "A4 — 10×5 см", WidthCm = 10, HeightCm = 5, IsThermal = false },
                4 => new LabelPrintTemplate { Name = "A4 — 10×10 см", WidthCm = 10, HeightCm = 10, IsThermal = false },

                5 => new LabelPrintTemplate { Name = "Термопринтер — 50×30 мм", WidthCm = 5, HeightCm = 3, IsThermal = true },
                6 => new LabelPrintTemplate { Name = "Термопринтер — 50×50 мм", WidthCm = 5, HeightCm = 5, IsThermal = true },
                7 => new LabelPrintTemplate { Name = "Термопринтер — 70×50 мм", WidthCm = 7, HeightCm = 5, IsThermal = true },
                8 => new LabelPrintTemplate { Name = "Термопринтер — 100×50 мм", WidthCm = 10, HeightCm = 5, IsThermal = true },
                9 => new LabelPrintTemplate { Name = "Термопринтер — 100×100 мм", WidthCm = 10, HeightCm = 10, IsThermal = true },

                _ => new LabelPrintTemplate { Name = "A4 — 5×5 см", WidthCm = 5, HeightCm = 5, IsThermal = false }
            };
        }

        private int GetNameMaxLines(LabelPrintTemplate template)
        {
            if (template.HeightCm <= 3.1)
            {
                return 2;
            }

            if (template.HeightCm <= 5.1)
            {
                return 3;
            }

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

            if (template.WidthCm <= 5 && template.HeightCm <= 3.1)
            {
                maxFont = 14;
                minFont = 7.5;
            }
            else if (template.WidthCm <= 5 && template.HeightCm <= 5.1)
            {
                maxFont = 18;
                minFont = 8.0;
            }
            else if (template.WidthCm <= 7 && template.HeightCm <= 5.1)
            {
                maxFont = 20;
                minFont = 8.5;
            }
            else if (template.WidthCm <= 10 && template.HeightCm <= 5.1)
            {
                maxFont = 24;
                minFont = 9.0;
            }
            else
            {
                maxFont = 22;
                minFont = 9.0;
            }

            return FitFontToBox(text, innerWidth, nameHeight, maxFont, minFont, maxLines);
        }

        private double FitFontToBox(string text, double width, double height, double maxFont, double minFont, int maxLines)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return maxFont;
            }

            text = text.Trim();

            for (double font = maxFont; font >= minFont; font -= 0.5)
            {
                int lines = EstimateWrappedLines(text, width, font);
                double lineHeight = font + 1.5;
                double totalHeight = lines * lineHeight;

                bool fitsWidth = lines <= maxLines;
                bool fitsHeight = totalHeight <= height;

                if (fitsWidth && fitsHeight)
                {
                    return font;
                }
            }

            return minFont;
        }

        private int EstimateWrappedLines(string text, double width, double font)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 1;
            }

            text = text.Trim();

            string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            double currentLineWidth = 0;
            int lines = 1;

            double avgLetterWidth = font * 0.56;
            double avgSpaceWidth = font * 0.35;

            foreach (string word in words)
            {
                double wordWidth = word.Length * avgLetterWidth;

                if (wordWidth > width)
                {
                    int brokenLines = (int)Math.Ceiling(wordWidth / width);

                    if (currentLineWidth > 0)
                    {
                        lines++;
                        currentLineWidth = 0;
                    }

                    lines += brokenLines - 1;
                    currentLineWidth = wordWidth % width;
                    continue;
                }

                if (currentLineWidth == 0)
                {
                    currentLineWidth = wordWidth;
                }
                else if (currentLineWidth + avgSpaceWidth + wordWidth <= width)
                {
                    currentLineWidth += avgSpaceWidth + wordWidth;
                }
                else
                {
                    lines++;
                    currentLineWidth = wordWidth;
                }
            }

            return lines;
        }

        private static double CmToDip(double cm)
        {
            return cm / 2.54 * 96.0;
        }

        private BitmapSource GenerateBarcodeImage(string barcode, int width, int height)
        {
            if (string.IsNullOrWhiteSpace(barcode))
            {
                barcode = "000000";
            }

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

            return BitmapSource.Create(
                pixelData.Width,
                pixelData.Height,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                pixelData.Pixels,
                pixelData.Width * 4
            );
        }

        private void MarkProcessed_Click(object sender, RoutedEventArgs e)
        {
            PriceChange? selected = PriceChangesGrid.SelectedItem as PriceChange;

            if (selected == null)
            {
                System.Windows.MessageBox.Show("Вибери товар зі списку зміни цін");
                return;
            }

            var items = db.PriceChanges
                .Where(x => x.ProductId == selected.ProductId && x.IsProcessed == false)
                .ToList();

            foreach (var item in items)
            {
                item.IsProcessed = true;
            }

            db.SaveChanges();
            LoadChanges();
        }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = System.Windows.MessageBox.Show(
                "Очистити весь список зміни цін?\n\n" +
                "Товари і ціни не будуть видалені.\n" +
                "Буде очищений тільки список для друку цінників.",
                "Очистити список",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning
            );

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            var items = db.PriceChanges
                .Where(x => x.IsProcessed == false)
                .ToList();

            foreach (var item in items)
            {
                item.IsProcessed = true;
            }

            db.SaveChanges();
            LoadChanges();

            System.Windows.MessageBox.Show("Список зміни цін очищено.");
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
