/*
 * Checks that AppDbContext builds and upgrades the SQLite database cyrera.db. On a new folder, it
 * expects every table of the model to be created with exactly one settings row, and a second
 * context must not seed that row again. A database laid out with the older, shorter schema must
 * gain each column the model maps and keep its existing settings row, with the later settings
 * columns given their defaults.
 */
using Cyrera.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Cyrera.Tests
{
    public class AppDbContextTests : TestFolder
    {
        [Fact]
        public void NewDatabaseHasEveryTableAndOneSettingsRow()
        {
            // Constructing the context is enough to create the database; no save is made before
            // the file check.
            using (var db = new AppDbContext())
            {
                Assert.True(File.Exists(Path.Combine(Folder, "cyrera.db")));

                // sqlite_master lists every table in the file, so each table name mapped by the
                // model must be among them.
                var tables = db.Database
                    .SqlQueryRaw<string>("SELECT name FROM sqlite_master WHERE type = 'table'")
                    .ToList();

                foreach (var entity in db.Model.GetEntityTypes())
                    Assert.Contains(entity.GetTableName(), tables);

                Assert.Equal(1, db.StoreSettingsTable.Count());
            }

            // A second context on the same file still sees one row, so seeding happens only when
            // the table is empty or new.
            using (var again = new AppDbContext())
            {
                Assert.Equal(1, again.StoreSettingsTable.Count());
            }
        }
    

        [Fact]
        public void OlderDatabaseGetsTheLaterColumnsAndKeepsItsSettings()
        {
            // The relative data source relies on the current directory being the folder where
            // AppDbContext opens cyrera.db. The tables are built here before any context runs, so
            // AppDbContext first sees the older schema.
            using (var connection = new SqliteConnection("Data Source=cyrera.db"))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = @"
                    CREATE TABLE Products (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, Article TEXT NOT NULL,
                        Barcode TEXT NOT NULL, ImagePath TEXT NOT NULL, BuyPrice TEXT NOT NULL, SellPrice TEXT NOT NULL,
                        Quantity INTEGER NOT NULL, MinQuantity INTEGER NOT NULL);
                    CREATE TABLE Sales (Id INTEGER PRIMARY KEY AUTOINCREMENT, CreatedAt TEXT NOT NULL, TotalAmount TEXT NOT NULL,
                        TotalProfit TEXT NOT NULL, PaymentMethod TEXT NOT NULL);
                    CREATE TABLE CashShifts (Id INTEGER PRIMARY KEY AUTOINCREMENT, OpenedAt TEXT NOT NULL, ClosedAt TEXT NULL,
                        CashierName TEXT NOT NULL, OpeningCash TEXT NOT NULL, ClosingCash TEXT NOT NULL, TotalCash TEXT NOT NULL,
                        TotalIban TEXT NOT NULL, TotalSales TEXT NOT NULL, ReceiptsCount INTEGER NOT NULL, IsOpen INTEGER NOT NULL);
                    CREATE TABLE Returns (Id INTEGER PRIMARY KEY AUTOINCREMENT, CreatedAt TEXT NOT NULL, ProductId INTEGER NOT NULL,
                        ProductName TEXT NOT NULL, Article TEXT NOT NULL, Barcode TEXT NOT NULL, Quantity INTEGER NOT NULL,
                        SellPrice TEXT NOT NULL, Total TEXT NOT NULL, CashierName TEXT NOT NULL);
                    CREATE TABLE StoreSettings (Id INTEGER PRIMARY KEY AUTOINCREMENT, StoreName TEXT NOT NULL, OwnerName TEXT NOT NULL,
                        Address TEXT NOT NULL, Phone TEXT NOT NULL, Email TEXT NOT NULL, ReceiptFooter TEXT NOT NULL);
                    INSERT INTO StoreSettings (StoreName, OwnerName, Address, Phone, Email, ReceiptFooter)
                        VALUES ('Стара крамниця', 'Петро', 'м. Львів', '+380671112233', 'old@shop.example', 'До зустрічі!');";
                // The connection is closed at the end of this block, before AppDbContext opens the
                // same file.
                command.ExecuteNonQuery();
            }

            using var db = new AppDbContext();

            // Only the five tables created above are checked for columns; any other table in the
            // model did not exist and is covered by the first test.
            foreach (var entity in db.Model.GetEntityTypes()
                .Where(x => new[] { "Products", "Sales", "CashShifts", "Returns", "StoreSettings" }.Contains(x.GetTableName())))
            {
                var columns = db.Database
                    .SqlQueryRaw<string>("SELECT name FROM pragma_table_info({0})", entity.GetTableName()!)
                    .ToList();

                foreach (var property in entity.GetProperties())
                    Assert.Contains(property.GetColumnName(), columns);
            }

            // The old row survives with its own values, and the columns added later read back as
            // defaults: the cashier name, the bank, Checkbox as provider, PRRO off and test mode
            // on.
            var settings = Assert.Single(db.StoreSettingsTable);
            Assert.Equal("Стара крамниця", settings.StoreName);
            Assert.Equal("До зустрічі!", settings.ReceiptFooter);
            Assert.Equal("Касир", settings.CashierName);
            Assert.Equal("ПриватБанк", settings.BankName);
            Assert.Equal("Checkbox", settings.PrroProvider);
            Assert.False(settings.PrroEnabled);
            Assert.True(settings.PrroTestMode);
        }
    }
}
