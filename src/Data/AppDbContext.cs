/*
 * Opens the application's local SQLite database through Entity Framework Core and brings its
 * schema up to date every time a context is constructed. The constructor runs four steps in a
 * fixed order: let EF build the model's tables, create any missing tables with raw SQL, add
 * missing columns one at a time, then seed a single settings row. Every step checks before it
 * changes anything, so constructing many contexts against the same file repeats only those checks.
 * Column additions go through one helper that reads the table's column list before issuing an
 * ALTER TABLE.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Cyrera.Models;

namespace Cyrera.Data
{
    /// <summary>
    /// Each instance configures itself with a fixed connection string, so it is created with the
    /// parameterless constructor and needs no options injected.
    /// </summary>
    public class AppDbContext : DbContext
    {
        public DbSet<Product> Products { get; set; }
        public DbSet<Sale> Sales { get; set; }
        public DbSet<PrroLog> PrroLogs { get; set; }
        public DbSet<CashShift> CashShifts { get; set; }
        public DbSet<CashOperation> CashOperations { get; set; }
        public DbSet<Debt> Debts { get; set; }
        public DbSet<DebtPayment> DebtPayments { get; set; }
        public DbSet<SaleItem> SaleItems { get; set; }
        public DbSet<Expense> Expenses { get; set; }
        public DbSet<Supplier> Suppliers { get; set; }
        /// <summary>
        /// EF's default table name comes from the DbSet property name, so ReturnItem rows live in
        /// the table called Returns, matching the raw SQL below.
        /// </summary>
        public DbSet<ReturnItem> Returns { get; set; }
        public DbSet<PriceChange> PriceChanges { get; set; }
        /// <summary>
        /// This property name would otherwise become the table name; OnModelCreating points the
        /// entity at the StoreSettings table instead.
        /// </summary>
        public DbSet<StoreSettings> StoreSettingsTable { get; set; }

        /// <summary>
        /// Every construction repeats the whole schema check, so opening a context costs several
        /// SQL round trips even when nothing changes.
        /// </summary>
        public AppDbContext()
        {
            // EnsureCreated builds every model table only when the database has no tables yet; on
            // an existing file it does nothing, which is why the steps below exist.
            Database.EnsureCreated();
            // Must run before FixDatabase, because AddColumnIfNotExists needs its target table to
            // exist.
            EnsureExtraTables();
            FixDatabase();
            // Runs last, so that the insert it may perform finds every column that FixDatabase
            // adds.
            CreateDefaultStoreSettings();
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // A relative path, so SQLite resolves the file against the process's current working
            // directory.
            optionsBuilder.UseSqlite("Data Source=cyrera.db");
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Maps the entity to the table name used by the raw CREATE and ALTER statements.
            modelBuilder.Entity<StoreSettings>().ToTable("StoreSettings");
        }

        private void EnsureExtraTables()
        {
            // On a fresh database EnsureCreated has already made this table, so this statement
            // matters only for an older file that lacks it; the added Sales columns come later
            // from FixDatabase.
            Database.ExecuteSqlRaw(@"
                CREATE TABLE IF NOT EXISTS Sales (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CreatedAt TEXT NOT NULL,
                    TotalAmount TEXT NOT NULL,
                    TotalProfit TEXT NOT NULL,
                    PaymentMethod TEXT NOT NULL
                );
            ");

            // The currency and previous-closing columns also appear in FixDatabase; for a table
            // created here those ALTERs are skipped because the columns already exist.
            Database.ExecuteSqlRaw(@"
    CREATE TABLE IF NOT EXISTS CashShifts (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        OpenedAt TEXT NOT NULL,
        ClosedAt TEXT NULL,
        CashierName TEXT NOT NULL,

        OpeningCash TEXT NOT NULL,
        OpeningUsd TEXT NOT NULL DEFAULT '0',
        OpeningEur TEXT NOT NULL DEFAULT '0',

        ClosingCash TEXT NOT NULL,
        ClosingUsd TEXT NOT NULL DEFAULT '0',
        ClosingEur TEXT NOT NULL DEFAULT '0',

        PreviousClosingCash TEXT NOT NULL DEFAULT '0',
        PreviousClosingUsd TEXT NOT NULL DEFAULT '0',
        PreviousClosingEur TEXT NOT NULL DEFAULT '0',

        BetweenShiftDifferenceCash TEXT NOT NULL DEFAULT '0',
        BetweenShiftDifferenceUsd TEXT NOT NULL DEFAULT '0',
        BetweenShiftDifferenceEur TEXT NOT NULL DEFAULT '0',

        TotalCash TEXT NOT NULL,
        TotalIban TEXT NOT NULL,
        TotalSales TEXT NOT NULL,
        ReceiptsCount INTEGER NOT NULL DEFAULT 0,
        IsOpen INTEGER NOT NULL DEFAULT 1
    );
");

            // Text columns declared NOT NULL with no default mean that every insert must supply
            // them, even when SupplierId is left null.
            Database.ExecuteSqlRaw(@"
    CREATE TABLE IF NOT EXISTS CashOperations (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        CreatedAt TEXT NOT NULL,
        CashShiftId INTEGER NOT NULL,
        CashierName TEXT NOT NULL,
        OperationGroupId TEXT NOT NULL,
        OperationType TEXT NOT NULL,
        Currency TEXT NOT NULL,
        Amount TEXT NOT NULL,
        ExchangeRateToUah TEXT NOT NULL,
        AmountUah TEXT NOT NULL,
        SupplierId INTEGER NULL,
        SupplierName TEXT NOT NULL,
        Description TEXT NOT NULL
    );
");

            // The amount columns and Status are all NOT NULL with no default, so any insert must
            // supply them.
            Database.ExecuteSqlRaw(@"
    CREATE TABLE IF NOT EXISTS Debts (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        CreatedAt TEXT NOT NULL,
        ClosedAt TEXT NULL,
        CustomerName TEXT NOT NULL,
        CustomerPhone TEXT NOT NULL,
        SaleId INTEGER NULL,
        CashShiftId INTEGER NULL,
        CashierName TEXT NOT NULL,
        OriginalAmount TEXT NOT NULL,
        PaidAmount TEXT NOT NULL,
        RemainingAmount TEXT NOT NULL,
        Status TEXT NOT NULL,
        Description TEXT NOT NULL
    );
");

            Database.ExecuteSqlRaw(@"
    CREATE TABLE IF NOT EXISTS DebtPayments (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        CreatedAt TEXT NOT NULL,
        DebtId INTEGER NOT NULL,
        CashShiftId INTEGER NULL,
        CashierName TEXT NOT NULL,
        Amount TEXT NOT NULL,
        PaymentMethod TEXT NOT NULL,
        Description TEXT NOT NULL
    );
");

            // Rows inserted without IsProcessed start at 0.
            Database.ExecuteSqlRaw(@"
    CREATE TABLE IF NOT EXISTS PriceChanges (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        CreatedAt TEXT NOT NULL,
        ProductId INTEGER NOT NULL,
        ProductName TEXT NOT NULL,
        Article TEXT NOT NULL,
        Barcode TEXT NOT NULL,
        OldPrice TEXT NOT NULL,
        NewPrice TEXT NOT NULL,
        IsProcessed INTEGER NOT NULL DEFAULT 0
    );
");

            // Products has no CREATE statement here, so these indexes rely on EnsureCreated having
            // built it; IF NOT EXISTS makes reruns harmless.
            Database.ExecuteSqlRaw(@"
    CREATE INDEX IF NOT EXISTS IX_Products_Name ON Products(Name);
");

            Database.ExecuteSqlRaw(@"
    CREATE INDEX IF NOT EXISTS IX_Products_Article ON Products(Article);
");

            Database.ExecuteSqlRaw(@"
    CREATE INDEX IF NOT EXISTS IX_Products_Barcode ON Products(Barcode);
");

            Database.ExecuteSqlRaw(@"
                CREATE TABLE IF NOT EXISTS Suppliers (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL,
                    Phone TEXT NOT NULL,
                    Notes TEXT NOT NULL
                );
            ");

            Database.ExecuteSqlRaw(@"
                CREATE TABLE IF NOT EXISTS Expenses (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CreatedAt TEXT NOT NULL,
                    SupplierId INTEGER NOT NULL,
                    Description TEXT NOT NULL,
                    Amount TEXT NOT NULL,
                    Currency TEXT NOT NULL,
                    Category TEXT NOT NULL
                );
            ");

            Database.ExecuteSqlRaw(@"
                CREATE TABLE IF NOT EXISTS Returns (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CreatedAt TEXT NOT NULL,
                    ProductId INTEGER NOT NULL,
                    ProductName TEXT NOT NULL,
                    Article TEXT NOT NULL,
                    Barcode TEXT NOT NULL,
                    Quantity INTEGER NOT NULL,
                    Unit TEXT NOT NULL,
                    SellPrice TEXT NOT NULL,
                    Total TEXT NOT NULL,
                    CashierName TEXT NOT NULL
                );
            ");

            // Only the base settings columns are declared; the bank and Prro columns come from
            // FixDatabase.
            Database.ExecuteSqlRaw(@"
                CREATE TABLE IF NOT EXISTS StoreSettings (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    StoreName TEXT NOT NULL,
                    OwnerName TEXT NOT NULL,
                    Address TEXT NOT NULL,
                    Phone TEXT NOT NULL,
                    Email TEXT NOT NULL,
                    CashierName TEXT NOT NULL,
                    ReceiptFooter TEXT NOT NULL
                );
            ");
        }

        /// <summary>
        /// Adds columns to tables that may predate them. Each call is independent, so adding a new
        /// column means appending one more call with a definition that works under SQLite's ADD
        /// COLUMN rules.
        /// </summary>
        private void FixDatabase()
        {
            // PrroLogs is created here rather than in EnsureExtraTables, and no later call alters
            // it.
            CreatePrroLogsTable();

            // SQLite refuses ADD COLUMN with NOT NULL unless a non-null default is given, so each
            // NOT NULL column here carries a DEFAULT that also fills existing rows.
            AddColumnIfNotExists("Products", "Unit", "TEXT NOT NULL DEFAULT 'шт'");
            AddColumnIfNotExists("Products", "IsOrdered", "INTEGER NOT NULL DEFAULT 0");
            AddColumnIfNotExists("Products", "OrderedAt", "TEXT NULL");
            AddColumnIfNotExists("Returns", "Unit", "TEXT NOT NULL DEFAULT 'шт'");

            // Existing sales receive an empty ReceiptNumber and a null CashShiftId once these
            // columns are added.
            AddColumnIfNotExists("Sales", "ReceiptNumber", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("Sales", "CashShiftId", "INTEGER NULL");

            AddColumnIfNotExists("Sales", "IsFiscalized", "INTEGER NOT NULL DEFAULT 0");
            AddColumnIfNotExists("Sales", "FiscalProvider", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("Sales", "FiscalReceiptId", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("Sales", "FiscalNumber", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("Sales", "FiscalQrUrl", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("Sales", "FiscalStatus", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("Sales", "FiscalError", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("Sales", "FiscalizedAt", "TEXT NULL");

            AddColumnIfNotExists("CashShifts", "OpeningUsd", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfNotExists("CashShifts", "OpeningEur", "TEXT NOT NULL DEFAULT '0'");

            AddColumnIfNotExists("CashShifts", "ClosingUsd", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfNotExists("CashShifts", "ClosingEur", "TEXT NOT NULL DEFAULT '0'");

            AddColumnIfNotExists("CashShifts", "PreviousClosingCash", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfNotExists("CashShifts", "PreviousClosingUsd", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfNotExists("CashShifts", "PreviousClosingEur", "TEXT NOT NULL DEFAULT '0'");

            AddColumnIfNotExists("CashShifts", "BetweenShiftDifferenceCash", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfNotExists("CashShifts", "BetweenShiftDifferenceUsd", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfNotExists("CashShifts", "BetweenShiftDifferenceEur", "TEXT NOT NULL DEFAULT '0'");

            AddColumnIfNotExists("CashShifts", "PrroShiftOpened", "INTEGER NOT NULL DEFAULT 0");
            AddColumnIfNotExists("CashShifts", "PrroProvider", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("CashShifts", "PrroShiftId", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("CashShifts", "PrroShiftStatus", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("CashShifts", "PrroOpenedAt", "TEXT NULL");
            AddColumnIfNotExists("CashShifts", "PrroClosedAt", "TEXT NULL");
            AddColumnIfNotExists("CashShifts", "PrroError", "TEXT NOT NULL DEFAULT ''");

            // Already part of the CREATE above, so this only fires for a StoreSettings table made
            // before that column existed.
            AddColumnIfNotExists("StoreSettings", "CashierName", "TEXT NOT NULL DEFAULT 'Касир'");

            AddColumnIfNotExists("StoreSettings", "BankName", "TEXT NOT NULL DEFAULT 'ПриватБанк'");
            AddColumnIfNotExists("StoreSettings", "BankRecipientName", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("StoreSettings", "BankRecipientCode", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("StoreSettings", "BankIban", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("StoreSettings", "BankPaymentPurpose", "TEXT NOT NULL DEFAULT 'Оплата товару'");

            AddColumnIfNotExists("StoreSettings", "PrroEnabled", "INTEGER NOT NULL DEFAULT 0");
            // Existing settings rows receive PrroEnabled 0 and PrroTestMode 1.
            AddColumnIfNotExists("StoreSettings", "PrroTestMode", "INTEGER NOT NULL DEFAULT 1");
            AddColumnIfNotExists("StoreSettings", "PrroProvider", "TEXT NOT NULL DEFAULT 'Checkbox'");
            AddColumnIfNotExists("StoreSettings", "PrroApiToken", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("StoreSettings", "PrroCashRegisterId", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("StoreSettings", "PrroCashierLogin", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("StoreSettings", "PrroCashierPassword", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("StoreSettings", "PrroPointName", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("StoreSettings", "PrroTaxGroup", "TEXT NOT NULL DEFAULT ''");

            // Nullable links let older return rows that have no sale or sale item stay valid.
            AddColumnIfNotExists("Returns", "SaleId", "INTEGER NULL");
            AddColumnIfNotExists("Returns", "SaleItemId", "INTEGER NULL");
            AddColumnIfNotExists("Returns", "ReceiptNumber", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("Returns", "PaymentMethod", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("Returns", "IsFiscalReturn", "INTEGER NOT NULL DEFAULT 0");
            AddColumnIfNotExists("Returns", "FiscalProvider", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("Returns", "FiscalReturnReceiptId", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("Returns", "FiscalReturnNumber", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("Returns", "FiscalReturnQrUrl", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("Returns", "FiscalReturnStatus", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("Returns", "FiscalReturnError", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfNotExists("Returns", "FiscalReturnedAt", "TEXT NULL");
        }

        private void CreatePrroLogsTable()
        {
            Database.ExecuteSqlRaw(@"
        CREATE TABLE IF NOT EXISTS PrroLogs (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            CreatedAt TEXT NOT NULL,
            Provider TEXT NOT NULL DEFAULT '',
            Action TEXT NOT NULL DEFAULT '',
            Success INTEGER NOT NULL DEFAULT 0,
            Status TEXT NOT NULL DEFAULT '',
            Message TEXT NOT NULL DEFAULT '',
            ReceiptNumber TEXT NOT NULL DEFAULT '',
            FiscalReceiptId TEXT NOT NULL DEFAULT '',
            FiscalNumber TEXT NOT NULL DEFAULT '',
            SaleId INTEGER NULL,
            ReturnItemId INTEGER NULL,
            CashShiftId INTEGER NULL,
            Error TEXT NOT NULL DEFAULT ''
        );
    ");
        }

        private void AddColumnIfNotExists(
            string tableName,
            string columnName,
            string columnDefinition)
        {
            var columns = Database
                .SqlQueryRaw<string>(
                    "SELECT name FROM pragma_table_info({0})", tableName)
                .ToList();

            // An empty list, as for a missing table, leads to an ALTER that fails rather than
            // being skipped.
            if (!columns.Contains(columnName))
            {
                // The definition string is appended as given, so it can carry NOT NULL, NULL and
                // DEFAULT clauses.
                Database.ExecuteSqlRaw(
                    $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnDefinition}");
            }
        }

        /// <summary>
        /// Seeds one row so that code reading the settings has a record to find.
        /// </summary>
        private void CreateDefaultStoreSettings()
        {
            // Any() checks only for existence, so an existing row is never replaced or duplicated
            // by this method.
            if (!StoreSettingsTable.Any())
            {
                // The new row takes whatever values a fresh StoreSettings holds; the column
                // defaults above apply only to rows that existed when a column was added.
                var settings = new StoreSettings();

                StoreSettingsTable.Add(settings);
                SaveChanges();
            }
        }
    }
}
