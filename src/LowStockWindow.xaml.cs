/*
 * Lists products at or near their minimum stock, lets the user flag them as ordered or not, and
 * exports the list to PDF. LoadLowStock rebuilds everything: it replaces the database context,
 * clears the ordered flag on restocked products, then filters, sorts and projects the rest into
 * LowStockItem rows. Those rows are kept in currentItems, which both the grid and the PDF export
 * read. The mark handlers change a product through the current context, save, and reload. Row
 * colours are set as rows load, and the context is disposed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Microsoft.Win32;

namespace Cyrera
{
    public partial class LowStockWindow : Window
    {
        /// <summary>
        /// Replaced on every reload; the Closed handler reads the field, so it disposes whichever
        /// instance is current at close.
        /// </summary>
        private Data.AppDbContext db = new Data.AppDbContext();
        /// <summary>
        /// Snapshot from the last load, shared by the grid and the PDF export; it is replaced,
        /// never edited in place.
        /// </summary>
        private List<LowStockItem> currentItems = new List<LowStockItem>();

        public LowStockWindow()
        {
            InitializeComponent();
            Closed += (s, e) => db.Dispose();
            LoadLowStock();
        }

        private void LoadLowStock()
        {
            // A fresh context is needed because an Entity Framework context that already tracks
            // products keeps their cached values on a re-query, so changes saved elsewhere would
            // not show.
            db.Dispose();
            db = new Data.AppDbContext();

            // All products are loaded and filtered in memory.
            List<Models.Product> items = db.Products.ToList();

            bool changedOrderStatus = false;

            // A product counts as restocked once its quantity rises above MinQuantity, and its
            // ordered flag and time are reset. Example: MinQuantity 5, Quantity 6, ordered, so it
            // is cleared; at Quantity 5 it stays ordered.
            foreach (Models.Product p in items)
            {
                if (p.Quantity > p.MinQuantity && p.IsOrdered)
                {
                    p.IsOrdered = false;
                    p.OrderedAt = null;
                    changedOrderStatus = true;
                }
            }

            if (changedOrderStatus)
            {
                db.SaveChanges();
            }

            // Lists items up to three above the minimum (MinQuantity 5 means Quantity 8 or less).
            // Ordered items come first, because descending order puts true before false, then
            // lowest stock first. These are the same objects just updated above, so restocked
            // items are already unflagged here.
            List<Models.Product> lowItems = items
                .Where(x => x.Quantity <= x.MinQuantity + 3)
                .OrderByDescending(x => x.IsOrdered)
                .ThenBy(x => x.Quantity)
                .ToList();

            currentItems = new List<LowStockItem>();

            int number = 1;

            foreach (Models.Product p in lowItems)
            {
                // Suggested order brings stock to four above the minimum. Example: MinQuantity 5,
                // Quantity 2 gives target 9 and need 7.
                int target = p.MinQuantity + 4;

                int need = target - p.Quantity;

                if (need < 0)
                {
                    need = 0;
                }

                // Later assignments win, so ordered beats out of stock, which beats the default
                // order status.
                string status = "ПОТРІБНО ЗАМОВИТИ";

                if (p.Quantity == 0)
                {
                    status = "НЕМАЄ В НАЯВНОСТІ";
                }

                if (p.IsOrdered)
                {
                    status = "ЗАМОВЛЕНО";
                }

                LowStockItem item = new LowStockItem();

                // One-based position in the sorted list, not the product Id.
                item.Number = number;
                item.Id = p.Id;
                item.Name = p.Name;
                item.Article = p.Article;
                item.Barcode = p.Barcode;
                item.Quantity = p.Quantity;
                item.MinQuantity = p.MinQuantity;
                item.NeedToOrder = need;
                item.Status = status;
                item.IsOrdered = p.IsOrdered;
                // Left empty when the product has no order time.
                item.OrderedAtText = p.OrderedAt.HasValue ? p.OrderedAt.Value.ToString("dd.MM.yyyy HH:mm") : "";

                currentItems.Add(item);

                number++;
            }

            // Assigning a new list makes the grid rebind to the new rows.
            LowStockGrid.ItemsSource = currentItems;

            CountText.Text = "Позицій: " + currentItems.Count;
        }

        private void MarkOrdered_Click(object sender, RoutedEventArgs e)
        {
            LowStockItem? selected = LowStockGrid.SelectedItem as LowStockItem;

            if (selected == null)
            {
                MessageBox.Show("Вибери товар у списку");
                return;
            }

            // Looked up by Id in the current context; if the product no longer exists the click
            // does nothing.
            Models.Product? p = db.Products.FirstOrDefault(x => x.Id == selected.Id);

            if (p == null)
            {
                return;
            }

            p.IsOrdered = true;
            // The local time is stored, then shown and exported in dd.MM.yyyy HH:mm form.
            p.OrderedAt = DateTime.Now;

            db.SaveChanges();

            LoadLowStock();
        }

        private void MarkNotOrdered_Click(object sender, RoutedEventArgs e)
        {
            LowStockItem? selected = LowStockGrid.SelectedItem as LowStockItem;

            if (selected == null)
            {
                MessageBox.Show("Вибери товар у списку");
                return;
            }

            Models.Product? p = db.Products.FirstOrDefault(x => x.Id == selected.Id);

            if (p == null)
            {
                return;
            }

            p.IsOrdered = false;
            p.OrderedAt = null;

            db.SaveChanges();

            LoadLowStock();
        }

        /// <summary>
        /// Colours use the same priority as the status text: green for ordered, red for zero stock,
        /// amber for the rest. Every path sets Background, so a row reused by the grid never keeps
        /// the colour of its previous item.
        /// </summary>
        private void LowStockGrid_LoadingRow(object sender, System.Windows.Controls.DataGridRowEventArgs e)
        {
            LowStockItem? item = e.Row.Item as LowStockItem;

            if (item == null)
            {
                return;
            }

            if (item.IsOrdered == true)
            {
                e.Row.Background = new SolidColorBrush(Color.FromRgb(210, 255, 210));
                return;
            }

            if (item.Quantity == 0)
            {
                e.Row.Background = new SolidColorBrush(Color.FromRgb(255, 190, 190));
                return;
            }

            e.Row.Background = new SolidColorBrush(Color.FromRgb(255, 235, 190));
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadLowStock();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ExportPdf_Click(object sender, RoutedEventArgs e)
        {
            // The export uses the rows from the last load, not a fresh query, so it matches what
            // the grid shows.
            if (currentItems.Count == 0)
            {
                MessageBox.Show("Немає товарів для замовлення");
                return;
            }

            SaveFileDialog dialog = new SaveFileDialog();

            dialog.Filter = "PDF файл|*.pdf";
            dialog.FileName = "Cyrera_Tovary_dlya_zamovlennya_" + DateTime.Now.ToString("dd_MM_yyyy");

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // QuestPDF will not generate a document until a licence type is set.
            QuestPDF.Settings.License = LicenseType.Community;

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Margin(25);

                    page.Header().Column(column =>
                    {
                        column.Item().Text("CYRERA")
                            .FontSize(24)
                            .Bold();

                        column.Item().Text("Товари для замовлення")
                            .FontSize(20)
                            .Bold();

                        column.Item().Text("Дата: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"))
                            .FontSize(11);
                    });

                    page.Content().PaddingTop(15).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // Seven columns, matching the seven header cells and the seven cells
                            // added per item. The table fills cells left to right, so a count
                            // mismatch would shift every following cell.
                            columns.ConstantColumn(35);
                            columns.RelativeColumn(4);
                            columns.RelativeColumn(2);
                            columns.ConstantColumn(65);
                            columns.ConstantColumn(80);
                            columns.ConstantColumn(110);
                            columns.ConstantColumn(95);
                        });

                        table.Header(header =>
                        {
                            header.Cell().Border(1).Padding(4).Text("№").Bold();
                            header.Cell().Border(1).Padding(4).Text("Назва товару").Bold();
                            header.Cell().Border(1).Padding(4).Text("Артикль").Bold();
                            header.Cell().Border(1).Padding(4).Text("Є").Bold();
                            header.Cell().Border(1).Padding(4).Text("Замовити").Bold();
                            header.Cell().Border(1).Padding(4).Text("Статус").Bold();
                            header.Cell().Border(1).Padding(4).Text("Дата").Bold();
                        });

                        foreach (LowStockItem item in currentItems)
                        {
                            table.Cell().Border(1).Padding(4).Text(item.Number.ToString());
                            table.Cell().Border(1).Padding(4).Text(item.Name);
                            table.Cell().Border(1).Padding(4).Text(item.Article);
                            table.Cell().Border(1).Padding(4).Text(item.Quantity.ToString());
                            table.Cell().Border(1).Padding(4).Text(item.NeedToOrder.ToString());
                            table.Cell().Border(1).Padding(4).Text(item.Status);
                            table.Cell().Border(1).Padding(4).Text(item.OrderedAtText);
                        }
                    });

                    // Same count as CountText, taken from the exported rows.
                    page.Footer().AlignRight().Text("Позицій: " + currentItems.Count)
                        .FontSize(11);
                });
            }).GeneratePdf(dialog.FileName);

            MessageBox.Show("PDF файл збережено");
        }
    }

    /// <summary>
    /// One display row per listed product; Id links back to the product for the mark actions, and
    /// IsOrdered and Quantity drive the row colour.
    /// </summary>
    public class LowStockItem
    {
        public int Number { get; set; }
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Article { get; set; } = "";
        public string Barcode { get; set; } = "";
        public int Quantity { get; set; }
        public int MinQuantity { get; set; }
        public int NeedToOrder { get; set; }
        public string Status { get; set; } = "";
        public bool IsOrdered { get; set; }
        public string OrderedAtText { get; set; } = "";
    }
}
