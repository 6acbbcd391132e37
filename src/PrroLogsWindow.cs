/*
 * Shows a read-only grid of the 500 newest fiscal log rows, newest first, converted to display
 * strings, with a record count underneath. The window holds one database context for its lifetime.
 * Refresh replaces that context and runs the query again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyrera.Data;
using Cyrera.Models;

namespace Cyrera
{
    public partial class PrroLogsWindow : Window
    {
        private AppDbContext db = new AppDbContext();

        public PrroLogsWindow()
        {
            InitializeComponent();
            // The lambda reads the field when the window closes, so it disposes whichever context
            // Refresh created last.
            Closed += (s, e) => db.Dispose();
            LoadLogs();
        }

        private void LoadLogs()
        {
            // Sorting before Take keeps the 500 most recent rows by CreatedAt, so the count shown
            // never exceeds 500.
            List<PrroLogViewItem> logs = db.PrroLogs
                .OrderByDescending(x => x.CreatedAt)
                .Take(500)
                .Select(x => new PrroLogViewItem
                {
                    DateText = x.CreatedAt.ToString("dd.MM.yyyy HH:mm:ss"),
                    Provider = x.Provider,
                    Action = x.Action,
                    SuccessText = x.Success ? "Так" : "Ні",
                    Status = x.Status,
                    ReceiptNumber = x.ReceiptNumber,
                    FiscalNumber = x.FiscalNumber,
                    Message = x.Message,
                    Error = x.Error
                })
                .ToList();

            LogsGrid.ItemsSource = logs;
            StatusText.Text = "Записів: " + logs.Count;
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            db.Dispose();
            // A new context replaces the disposed one before LoadLogs queries through it again.
            db = new AppDbContext();
            LoadLogs();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    /// <summary>
    /// A flat row holding only strings for the grid; every property defaults to empty text rather
    /// than null.
    /// </summary>
    public class PrroLogViewItem
    {
        public string DateText { get; set; } = "";
        public string Provider { get; set; } = "";
        public string Action { get; set; } = "";
        public string SuccessText { get; set; } = "";
        public string Status { get; set; } = "";
        public string ReceiptNumber { get; set; } = "";
        public string FiscalNumber { get; set; } = "";
        public string Message { get; set; } = "";
        public string Error { get; set; } = "";
    }
}
