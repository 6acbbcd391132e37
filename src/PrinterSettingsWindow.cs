/*
 * Lets the user choose which installed local print queue gets receipts and which gets labels, and
 * keeps each choice as a queue name in its own text file under a relative Settings folder. The
 * constructor fills both combo boxes with the same list of queue names, then reselects the names
 * read back from those files. Save writes the current selections to the same two files, in the
 * format the loader reads.
 */
using System;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;

namespace Cyrera
{
    public partial class PrinterSettingsWindow : Window
    {
        public PrinterSettingsWindow()
        {
            InitializeComponent();

            // Must run after LoadPrinters: a saved name can only become the selection once it is
            // among the box items.
            LoadPrinters();
            LoadSavedPrinters();
        }

        private void LoadPrinters()
        {
            // Clearing first keeps the lists free of duplicate names if the method runs again.
            ReceiptPrinterBox.Items.Clear();
            LabelPrinterBox.Items.Clear();

            try
            {
                using PrintServer server = new LocalPrintServer();
                using PrintQueueCollection printers = server.GetPrintQueues();

                foreach (PrintQueue printer in printers)
                {
                    ReceiptPrinterBox.Items.Add(printer.Name);
                    LabelPrinterBox.Items.Add(printer.Name);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося завантажити принтери.\n\n" + ex.Message);
            }
        }

        private void LoadSavedPrinters()
        {
            try
            {
                // "Settings" is a relative path, so it resolves against the process's current
                // working directory.
                Directory.CreateDirectory("Settings");

                string receiptFile = Path.Combine("Settings", "receipt_printer.txt");
                string labelFile = Path.Combine("Settings", "label_printer.txt");

                if (File.Exists(receiptFile))
                {
                    // Trim drops a trailing newline or spaces so the text compares equal to the
                    // queue name string. A name that is no longer installed matches no item, and
                    // the box stays without a selection.
                    string savedReceiptPrinter = File.ReadAllText(receiptFile).Trim();
                    ReceiptPrinterBox.SelectedItem = savedReceiptPrinter;
                }

                if (File.Exists(labelFile))
                {
                    string savedLabelPrinter = File.ReadAllText(labelFile).Trim();
                    LabelPrinterBox.SelectedItem = savedLabelPrinter;
                }
            }
            catch
            {
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Both choices are required, so nothing is written unless both boxes have a selection.
            if (ReceiptPrinterBox.SelectedItem == null)
            {
                MessageBox.Show("Вибери принтер чеків.");
                return;
            }

            if (LabelPrinterBox.SelectedItem == null)
            {
                MessageBox.Show("Вибери принтер наклейок.");
                return;
            }

            try
            {
                Directory.CreateDirectory("Settings");

                string receiptFile = Path.Combine("Settings", "receipt_printer.txt");
                string labelFile = Path.Combine("Settings", "label_printer.txt");

                // Each file is overwritten with just the queue name, which LoadSavedPrinters reads
                // back and trims.
                File.WriteAllText(receiptFile, ReceiptPrinterBox.SelectedItem.ToString());
                File.WriteAllText(labelFile, LabelPrinterBox.SelectedItem.ToString());

                MessageBox.Show(
                    "Принтери збережено.\n\n" +
                    "Чеки будуть друкуватися на: " + ReceiptPrinterBox.SelectedItem + "\n" +
                    "Цінники будуть друкуватися на: " + LabelPrinterBox.SelectedItem,
                    "Принтери",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося зберегти принтери.\n\n" + ex.Message);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
