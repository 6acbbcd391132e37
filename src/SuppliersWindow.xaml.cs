/*
 * Window for listing, adding, editing and deleting suppliers through one AppDbContext that lives
 * as long as the window. The grid shows suppliers sorted by name. Selecting a row stores it in
 * selectedSupplier and fills the three text boxes. Save and Delete look the supplier up again by
 * Id before changing it. After every change the list is reloaded from the database and a status
 * message is shown.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Cyrera.Data;
using Cyrera.Models;

namespace Cyrera
{
    public partial class SuppliersWindow : Window
    {
        // Вибраний постачальник
        private Supplier selectedSupplier;

        /// <summary>
        /// Disposed by the Closed handler added in the constructor, so entities loaded here stay
        /// tracked between clicks.
        /// </summary>
        private AppDbContext db = new AppDbContext();

        public SuppliersWindow()
        {
            InitializeComponent();
            Closed += (s, e) => db.Dispose();

            LoadSuppliers();
        }

        private void LoadSuppliers()
        {
            // Queries the database again and gives the grid a new list on each call, so the grid
            // shows rows added or removed by the other handlers.
            SuppliersGrid.ItemsSource =
                db.Suppliers
                .OrderBy(x => x.Name)
                .ToList();
        }

        /// <summary>
        /// Adds a supplier. Name is required after trimming, while Phone and Notes may be empty.
        /// The supplier is saved at once, then the boxes are cleared and the list is reloaded.
        /// </summary>
        private void Add_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Because the text is trimmed first, a name made only of spaces also counts as empty.
            if (NameBox.Text.Trim() == "")
            {
                StatusText.Text =
                    "Введи назву постачальника";

                return;
            }

            Supplier supplier =
                new Supplier
                {
                    Name =
                        NameBox.Text.Trim(),

                    Phone =
                        PhoneBox.Text.Trim(),

                    Notes =
                        NotesBox.Text.Trim()
                };

            db.Suppliers.Add(supplier);
            db.SaveChanges();

            ClearFields();

            LoadSuppliers();

            StatusText.Text =
                "Постачальника додано";
        }

        /// <summary>
        /// Saves the box contents onto the supplier whose Id matches the selected row. The name
        /// must be non-empty after trimming.
        /// </summary>
        private void Save_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (selectedSupplier == null)
            {
                StatusText.Text =
                    "Вибери постачальника";

                return;
            }

            Supplier supplier =
                db.Suppliers.FirstOrDefault(
                    x => x.Id == selectedSupplier.Id);

            // If no supplier with that Id exists any more, the method returns quietly and shows no
            // message.
            if (supplier == null)
                return;

            // Checked after the lookup. An empty name leaves the record unchanged and only sets
            // the status text.
            if (NameBox.Text.Trim() == "")
            {
                StatusText.Text =
                    "Введи назву постачальника";

                return;
            }

            supplier.Name =
                NameBox.Text.Trim();

            supplier.Phone =
                PhoneBox.Text.Trim();

            supplier.Notes =
                NotesBox.Text.Trim();

            db.SaveChanges();

            // Unlike Add and Delete, this handler does not clear the boxes after saving.
            LoadSuppliers();

            StatusText.Text =
                "Зміни збережено";
        }

        /// <summary>
        /// Deletes the selected supplier after a Yes/No confirmation. Answering No leaves
        /// everything as it was, including the boxes and the status text.
        /// </summary>
        private void Delete_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (selectedSupplier == null)
            {
                StatusText.Text =
                    "Вибери постачальника";

                return;
            }

            // The prompt shows the name from the selected row, not any unsaved text typed into
            // NameBox.
            MessageBoxResult result =
                MessageBox.Show(
                    "Видалити постачальника: " +
                    selectedSupplier.Name + "?",
                    "Підтвердження",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            Supplier supplier =
                db.Suppliers.FirstOrDefault(
                    x => x.Id == selectedSupplier.Id);

            // If the row is already gone, nothing is removed, but the window still resets and
            // reports the deletion.
            if (supplier != null)
            {
                db.Suppliers.Remove(supplier);
                db.SaveChanges();
            }

            // Cleared so that Save and Delete refuse to act until a row is selected again.
            selectedSupplier = null;

            ClearFields();

            LoadSuppliers();

            StatusText.Text =
                "Постачальника видалено";
        }

        /// <summary>
        /// Keeps selectedSupplier in step with the grid and copies the selected supplier into the
        /// edit boxes.
        /// </summary>
        private void SuppliersGrid_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            // The as-cast gives null when nothing is selected or when the item is not a Supplier.
            selectedSupplier =
                SuppliersGrid.SelectedItem as Supplier;

            // With no Supplier selected, the boxes and status text keep their current contents.
            if (selectedSupplier == null)
                return;

            NameBox.Text =
                selectedSupplier.Name;

            PhoneBox.Text =
                selectedSupplier.Phone;

            NotesBox.Text =
                selectedSupplier.Notes;

            // Clears any earlier status message when a new row is selected.
            StatusText.Text = "";
        }

        private void ClearFields()
        {
            NameBox.Text = "";
            PhoneBox.Text = "";
            NotesBox.Text = "";
        }
    }
}
