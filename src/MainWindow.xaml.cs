using System;
using System.Windows;
using Cyrera.Services;
using Microsoft.Win32;

namespace Cyrera
{
    /// <summary>
    /// The administrator's window, opened by LoginWindow after the admin password.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void OpenReports_Click(object sender, RoutedEventArgs e)
        {
            ReportsWindow reportsWindow = new ReportsWindow();
            reportsWindow.Owner = this;
            reportsWindow.ShowDialog();
        }

        private void OpenDebts_Click(object sender, RoutedEventArgs e)
        {
            // Opened without a shift, so payments are recorded on the debt without a cash
            // operation.
            DebtsWindow debtsWindow = new DebtsWindow();
            debtsWindow.Owner = this;
            debtsWindow.ShowDialog();
        }

        private void OpenExpenses_Click(object sender, RoutedEventArgs e)
        {
            ExpensesWindow expensesWindow = new ExpensesWindow();
            expensesWindow.Owner = this;
            expensesWindow.ShowDialog();
        }

        private void OpenSuppliers_Click(object sender, RoutedEventArgs e)
        {
            SuppliersWindow suppliersWindow = new SuppliersWindow();
            suppliersWindow.Owner = this;
            suppliersWindow.ShowDialog();
        }

        private void OpenStoreSettings_Click(object sender, RoutedEventArgs e)
        {
            StoreSettingsWindow settingsWindow = new StoreSettingsWindow();
            settingsWindow.Owner = this;
            settingsWindow.ShowDialog();
        }

        private void OpenPrroSettings_Click(object sender, RoutedEventArgs e)
        {
            PrroSettingsWindow prroWindow = new PrroSettingsWindow();
            prroWindow.Owner = this;
            prroWindow.ShowDialog();
        }

        private void OpenLicense_Click(object sender, RoutedEventArgs e)
        {
            LicenseWindow licenseWindow = new LicenseWindow();
            licenseWindow.Owner = this;
            licenseWindow.ShowDialog();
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
                BackupService.RestoreBackup(dialog.FileName);
                MessageBox.Show("Дані відновлено.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося відновити дані.\n\n" + ex.Message);
            }
        }
    }
}
