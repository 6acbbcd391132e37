/*
 * Edits the fiscal-register connection settings stored on a StoreSettings row, and offers a
 * connection check, a test receipt and a log viewer. On open it loads the first row, creating and
 * saving an empty one if the table has none, and copies its fields into the form. Saving validates
 * the form only when fiscalization is on and test mode is off, then writes the values to the
 * tracked row. The two test buttons build an unsaved copy from the form, so checks use what is
 * typed without storing it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyrera.Data;
using Cyrera.Models;
using Cyrera.Services;

namespace Cyrera
{
    public partial class PrroSettingsWindow : Window
    {
        private AppDbContext db = new AppDbContext();
        /// <summary>
        /// Null only until LoadSettings runs. After that it refers to the row tracked by db, so
        /// setting its properties and calling SaveChanges updates that row.
        /// </summary>
        private StoreSettings? settings;

        public PrroSettingsWindow()
        {
            InitializeComponent();
            Closed += (s, e) => db.Dispose();
            LoadSettings();
        }

        private void LoadSettings()
        {
            settings = db.StoreSettingsTable.FirstOrDefault();

            // Inserting and saving a default row here means later saves always update an existing
            // record instead of inserting one.
            if (settings == null)
            {
                settings = new StoreSettings();
                db.StoreSettingsTable.Add(settings);
                db.SaveChanges();
            }

            PrroEnabledBox.IsChecked = settings.PrroEnabled;
            PrroTestModeBox.IsChecked = settings.PrroTestMode;

            SelectPrroProvider(settings.PrroProvider);

            PrroApiTokenBox.Text = settings.PrroApiToken;
            PrroCashRegisterIdBox.Text = settings.PrroCashRegisterId;
            PrroCashierLoginBox.Text = settings.PrroCashierLogin;
            PrroCashierPasswordBox.Password = settings.PrroCashierPassword;
            PrroPointNameBox.Text = settings.PrroPointName;
            PrroTaxGroupBox.Text = settings.PrroTaxGroup;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (settings == null)
                return;

            // IsChecked is a nullable bool, and comparing it with true turns both unchecked and
            // indeterminate into false.
            bool prroEnabled = PrroEnabledBox.IsChecked == true;
            bool prroTestMode = PrroTestModeBox.IsChecked == true;

            string provider = GetSelectedPrroProvider();

            string token = PrroApiTokenBox.Text.Trim();
            string cashRegisterId = PrroCashRegisterIdBox.Text.Trim();
            string login = PrroCashierLoginBox.Text.Trim();
            string password = PrroCashierPasswordBox.Password.Trim();

            // Required-field checks apply only in live mode. With fiscalization off or test mode
            // on, the values are saved as typed, including empty ones.
            if (prroEnabled && !prroTestMode)
            {
                if (string.IsNullOrWhiteSpace(provider))
                {
                    MessageBox.Show("Вибери провайдера ПРРО.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(cashRegisterId))
                {
                    MessageBox.Show("Вкажи ключ ліцензії каси Checkbox.");
                    PrroCashRegisterIdBox.Focus();
                    return;
                }

                if (string.IsNullOrWhiteSpace(password))
                {
                    MessageBox.Show("Вкажи пароль / PIN касира.");
                    PrroCashierPasswordBox.Focus();
                    return;
                }

                // The four credential fields are joined and lowercased so that one substring check
                // covers all of them in any letter case. For example, the login "Demo01" becomes
                // "demo01", which contains "demo", so the save stops before any field changes.
                string allSettingsText =
                    token + " " +
                    cashRegisterId + " " +
                    login + " " +
                    password;

                allSettingsText = allSettingsText.ToLower();

                if (allSettingsText.Contains("test") || allSettingsText.Contains("demo"))
                {
                    MessageBox.Show(
                        "У бойовому режимі не можна зберігати тестові або demo-ключі.",
                        "ПРРО",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );

                    return;
                }
            }

            // Reached only after validation passes. Every form field is copied to the tracked row
            // before a single SaveChanges, including point name and tax group, which are never
            // validated.
            settings.PrroEnabled = prroEnabled;
            settings.PrroTestMode = prroTestMode;
            settings.PrroProvider = provider;

            settings.PrroApiToken = token;
            settings.PrroCashRegisterId = cashRegisterId;
            settings.PrroCashierLogin = login;
            settings.PrroCashierPassword = password;

            settings.PrroPointName = PrroPointNameBox.Text.Trim();
            settings.PrroTaxGroup = PrroTaxGroupBox.Text.Trim();

            db.SaveChanges();

            StatusText.Text = "ПРРО налаштування збережено.";
        }

        /// <summary>
        /// Builds a detached StoreSettings from the form, trimmed the same way as in Save and never
        /// added to db, so test calls see unsaved edits and leave the stored row unchanged.
        /// </summary>
        private StoreSettings ReadFormToTempSettings()
        {
            return new StoreSettings
            {
                PrroEnabled = PrroEnabledBox.IsChecked == true,
                PrroTestMode = PrroTestModeBox.IsChecked == true,
                PrroProvider = GetSelectedPrroProvider(),
                PrroApiToken = PrroApiTokenBox.Text.Trim(),
                PrroCashRegisterId = PrroCashRegisterIdBox.Text.Trim(),
                PrroCashierLogin = PrroCashierLoginBox.Text.Trim(),
                PrroCashierPassword = PrroCashierPasswordBox.Password.Trim(),
                PrroPointName = PrroPointNameBox.Text.Trim(),
                PrroTaxGroup = PrroTaxGroupBox.Text.Trim()
            };
        }

        private async void TestPrroConnection_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the await runs, so repeat clicks cannot start a
            // second check. The finally block restores the button and its label whether the call
            // returns or throws.
            TestPrroConnectionButton.IsEnabled = false;
            TestPrroConnectionButton.Content = "Перевірка...";

            try
            {
                StoreSettings testSettings = ReadFormToTempSettings();

                // On failure the provider, status and error text from the PrroResult are shown
                // together in one warning.
                PrroResult result = await PrroService.TestPrroConnectionAsync(testSettings);

                if (result.Success)
                {
                    MessageBox.Show(
                        result.Error,
                        "ПРРО",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );
                }
                else
                {
                    MessageBox.Show(
                        "Підключення не вдалося.\n\n" +
                        "Провайдер: " + result.Provider + "\n" +
                        "Статус: " + result.Status + "\n" +
                        "Повідомлення: " + result.Error,
                        "ПРРО",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                }
            }
            finally
            {
                TestPrroConnectionButton.IsEnabled = true;
                TestPrroConnectionButton.Content = "🔌 Перевірити підключення";
            }
        }

        /// <summary>
        /// Follows the same disable, call and restore pattern as the connection check, but asks the
        /// service for a test receipt built from the form values.
        /// </summary>
        private async void CreateTestReceipt_Click(object sender, RoutedEventArgs e)
        {
            CreateTestReceiptButton.IsEnabled = false;
            CreateTestReceiptButton.Content = "Створення...";

            try
            {
                StoreSettings testSettings = ReadFormToTempSettings();

                PrroResult result = await PrroService.CreateTestPrroReceiptAsync(testSettings);

                if (result.Success)
                {
                    MessageBox.Show(
                        result.Error,
                        "ПРРО — тестовий чек",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );
                }
                else
                {
                    MessageBox.Show(
                        "Не вдалося створити тестовий чек.\n\n" +
                        "Провайдер: " + result.Provider + "\n" +
                        "Статус: " + result.Status + "\n" +
                        "Повідомлення: " + result.Error,
                        "ПРРО — тестовий чек",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                }
            }
            finally
            {
                CreateTestReceiptButton.IsEnabled = true;
                CreateTestReceiptButton.Content = "🧾 Тестовий чек";
            }
        }

        private void OpenPrroLogs_Click(object sender, RoutedEventArgs e)
        {
            // Opened modally with this window as owner, so the settings window is blocked until
            // the viewer closes. The viewer uses its own database context.
            PrroLogsWindow win = new PrroLogsWindow();
            win.Owner = this;
            win.ShowDialog();
        }

        /// <summary>
        /// Selects the combo item whose Content text equals the given name. A blank name is first
        /// replaced by the default provider name. If no item matches, including when items are not
        /// ComboBoxItems or have no content, the first item is selected.
        /// </summary>
        private void SelectPrroProvider(string provider)
        {
            if (string.IsNullOrWhiteSpace(provider))
                provider = "Checkbox";

            foreach (object item in PrroProviderBox.Items)
            {
                ComboBoxItem? comboItem = item as ComboBoxItem;

                if (comboItem == null)
                    continue;

                if (comboItem.Content == null)
                    continue;

                if (comboItem.Content.ToString() == provider)
                {
                    PrroProviderBox.SelectedItem = comboItem;
                    return;
                }
            }

            PrroProviderBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the selected item's text, or the default name when nothing is selected, the item
        /// has no content or its text is blank, so the result is never empty.
        /// </summary>
        private string GetSelectedPrroProvider()
        {
            ComboBoxItem? selectedItem = PrroProviderBox.SelectedItem as ComboBoxItem;

            if (selectedItem != null && selectedItem.Content != null)
            {
                string provider = selectedItem.Content.ToString() ?? "";

                if (!string.IsNullOrWhiteSpace(provider))
                    return provider;
            }

            return "Checkbox";
        }
    }
}
