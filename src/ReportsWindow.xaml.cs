/*
 * Builds a sales and cash report for a chosen date range, shows it in this window and exports it
 * to Excel or PDF. Each period button sets the start date, end date and report name fields and
 * then calls LoadReport. LoadReport queries the database, turns the rows into report items, sums
 * them into the current* fields and fills the summary text blocks and the grid. The two export
 * handlers read only those cached fields and lists, so they write the last period that was loaded,
 * not whatever the date pickers show if they were changed without pressing a button. Payment
 * methods and cash operation types are sorted into cash, cashless, QR, debt and exchange by
 * case-insensitive substring tests on their text.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Cyrera.Data;
using Cyrera.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Colors = QuestPDF.Helpers.Colors;

namespace Cyrera
{
    public partial class ReportsWindow : Window
    {
        /// <summary>
        /// One context is created with the window and reused by every reload, so each button press
        /// queries through the same instance.
        /// </summary>
        private AppDbContext db = new AppDbContext();

        /// <summary>
        /// Sums of cash operation amounts per currency for the loaded period, added with their
        /// signs. LoadReport fills them; the cash control line and both exports read them.
        /// </summary>
        private decimal currentCashMovementUah = 0;
        private decimal currentCashMovementUsd = 0;
        private decimal currentCashMovementEur = 0;

        /// <summary>
        /// Period totals shared between LoadReport and the export handlers. Every LoadReport call
        /// overwrites each of these fields, so an export always sees the figures of the last
        /// successful load.
        /// </summary>
        private decimal currentTotalSales = 0;
        private decimal currentCashSales = 0;
        private decimal currentIbanSales = 0;
        private decimal currentTotalProfit = 0;
        private decimal currentExpensesUah = 0;
        private decimal currentCleanProfitUah = 0;
        private decimal currentDebtSales = 0;
        private decimal currentDebtPayments = 0;
        private decimal currentOpenDebtsTotal = 0;
        private int currentOpenDebtsCount = 0;
        private decimal currentCashWithReceiptSales = 0;
        private decimal currentCashWithoutReceiptSales = 0;
        private decimal currentQrSales = 0;
        private decimal currentReturnsTotal = 0;
        private int currentReturnsCount = 0;
        private decimal currentFinalResultUah = 0;
        private decimal currentOpeningCash = 0;
        private decimal currentOpeningUsd = 0;
        private decimal currentOpeningEur = 0;
        private decimal currentClosingCash = 0;
        private decimal currentClosingUsd = 0;
        private decimal currentClosingEur = 0;
        private decimal currentBetweenDifferenceCash = 0;
        private decimal currentBetweenDifferenceUsd = 0;
        private decimal currentBetweenDifferenceEur = 0;
        private int currentExchangeCount = 0;
        private decimal currentExchangeUsdReceived = 0;
        private decimal currentExchangeEurReceived = 0;
        private decimal currentExchangeUahIssued = 0;

        /// <summary>
        /// Row lists built by LoadReport. The grid shows currentItems directly, and the exports
        /// walk every list in the order LoadReport left it: items, returns, cash operations and
        /// shifts newest first, cashiers by total sales, and expenses in query order.
        /// </summary>
        private List<ReportItem> currentItems = new List<ReportItem>();
        private List<ExpenseReportItem> currentExpenses = new List<ExpenseReportItem>();
        private List<ReturnReportItem> currentReturns = new List<ReturnReportItem>();
        private List<CashierReportItem> currentCashiers = new List<CashierReportItem>();
        private List<CashOperationReportItem> currentCashOperations = new List<CashOperationReportItem>();
        private List<CashShiftReportItem> currentCashShifts = new List<CashShiftReportItem>();
        /// <summary>
        /// Both bounds are whole days and the end day is included; LoadReport turns the end into
        /// the following midnight and uses it as an exclusive bound.
        /// </summary>
        private DateTime currentStartDate = DateTime.Today;
        private DateTime currentEndDate = DateTime.Today;
        /// <summary>
        /// Used in the period caption, in the export file names and as the title inside both
        /// exports.
        /// </summary>
        private string currentReportName = "Денний звіт";

        public ReportsWindow()
        {
            // Creates the XAML controls; the pickers and text blocks used below exist only after
            // this call.
            InitializeComponent();

            StartDatePicker.SelectedDate = DateTime.Today;
            EndDatePicker.SelectedDate = DateTime.Today;

            // Fills the cached fields before either export button can be pressed, so an export
            // right after opening writes today's report.
            LoadDayReport();
        }

        private void DayReport_Click(object sender, RoutedEventArgs e)
        {
            LoadDayReport();
        }

        private void WeekReport_Click(object sender, RoutedEventArgs e)
        {
            LoadWeekReport();
        }

        private void MonthReport_Click(object sender, RoutedEventArgs e)
        {
            LoadMonthReport();
        }

        private void CustomReport_Click(object sender, RoutedEventArgs e)
        {
            // Both pickers must hold a value. Only after both checks pass are the dates copied
            // into the report state, so a rejected range leaves the report already loaded, and its
            // cached figures, untouched.
            if (!StartDatePicker.SelectedDate.HasValue || !EndDatePicker.SelectedDate.HasValue)
            {
                MessageBox.Show("Вибери дату від і дату до");
                return;
            }

            // Compares dates only. The same day in both pickers passes and gives a one-day report.
            if (EndDatePicker.SelectedDate.Value.Date < StartDatePicker.SelectedDate.Value.Date)
            {
                MessageBox.Show("Дата до не може бути меншою за дату від");
                return;
            }

            // .Date drops any time part, so the range starts at midnight of the chosen day.
            currentStartDate = StartDatePicker.SelectedDate.Value.Date;
            currentEndDate = EndDatePicker.SelectedDate.Value.Date;

            currentReportName = "Звіт за період";
            LoadReport();
        }

        private void LoadDayReport()
        {
            // Today to today; LoadReport widens this to midnight through the next midnight, which
            // is one full day.
            currentStartDate = DateTime.Today;
            currentEndDate = DateTime.Today;
            currentReportName = "Денний звіт";

            // The pickers are synced to the period now shown, so a later custom report starts from
            // these dates.
            StartDatePicker.SelectedDate = currentStartDate;
            EndDatePicker.SelectedDate = currentEndDate;

            LoadReport();
        }

        private void LoadWeekReport()
        {
            // The start is seven days back and today is included, so the range spans eight
            // calendar days. With today on the 15th, sales from the 8th through the 15th are
            // counted.
            currentStartDate = DateTime.Today.AddDays(-7);
            currentEndDate = DateTime.Today;
            currentReportName = "Тижневий звіт";

            StartDatePicker.SelectedDate = currentStartDate;
            EndDatePicker.SelectedDate = currentEndDate;

            LoadReport();
        }

        private void LoadMonthReport()
        {
            // From the first day of the current month up to and including today. On the 1st this
            // gives the same range as the day report, only under another name.
            currentStartDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            currentEndDate = DateTime.Today;
            currentReportName = "Місячний звіт";

            StartDatePicker.SelectedDate = currentStartDate;
            EndDatePicker.SelectedDate = currentEndDate;

            LoadReport();
        }

        private static string Money(decimal amount, string currency = "грн")
        {
            // Rounds to whole units with halves away from zero: 2.5 becomes 3 and -2.5 becomes -3.
            // The summary never shows kopecks or cents.
            decimal rounded = Math.Round(amount, 0, MidpointRounding.AwayFromZero);
            // N0 adds the uk-UA group separator and no decimals, so 1234.5 is shown as 1 235 with
            // that culture's separator.
            string formatted = rounded.ToString("N0", new CultureInfo("uk-UA"));

            // A blank currency returns the bare number. Otherwise one space and the suffix follow,
            // giving for example "1 235 грн" or "40 USD".
            if (string.IsNullOrWhiteSpace(currency))
            {
                return formatted;
            }

            return formatted + " " + currency;
        }

        private void SetReportLine(TextBlock textBlock, params Run[] runs)
        {
            // Both Text and Inlines are cleared so the runs from a previous LoadReport do not pile
            // up when the period changes.
            textBlock.Text = "";
            textBlock.Inlines.Clear();

            foreach (Run run in runs)
            {
                textBlock.Inlines.Add(run);
            }
        }

        /// <summary>
        /// Creates a new Run on every call. A WPF inline can belong to only one parent collection,
        /// so runs are never reused between summary lines.
        /// </summary>
        private static Run ReportRun(string text, Brush color, bool bold = false)
        {
            Run run = new Run(text);
            run.Foreground = color;
            if (bold)
            {
                run.FontWeight = FontWeights.Bold;
            }
            return run;
        }

        private static Brush DifferenceBrush(decimal amount)
        {
            // Zero means the between-shift difference balanced and is drawn green. Any other
            // amount, positive or negative, is drawn red.
            if (amount == 0)
            {
                return Brushes.ForestGreen;
            }

            return Brushes.Firebrick;
        }

        private static DateTime ReportDate(string date)
        {
            // Parses back the display strings that LoadReport builds, so lists can be sorted by
            // real time; sorting the raw strings would order them by day of month first.
            // Formatting and parsing both use the current culture, so the two agree, and a string
            // in any other shape throws FormatException. Precision is one minute, and rows from
            // the same minute keep their earlier order because OrderByDescending is stable.
            return DateTime.ParseExact(date, "dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture);
        }

        private void LoadReport()
        {
            // Exclusive upper bound. Everything before the next midnight counts, so rows stamped
            // late on the end day are included without needing a 23:59:59 bound.
            DateTime endExclusive = currentEndDate.Date.AddDays(1);

            // Sales are loaded into memory first; their ids then select the matching sale items.
            List<Sale> sales = db.Sales
                .Where(x => x.CreatedAt >= currentStartDate && x.CreatedAt < endExclusive)
                .ToList();

            List<int> saleIds = sales.Select(x => x.Id).ToList();

            List<SaleItem> saleItems = db.SaleItems
                .Where(x => saleIds.Contains(x.SaleId))
                .ToList();

            // All shifts are loaded, not only those in the period, because a sale inside the range
            // may belong to a shift opened before the start date.
            List<CashShift> shifts = db.CashShifts.ToList();

            // Resolves a sale's cashier through its shift. A sale with no shift id, with a shift
            // id that matches no loaded shift, or whose shift has a blank cashier name falls into
            // the single bucket "Без касира".
            Func<Sale, string> getCashierName = sale =>
            {
                if (!sale.CashShiftId.HasValue)
                {
                    return "Без касира";
                }

                // A linear search over the loaded shifts on every call. It is called once per sale
                // item and once per sale.
                CashShift shift = shifts.FirstOrDefault(x => x.Id == sale.CashShiftId.Value);

                if (shift == null || string.IsNullOrWhiteSpace(shift.CashierName))
                {
                    return "Без касира";
                }

                return shift.CashierName;
            };

            // One report row per sale item. Each row carries the parent sale's time, cashier and
            // payment method, and the item's own quantity, prices, profit and total.
            currentItems = saleItems.Select(x =>
            {
                // First cannot fail here because the items were selected by the ids of these same
                // sales.
                Sale sale = sales.First(s => s.Id == x.SaleId);

                return new ReportItem
                {
                    Date = sale.CreatedAt.ToString("dd.MM.yyyy HH:mm"),
                    CashierName = getCashierName(sale),
                    PaymentMethod = sale.PaymentMethod,
                    ProductName = x.ProductName,
                    Article = x.Article,
                    Quantity = x.Quantity,
                    BuyPrice = x.BuyPrice,
                    SellPrice = x.SellPrice,
                    Profit = x.Profit,
                    Total = x.Total
                };
            }).OrderByDescending(x => ReportDate(x.Date)).ToList();

            // Grouped by the resolved name, so several shifts of one cashier merge into one row
            // and all unattributed sales share one row. IbanSales counts a sale once even when its
            // method matches both the cashless and the QR test. Debt sales and methods that match
            // neither test appear only in TotalSales, so CashSales plus IbanSales need not equal
            // TotalSales.
            currentCashiers = sales
                .GroupBy(x => getCashierName(x))
                .Select(g => new CashierReportItem
                {
                    CashierName = g.Key,
                    ReceiptsCount = g.Count(),
                    CashSales = g.Where(x => IsCashPayment(x.PaymentMethod)).Sum(x => x.TotalAmount),
                    IbanSales = g.Where(x => IsCashlessPayment(x.PaymentMethod) || IsQrPayment(x.PaymentMethod)).Sum(x => x.TotalAmount),
                    TotalSales = g.Sum(x => x.TotalAmount),
                    TotalProfit = g.Sum(x => x.TotalProfit)
                })
                .OrderByDescending(x => x.TotalSales)
                .ToList();

            // Suppliers are loaded whole so that names can be looked up in memory for each
            // expense.
            List<Supplier> suppliers = db.Suppliers.ToList();

            // Expenses use the same half-open range as sales and are not re-sorted afterwards.
            List<Expense> expenses = db.Expenses
                .Where(x => x.CreatedAt >= currentStartDate && x.CreatedAt < endExclusive)
                .ToList();

            currentExpenses = expenses.Select(x =>
            {
                // A missing supplier gives an empty name rather than null, so Excel cells and
                // ShortText always receive a string.
                Supplier supplier = suppliers.FirstOrDefault(s => s.Id == x.SupplierId);

                return new ExpenseReportItem
                {
                    Date = x.CreatedAt.ToString("dd.MM.yyyy HH:mm"),
                    SupplierName = supplier?.Name ?? "",
                    Description = x.Description,
                    Amount = x.Amount,
                    Currency = x.Currency
                };
            }).ToList();

            // Returns are filtered by the return record's own CreatedAt, not by any sale date.
            List<ReturnItem> returns = db.Returns
                .Where(x => x.CreatedAt >= currentStartDate && x.CreatedAt < endExclusive)
                .ToList();

            // Sorted newest first with ReportDate, like the sale items.
            currentReturns = returns.Select(x => new ReturnReportItem
            {
                Date = x.CreatedAt.ToString("dd.MM.yyyy HH:mm"),
                CashierName = x.CashierName,
                ProductName = x.ProductName,
                Article = x.Article,
                Quantity = x.Quantity,
                Unit = x.Unit,
                SellPrice = x.SellPrice,
                Total = x.Total
            })
                .OrderByDescending(x => ReportDate(x.Date))
                .ToList();

            // A new list object is assigned on each load, so the grid rebinds and shows the new
            // period.
            ReportsGrid.ItemsSource = currentItems;

            // Summary totals come from the sale headers (TotalAmount, TotalProfit), not from
            // adding up the sale items.
            currentTotalSales = sales.Sum(x => x.TotalAmount);

            currentCashSales = sales
                .Where(x => IsCashPayment(x.PaymentMethod))
                .Sum(x => x.TotalAmount);

            // Splits cash sales by receipt. A cash method that contains neither "чек" nor "без" is
            // counted in currentCashSales only, in neither of these two.
            currentCashWithReceiptSales = sales
                .Where(x => IsCashWithReceiptPayment(x.PaymentMethod))
                .Sum(x => x.TotalAmount);

            currentCashWithoutReceiptSales = sales
                .Where(x => IsCashWithoutReceiptPayment(x.PaymentMethod))
                .Sum(x => x.TotalAmount);

            // Cashless and QR together. A method containing "iban" passes both tests but is summed
            // only once. currentQrSales below is a part of this same total.
            currentIbanSales = sales
                .Where(x => IsCashlessPayment(x.PaymentMethod) || IsQrPayment(x.PaymentMethod))
                .Sum(x => x.TotalAmount);

            currentQrSales = sales
                .Where(x => IsQrPayment(x.PaymentMethod))
                .Sum(x => x.TotalAmount);

            currentTotalProfit = sales.Sum(x => x.TotalProfit);

            // Only expenses whose currency is exactly "UAH", compared case-sensitively. USD and
            // EUR expenses are left out here and totaled separately by the exports.
            currentExpensesUah = currentExpenses
                .Where(x => x.Currency == "UAH")
                .Sum(x => x.Amount);

            currentReturnsTotal = currentReturns.Sum(x => x.Total);
            currentReturnsCount = currentReturns.Count;

            // Example: profit 5000, UAH expenses 1200 and returns 300 give 3800 here and 3500 in
            // the final result. The final result is the figure shown as "ЧИСТИЙ ПРИБУТОК".
            currentCleanProfitUah = currentTotalProfit - currentExpensesUah;

            // Returns are subtracted at their full total, not at their profit.
            currentFinalResultUah = currentTotalProfit - currentExpensesUah - currentReturnsTotal;

            // Any payment method whose text contains "борг" counts as a debt sale, whatever other
            // words it holds.
            currentDebtSales = sales
                .Where(x => IsDebtPayment(x.PaymentMethod))
                .Sum(x => x.TotalAmount);

            // Debt payments are selected by their own payment time in the period, then summed in
            // memory after ToList.
            currentDebtPayments = db.DebtPayments
                .Where(x => x.CreatedAt >= currentStartDate && x.CreatedAt < endExclusive)
                .ToList()
                .Sum(x => x.Amount);

            // Open debts ignore the period. Every debt whose status is not exactly "Закритий"
            // counts, so this shows the state at load time.
            List<Debt> openDebts = db.Debts
                .Where(x => x.Status != "Закритий")
                .ToList();

            currentOpenDebtsTotal = openDebts.Sum(x => x.RemainingAmount);
            // Counts debt records; the summary line labels this number as clients.
            currentOpenDebtsCount = openDebts.Count;

            // Cash operations of the period, newest first. OperationGroupId is carried into each
            // item, though the sums below do not use it.
            currentCashOperations = db.CashOperations
                .Where(x => x.CreatedAt >= currentStartDate && x.CreatedAt < endExclusive)
                .ToList()
                .Select(x => new CashOperationReportItem
                {
                    Date = x.CreatedAt.ToString("dd.MM.yyyy HH:mm"),
                    CashierName = x.CashierName,
                    OperationGroupId = x.OperationGroupId,
                    OperationType = x.OperationType,
                    Currency = x.Currency,
                    Amount = x.Amount,
                    ExchangeRateToUah = x.ExchangeRateToUah,
                    AmountUah = x.AmountUah,
                    SupplierName = x.SupplierName,
                    Description = x.Description
                })
                .OrderByDescending(x => ReportDate(x.Date))
                .ToList();

            // Amounts are added as stored, so positive and negative entries net out: 1000 and -400
            // UAH give 600.
            currentCashMovementUah = currentCashOperations
                .Where(x => x.Currency == "UAH")
                .Sum(x => x.Amount);

            currentCashMovementUsd = currentCashOperations
                .Where(x => x.Currency == "USD")
                .Sum(x => x.Amount);

            currentCashMovementEur = currentCashOperations
                .Where(x => x.Currency == "EUR")
                .Sum(x => x.Amount);

            // In effect, any operation type containing "обмін" or "валют" counts as an exchange.
            List<CashOperationReportItem> exchangeOperations = currentCashOperations
                .Where(x => IsExchangeOperation(x.OperationType))
                .ToList();

            // Counts only the non-UAH rows of exchange operations; UAH rows never add to this
            // number.
            currentExchangeCount = exchangeOperations
                .Where(x => x.Currency != "UAH")
                .Count();

            currentExchangeUsdReceived = exchangeOperations
                .Where(x => x.Currency == "USD")
                .Sum(x => x.Amount);

            currentExchangeEurReceived = exchangeOperations
                .Where(x => x.Currency == "EUR")
                .Sum(x => x.Amount);

            // Abs is taken after summing. UAH rows of -4000 and -2000 sum to -6000 and are
            // reported as 6000 issued; a positive UAH row would reduce the sum before Abs.
            currentExchangeUahIssued = Math.Abs(exchangeOperations
                .Where(x => x.Currency == "UAH")
                .Sum(x => x.Amount));

            // Shifts are chosen by opening time only. A shift opened before the start date is left
            // out even if it closed inside the period. A shift with ClosedAt null is shown as
            // "Відкрита".
            currentCashShifts = db.CashShifts
                .Where(x => x.OpenedAt >= currentStartDate && x.OpenedAt < endExclusive)
                .ToList()
                .Select(x => new CashShiftReportItem
                {
                    OpenedAt = x.OpenedAt.ToString("dd.MM.yyyy HH:mm"),
                    ClosedAt = x.ClosedAt == null ? "Відкрита" : x.ClosedAt.Value.ToString("dd.MM.yyyy HH:mm"),
                    CashierName = x.CashierName,
                    OpeningCash = x.OpeningCash,
                    OpeningUsd = x.OpeningUsd,
                    OpeningEur = x.OpeningEur,
                    ClosingCash = x.ClosingCash,
                    ClosingUsd = x.ClosingUsd,
                    ClosingEur = x.ClosingEur,
                    BetweenShiftDifferenceCash = x.BetweenShiftDifferenceCash,
                    BetweenShiftDifferenceUsd = x.BetweenShiftDifferenceUsd,
                    BetweenShiftDifferenceEur = x.BetweenShiftDifferenceEur,
                    TotalCash = x.TotalCash,
                    TotalIban = x.TotalIban,
                    TotalSales = x.TotalSales,
                    ReceiptsCount = x.ReceiptsCount,
                    IsOpen = x.IsOpen
                })
                .OrderByDescending(x => ReportDate(x.OpenedAt))
                .ToList();

            // Summed over every shift opened in the period. Two shifts opening with 500 and 700
            // UAH give 1200 here.
            currentOpeningCash = currentCashShifts.Sum(x => x.OpeningCash);
            currentOpeningUsd = currentCashShifts.Sum(x => x.OpeningUsd);
            currentOpeningEur = currentCashShifts.Sum(x => x.OpeningEur);

            currentClosingCash = currentCashShifts.Sum(x => x.ClosingCash);
            currentClosingUsd = currentCashShifts.Sum(x => x.ClosingUsd);
            currentClosingEur = currentCashShifts.Sum(x => x.ClosingEur);

            currentBetweenDifferenceCash = currentCashShifts.Sum(x => x.BetweenShiftDifferenceCash);
            currentBetweenDifferenceUsd = currentCashShifts.Sum(x => x.BetweenShiftDifferenceUsd);
            currentBetweenDifferenceEur = currentCashShifts.Sum(x => x.BetweenShiftDifferenceEur);

            // Caption in the form "name | start - end", with both dates as dd.MM.yyyy.
            PeriodText.Text =
                currentReportName +
                " | " +
                currentStartDate.ToString("dd.MM.yyyy") +
                " - " +
                currentEndDate.ToString("dd.MM.yyyy");

            PeriodText.Foreground = Brushes.Black;

            // Each summary text block is rebuilt from fresh runs. The control names do not follow
            // the sections: IbanSalesText receives the expenses and returns line, ExpensesText the
            // debts line and CleanProfitText the cash control line.
            SetReportLine(TotalSalesText,
                ReportRun("1. ПРОДАНО ЗА ПЕРІОД: ", Brushes.DarkSlateBlue, true),
                ReportRun(Money(currentTotalSales), Brushes.DarkSlateBlue, true));

            // Shows the final result, after both expenses and returns are subtracted.
            SetReportLine(TotalProfitText,
                ReportRun("2. ЧИСТИЙ ПРИБУТОК: ", Brushes.ForestGreen, true),
                ReportRun(Money(currentFinalResultUah), Brushes.ForestGreen, true));

            SetReportLine(CashSalesText,
                ReportRun("3. ОПЛАТИ: ", Brushes.Black, true),
                ReportRun("готівка " + Money(currentCashSales), Brushes.SaddleBrown, true),
                ReportRun(" | ", Brushes.Gray),
                ReportRun("безготівка / QR " + Money(currentIbanSales), Brushes.RoyalBlue, true),
                ReportRun(" | ", Brushes.Gray),
                ReportRun("борг " + Money(currentDebtSales), Brushes.DarkOrange, true));

            SetReportLine(IbanSalesText,
                ReportRun("4. ВИТРАТИ І ПОВЕРНЕННЯ: ", Brushes.Black, true),
                ReportRun("витрати " + Money(currentExpensesUah), Brushes.Firebrick, true),
                ReportRun(" | ", Brushes.Gray),
                ReportRun("повернення " + Money(currentReturnsTotal), Brushes.DarkMagenta, true));

            // The count of open debt records, followed by their remaining total, then the debt
            // payments made in the period.
            SetReportLine(ExpensesText,
                ReportRun("5. БОРГИ: ", Brushes.Black, true),
                ReportRun("відкрито " + currentOpenDebtsCount + " клієнт(ів) / " + Money(currentOpenDebtsTotal), Brushes.DarkOrange, true),
                ReportRun(" | ", Brushes.Gray),
                ReportRun("оплачено " + Money(currentDebtPayments), Brushes.Teal, true));

            // Net cash movement per currency, then the between-shift differences. Each difference
            // gets its own color from DifferenceBrush.
            SetReportLine(CleanProfitText,
                ReportRun("6. КОНТРОЛЬ КАСИ: ", Brushes.Black, true),
                ReportRun("рух UAH " + Money(currentCashMovementUah), Brushes.SaddleBrown, true),
                ReportRun(" | ", Brushes.Gray),
                ReportRun("USD " + Money(currentCashMovementUsd, "USD"), Brushes.SeaGreen, true),
                ReportRun(" | ", Brushes.Gray),
                ReportRun("EUR " + Money(currentCashMovementEur, "EUR"), Brushes.DarkCyan, true),
                ReportRun(" | ", Brushes.Gray),
                ReportRun("між змінами UAH " + Money(currentBetweenDifferenceCash), DifferenceBrush(currentBetweenDifferenceCash), true),
                ReportRun(" | ", Brushes.Gray),
                ReportRun("USD " + Money(currentBetweenDifferenceUsd, "USD"), DifferenceBrush(currentBetweenDifferenceUsd), true),
                ReportRun(" | ", Brushes.Gray),
                ReportRun("EUR " + Money(currentBetweenDifferenceEur, "EUR"), DifferenceBrush(currentBetweenDifferenceEur), true));
        }

        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // The file name is "Cyrera_", then the report name with spaces turned into
            // underscores, then both dates as dd_MM_yyyy, joined by underscores.
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "Excel File|*.xlsx";
            dialog.FileName =
                "Cyrera_" +
                currentReportName.Replace(" ", "_") +
                "_" +
                currentStartDate.ToString("dd_MM_yyyy") +
                "_" +
                currentEndDate.ToString("dd_MM_yyyy");

            bool? result = dialog.ShowDialog();

            // ShowDialog returns null or false when the dialog is cancelled; only true continues.
            if (result != true)
            {
                return;
            }

            // LoadReport keeps only the UAH expense total, so the USD and EUR totals are computed
            // here from the cached expense list.
            decimal expensesUsd = currentExpenses
                .Where(x => x.Currency == "USD")
                .Sum(x => x.Amount);

            decimal expensesEur = currentExpenses
                .Where(x => x.Currency == "EUR")
                .Sum(x => x.Amount);

            // The workbook is disposed at the end of this using block whether saving succeeds or
            // fails.
            using (XLWorkbook workbook = new XLWorkbook())
            {
                IXLWorksheet summarySheet = workbook.Worksheets.Add("Підсумок");

                // The title cell spans four columns.
                summarySheet.Range(1, 1, 1, 4).Merge();
                summarySheet.Cell(1, 1).Value = "CYRERA - " + currentReportName;
                summarySheet.Cell(1, 1).Style.Font.Bold = true;
                summarySheet.Cell(1, 1).Style.Font.FontSize = 18;

                summarySheet.Cell(2, 1).Value = "Період:";
                summarySheet.Cell(2, 2).Value = currentStartDate.ToString("dd.MM.yyyy") + " - " + currentEndDate.ToString("dd.MM.yyyy");

                summarySheet.Cell(3, 1).Value = "Створено:";
                summarySheet.Cell(3, 2).Value = DateTime.Now.ToString("dd.MM.yyyy HH:mm");

                summarySheet.Cell(5, 1).Value = "Показник";
                summarySheet.Cell(5, 2).Value = "Сума";

                summarySheet.Range(5, 1, 5, 2).Style.Font.Bold = true;
                summarySheet.Range(5, 1, 5, 2).Style.Fill.BackgroundColor = XLColor.LightGray;

                // row holds the next free row. Each entry writes a label and a value and then
                // moves down one row.
                int row = 6;

                summarySheet.Cell(row, 1).Value = "ГОЛОВНЕ";
                summarySheet.Cell(row, 1).Style.Font.Bold = true;
                row++;

                summarySheet.Cell(row, 1).Value = "Продано за період";
                summarySheet.Cell(row, 2).Value = currentTotalSales;
                row++;

                summarySheet.Cell(row, 1).Value = "Чистий прибуток";
                // The highlighted profit is the final result after returns.
                summarySheet.Cell(row, 2).Value = currentFinalResultUah;
                summarySheet.Cell(row, 2).Style.Font.Bold = true;
                summarySheet.Cell(row, 2).Style.Font.FontColor = XLColor.Green;
                row++;

                summarySheet.Cell(row, 1).Value = "Готівка";
                summarySheet.Cell(row, 2).Value = currentCashSales;
                row++;

                summarySheet.Cell(row, 1).Value = "Безготівка / QR";
                summarySheet.Cell(row, 2).Value = currentIbanSales;
                row++;

                summarySheet.Cell(row, 1).Value = "Каса UAH";
                summarySheet.Cell(row, 2).Value = currentCashMovementUah;
                row++;

                summarySheet.Cell(row, 1).Value = "Каса USD";
                summarySheet.Cell(row, 2).Value = currentCashMovementUsd;
                row++;

                summarySheet.Cell(row, 1).Value = "Каса EUR";
                summarySheet.Cell(row, 2).Value = currentCashMovementEur;
                row++;

                summarySheet.Cell(row, 1).Value = "Різниця між змінами UAH";
                summarySheet.Cell(row, 2).Value = currentBetweenDifferenceCash;
                row++;

                summarySheet.Cell(row, 1).Value = "Різниця між змінами USD";
                summarySheet.Cell(row, 2).Value = currentBetweenDifferenceUsd;
                row++;

                summarySheet.Cell(row, 1).Value = "Різниця між змінами EUR";
                summarySheet.Cell(row, 2).Value = currentBetweenDifferenceEur;
                row++;

                // The extra increment leaves one blank row between the two sections.
                row++;

                summarySheet.Cell(row, 1).Value = "ДЕТАЛІ";
                summarySheet.Cell(row, 1).Style.Font.Bold = true;
                row++;

                summarySheet.Cell(row, 1).Value = "Прибуток до витрат і повернень";
                summarySheet.Cell(row, 2).Value = currentTotalProfit;
                row++;

                summarySheet.Cell(row, 1).Value = "Витрати UAH";
                summarySheet.Cell(row, 2).Value = currentExpensesUah;
                row++;

                summarySheet.Cell(row, 1).Value = "Повернення";
                summarySheet.Cell(row, 2).Value = currentReturnsTotal;
                row++;

                summarySheet.Cell(row, 1).Value = "Продажі в борг";
                summarySheet.Cell(row, 2).Value = currentDebtSales;
                row++;

                summarySheet.Cell(row, 1).Value = "Оплати боргів";
                summarySheet.Cell(row, 2).Value = currentDebtPayments;
                row++;

                summarySheet.Cell(row, 1).Value = "Відкриті борги";
                summarySheet.Cell(row, 2).Value = currentOpenDebtsTotal;
                row++;

                summarySheet.Cell(row, 1).Value = "К-сть відкритих боргів";
                summarySheet.Cell(row, 2).Value = currentOpenDebtsCount;
                row++;

                summarySheet.Cell(row, 1).Value = "Обмін USD прийнято";
                summarySheet.Cell(row, 2).Value = currentExchangeUsdReceived;
                row++;

                summarySheet.Cell(row, 1).Value = "Обмін EUR прийнято";
                summarySheet.Cell(row, 2).Value = currentExchangeEurReceived;
                row++;

                summarySheet.Cell(row, 1).Value = "Обмін UAH видано";
                summarySheet.Cell(row, 2).Value = currentExchangeUahIssued;
                row++;

                summarySheet.Cell(row, 1).Value = "Витрати USD";
                summarySheet.Cell(row, 2).Value = expensesUsd;
                row++;

                summarySheet.Cell(row, 1).Value = "Витрати EUR";
                summarySheet.Cell(row, 2).Value = expensesEur;

                // The whole-number format covers column B from row 6 down to the last written row,
                // so every value, including the open debt count, is shown without decimals.
                // Borders start one row higher, at the header in row 5.
                summarySheet.Range(6, 2, row, 2).Style.NumberFormat.Format = "#,##0";
                summarySheet.Range(5, 1, row, 2).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                summarySheet.Range(5, 1, row, 2).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                summarySheet.Columns().AdjustToContents();

                IXLWorksheet cashierSheet = workbook.Worksheets.Add("Касири");

                cashierSheet.Cell(1, 1).Value = "Касир";
                cashierSheet.Cell(1, 2).Value = "Чеків";
                cashierSheet.Cell(1, 3).Value = "Готівка";
                cashierSheet.Cell(1, 4).Value = "IBAN";
                cashierSheet.Cell(1, 5).Value = "Продажі";
                cashierSheet.Cell(1, 6).Value = "Прибуток";

                cashierSheet.Range(1, 1, 1, 6).Style.Font.Bold = true;
                cashierSheet.Range(1, 1, 1, 6).Style.Fill.BackgroundColor = XLColor.LightGray;

                // The same row counter is reused for each sheet and starts under the header.
                row = 2;
                foreach (CashierReportItem item in currentCashiers)
                {
                    cashierSheet.Cell(row, 1).Value = item.CashierName;
                    cashierSheet.Cell(row, 2).Value = item.ReceiptsCount;
                    cashierSheet.Cell(row, 3).Value = item.CashSales;
                    cashierSheet.Cell(row, 4).Value = item.IbanSales;
                    cashierSheet.Cell(row, 5).Value = item.TotalSales;
                    cashierSheet.Cell(row, 6).Value = item.TotalProfit;

                    row++;
                }

                // row is still 2 when there are no cashiers. The guard then skips formatting, so
                // no range ends above the header row.
                if (row > 2)
                {
                    // Only the money columns 3 to 6 get the number format; the receipt count in
                    // column 2 keeps its default format.
                    cashierSheet.Range(2, 3, row - 1, 6).Style.NumberFormat.Format = "#,##0";
                    cashierSheet.Range(1, 1, row - 1, 6).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    cashierSheet.Range(1, 1, row - 1, 6).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                }
                cashierSheet.Columns().AdjustToContents();

                IXLWorksheet itemsSheet = workbook.Worksheets.Add("Продані товари");

                itemsSheet.Cell(1, 1).Value = "Дата";
                itemsSheet.Cell(1, 2).Value = "Касир";
                itemsSheet.Cell(1, 3).Value = "Оплата";
                itemsSheet.Cell(1, 4).Value = "Товар";
                itemsSheet.Cell(1, 5).Value = "Артикль";
                itemsSheet.Cell(1, 6).Value = "К-сть";
                itemsSheet.Cell(1, 7).Value = "Закупка";
                itemsSheet.Cell(1, 8).Value = "Продаж";
                itemsSheet.Cell(1, 9).Value = "Прибуток";
                itemsSheet.Cell(1, 10).Value = "Сума продажу";

                itemsSheet.Range(1, 1, 1, 10).Style.Font.Bold = true;
                itemsSheet.Range(1, 1, 1, 10).Style.Fill.BackgroundColor = XLColor.LightGray;

                row = 2;
                foreach (ReportItem item in currentItems)
                {
                    itemsSheet.Cell(row, 1).Value = item.Date;
                    itemsSheet.Cell(row, 2).Value = item.CashierName;
                    itemsSheet.Cell(row, 3).Value = item.PaymentMethod;
                    itemsSheet.Cell(row, 4).Value = item.ProductName;
                    itemsSheet.Cell(row, 5).Value = item.Article;
                    itemsSheet.Cell(row, 6).Value = item.Quantity;
                    itemsSheet.Cell(row, 7).Value = item.BuyPrice;
                    itemsSheet.Cell(row, 8).Value = item.SellPrice;
                    itemsSheet.Cell(row, 9).Value = item.Profit;
                    itemsSheet.Cell(row, 10).Value = item.Total;

                    row++;
                }

                if (row > 2)
                {
                    // Buy price, sell price, profit and total get the number format. The quantity
                    // in column 6 keeps its default format, so fractional quantities still show
                    // their decimals.
                    itemsSheet.Range(2, 7, row - 1, 10).Style.NumberFormat.Format = "#,##0";
                    itemsSheet.Range(1, 1, row - 1, 10).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    itemsSheet.Range(1, 1, row - 1, 10).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    // The autofilter spans the header and all data rows.
                    itemsSheet.Range(1, 1, row - 1, 10).SetAutoFilter();
                }

                itemsSheet.Columns().AdjustToContents();

                IXLWorksheet expensesSheet = workbook.Worksheets.Add("Витрати");

                expensesSheet.Cell(1, 1).Value = "Дата";
                expensesSheet.Cell(1, 2).Value = "Постачальник";
                expensesSheet.Cell(1, 3).Value = "Опис";
                expensesSheet.Cell(1, 4).Value = "Сума";
                expensesSheet.Cell(1, 5).Value = "Валюта";

                expensesSheet.Range(1, 1, 1, 5).Style.Font.Bold = true;
                expensesSheet.Range(1, 1, 1, 5).Style.Fill.BackgroundColor = XLColor.LightGray;

                row = 2;
                foreach (ExpenseReportItem item in currentExpenses)
                {
                    expensesSheet.Cell(row, 1).Value = item.Date;
                    expensesSheet.Cell(row, 2).Value = item.SupplierName;
                    expensesSheet.Cell(row, 3).Value = item.Description;
                    expensesSheet.Cell(row, 4).Value = item.Amount;
                    expensesSheet.Cell(row, 5).Value = item.Currency;

                    row++;
                }

                if (row > 2)
                {
                    // Only the amount column is formatted. The currency code sits in its own
                    // column, so amounts in different currencies appear side by side.
                    expensesSheet.Range(2, 4, row - 1, 4).Style.NumberFormat.Format = "#,##0";
                    expensesSheet.Range(1, 1, row - 1, 5).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    expensesSheet.Range(1, 1, row - 1, 5).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    expensesSheet.Range(1, 1, row - 1, 5).SetAutoFilter();
                }

                expensesSheet.Columns().AdjustToContents();

                IXLWorksheet returnsSheet = workbook.Worksheets.Add("Повернення");

                returnsSheet.Cell(1, 1).Value = "Дата";
                returnsSheet.Cell(1, 2).Value = "Касир";
                returnsSheet.Cell(1, 3).Value = "Товар";
                returnsSheet.Cell(1, 4).Value = "Артикль";
                returnsSheet.Cell(1, 5).Value = "К-сть";
                returnsSheet.Cell(1, 6).Value = "Од.";
                returnsSheet.Cell(1, 7).Value = "Ціна";
                returnsSheet.Cell(1, 8).Value = "Сума";

                returnsSheet.Range(1, 1, 1, 8).Style.Font.Bold = true;
                returnsSheet.Range(1, 1, 1, 8).Style.Fill.BackgroundColor = XLColor.LightGray;

                row = 2;
                foreach (ReturnReportItem item in currentReturns)
                {
                    returnsSheet.Cell(row, 1).Value = item.Date;
                    returnsSheet.Cell(row, 2).Value = item.CashierName;
                    returnsSheet.Cell(row, 3).Value = item.ProductName;
                    returnsSheet.Cell(row, 4).Value = item.Article;
                    returnsSheet.Cell(row, 5).Value = item.Quantity;
                    returnsSheet.Cell(row, 6).Value = item.Unit;
                    returnsSheet.Cell(row, 7).Value = item.SellPrice;
                    returnsSheet.Cell(row, 8).Value = item.Total;

                    row++;
                }

                if (row > 2)
                {
                    // Price and total are formatted; quantity and unit keep their default format.
                    returnsSheet.Range(2, 7, row - 1, 8).Style.NumberFormat.Format = "#,##0";
                    returnsSheet.Range(1, 1, row - 1, 8).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    returnsSheet.Range(1, 1, row - 1, 8).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    returnsSheet.Range(1, 1, row - 1, 8).SetAutoFilter();
                }

                returnsSheet.Columns().AdjustToContents();

                IXLWorksheet cashSheet = workbook.Worksheets.Add("Гроші в касі");

                // Fixed layout: net movement in rows 3 to 5, the exchange block in rows 8 to 11,
                // and the operations table with its header at row 14 and data from row 15.
                cashSheet.Cell(1, 1).Value = "Рух грошей у касі";
                cashSheet.Cell(1, 1).Style.Font.Bold = true;
                cashSheet.Cell(1, 1).Style.Font.FontSize = 16;

                cashSheet.Cell(3, 1).Value = "UAH";
                cashSheet.Cell(3, 2).Value = currentCashMovementUah;
                cashSheet.Cell(4, 1).Value = "USD";
                cashSheet.Cell(4, 2).Value = currentCashMovementUsd;
                cashSheet.Cell(5, 1).Value = "EUR";
                cashSheet.Cell(5, 2).Value = currentCashMovementEur;

                cashSheet.Range(3, 1, 5, 2).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                cashSheet.Range(3, 1, 5, 2).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                cashSheet.Range(3, 1, 5, 1).Style.Font.Bold = true;
                cashSheet.Range(3, 2, 5, 2).Style.NumberFormat.Format = "#,##0";

                cashSheet.Cell(7, 1).Value = "Обмін валют";
                cashSheet.Cell(7, 1).Style.Font.Bold = true;

                cashSheet.Cell(8, 1).Value = "USD прийнято";
                cashSheet.Cell(8, 2).Value = currentExchangeUsdReceived;
                cashSheet.Cell(9, 1).Value = "EUR прийнято";
                cashSheet.Cell(9, 2).Value = currentExchangeEurReceived;
                cashSheet.Cell(10, 1).Value = "UAH видано";
                cashSheet.Cell(10, 2).Value = currentExchangeUahIssued;
                cashSheet.Cell(11, 1).Value = "К-сть обмінів";
                cashSheet.Cell(11, 2).Value = currentExchangeCount;

                cashSheet.Range(8, 1, 11, 2).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                cashSheet.Range(8, 1, 11, 2).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                cashSheet.Range(8, 1, 11, 1).Style.Font.Bold = true;
                // Only rows 8 to 10 hold money; the exchange count on row 11 keeps its default
                // format.
                cashSheet.Range(8, 2, 10, 2).Style.NumberFormat.Format = "#,##0";

                // The operations table header row.
                row = 14;

                cashSheet.Cell(row, 1).Value = "Дата";
                cashSheet.Cell(row, 2).Value = "Касир";
                cashSheet.Cell(row, 3).Value = "Операція";
                cashSheet.Cell(row, 4).Value = "Валюта";
                cashSheet.Cell(row, 5).Value = "Сума";
                cashSheet.Cell(row, 6).Value = "Еквівалент UAH";
                cashSheet.Cell(row, 7).Value = "Постачальник";
                cashSheet.Cell(row, 8).Value = "Опис";

                cashSheet.Range(row, 1, row, 8).Style.Font.Bold = true;
                cashSheet.Range(row, 1, row, 8).Style.Fill.BackgroundColor = XLColor.LightGray;

                row++;
                foreach (CashOperationReportItem item in currentCashOperations)
                {
                    cashSheet.Cell(row, 1).Value = item.Date;
                    cashSheet.Cell(row, 2).Value = item.CashierName;
                    cashSheet.Cell(row, 3).Value = item.OperationType;
                    cashSheet.Cell(row, 4).Value = item.Currency;
                    cashSheet.Cell(row, 5).Value = item.Amount;
                    cashSheet.Cell(row, 6).Value = item.AmountUah;
                    cashSheet.Cell(row, 7).Value = item.SupplierName;
                    cashSheet.Cell(row, 8).Value = item.Description;
                    row++;
                }

                // Data starts at row 15, so row greater than 15 means at least one operation was
                // written.
                if (row > 15)
                {
                    // Formats the original amount and its UAH equivalent.
                    cashSheet.Range(15, 5, row - 1, 6).Style.NumberFormat.Format = "#,##0";
                    cashSheet.Range(14, 1, row - 1, 8).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    cashSheet.Range(14, 1, row - 1, 8).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    cashSheet.Range(14, 1, row - 1, 8).SetAutoFilter();
                }

                cashSheet.Columns().AdjustToContents();

                IXLWorksheet shiftSheet = workbook.Worksheets.Add("Зміни касирів");

                shiftSheet.Cell(1, 1).Value = "Відкрито";
                shiftSheet.Cell(1, 2).Value = "Закрито";
                shiftSheet.Cell(1, 3).Value = "Касир";
                shiftSheet.Cell(1, 4).Value = "Старт UAH";
                shiftSheet.Cell(1, 5).Value = "Старт USD";
                shiftSheet.Cell(1, 6).Value = "Старт EUR";
                shiftSheet.Cell(1, 7).Value = "Кінець UAH";
                shiftSheet.Cell(1, 8).Value = "Кінець USD";
                shiftSheet.Cell(1, 9).Value = "Кінець EUR";
                shiftSheet.Cell(1, 10).Value = "Продажі готівка";
                shiftSheet.Cell(1, 11).Value = "Продажі IBAN";
                shiftSheet.Cell(1, 12).Value = "Продажі всього";
                shiftSheet.Cell(1, 13).Value = "Чеків";
                shiftSheet.Cell(1, 14).Value = "Різниця між змінами UAH";
                shiftSheet.Cell(1, 15).Value = "Різниця між змінами USD";
                shiftSheet.Cell(1, 16).Value = "Різниця між змінами EUR";
                shiftSheet.Cell(1, 17).Value = "Статус";

                shiftSheet.Range(1, 1, 1, 17).Style.Font.Bold = true;
                shiftSheet.Range(1, 1, 1, 17).Style.Fill.BackgroundColor = XLColor.LightGray;

                row = 2;
                foreach (CashShiftReportItem item in currentCashShifts)
                {
                    shiftSheet.Cell(row, 1).Value = item.OpenedAt;
                    shiftSheet.Cell(row, 2).Value = item.ClosedAt;
                    shiftSheet.Cell(row, 3).Value = item.CashierName;
                    shiftSheet.Cell(row, 4).Value = item.OpeningCash;
                    shiftSheet.Cell(row, 5).Value = item.OpeningUsd;
                    shiftSheet.Cell(row, 6).Value = item.OpeningEur;
                    shiftSheet.Cell(row, 7).Value = item.ClosingCash;
                    shiftSheet.Cell(row, 8).Value = item.ClosingUsd;
                    shiftSheet.Cell(row, 9).Value = item.ClosingEur;
                    shiftSheet.Cell(row, 10).Value = item.TotalCash;
                    shiftSheet.Cell(row, 11).Value = item.TotalIban;
                    shiftSheet.Cell(row, 12).Value = item.TotalSales;
                    shiftSheet.Cell(row, 13).Value = item.ReceiptsCount;
                    shiftSheet.Cell(row, 14).Value = item.BetweenShiftDifferenceCash;
                    shiftSheet.Cell(row, 15).Value = item.BetweenShiftDifferenceUsd;
                    shiftSheet.Cell(row, 16).Value = item.BetweenShiftDifferenceEur;
                    // Status comes from the IsOpen flag, while the closed-at column came from the
                    // ClosedAt null check, so the two columns are filled independently.
                    shiftSheet.Cell(row, 17).Value = item.IsOpen ? "Відкрита" : "Закрита";

                    row++;
                }

                if (row > 2)
                {
                    // Two ranges cover the money columns and skip the receipt count in column 13
                    // and the status in column 17.
                    shiftSheet.Range(2, 4, row - 1, 12).Style.NumberFormat.Format = "#,##0";
                    shiftSheet.Range(2, 14, row - 1, 16).Style.NumberFormat.Format = "#,##0";
                    shiftSheet.Range(1, 1, row - 1, 17).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    shiftSheet.Range(1, 1, row - 1, 17).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    shiftSheet.Range(1, 1, row - 1, 17).SetAutoFilter();
                }

                shiftSheet.Columns().AdjustToContents();

                // A file still open in a spreadsheet program cannot be written over.
                try
                {
                    workbook.SaveAs(dialog.FileName);
                }
                catch (IOException ex)
                {
                    // Only IOException is caught here. The return skips the success message, and
                    // the using block still disposes the workbook.
                    MessageBox.Show("Не вдалося зберегти Excel файл.\n\n" + ex.Message);
                    return;
                }
            }

            // Reached only after SaveAs has returned without an exception.
            MessageBox.Show("Excel звіт збережено");
        }

        private void ExportPdf_Click(object sender, RoutedEventArgs e)
        {
            // Same naming scheme as the Excel export.
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "PDF File|*.pdf";
            dialog.FileName =
                "Cyrera_" +
                currentReportName.Replace(" ", "_") +
                "_" +
                currentStartDate.ToString("dd_MM_yyyy") +
                "_" +
                currentEndDate.ToString("dd_MM_yyyy");

            bool? result = dialog.ShowDialog();

            if (result != true)
            {
                return;
            }

            // Used for the line that closes the expenses section; the summary cell shows only the
            // UAH total.
            decimal expensesUsd = currentExpenses
                .Where(x => x.Currency == "USD")
                .Sum(x => x.Amount);

            decimal expensesEur = currentExpenses
                .Where(x => x.Currency == "EUR")
                .Sum(x => x.Amount);

            // Sets the QuestPDF license type globally before the document is built, on every
            // export.
            QuestPDF.Settings.License = LicenseType.Community;

            Document.Create(container =>
            {
                // A single page definition. Content flows onto as many A4 pages as needed, and the
                // header and footer appear on each page.
                container.Page(page =>
                {
                    // The margin is 25 points on every side.
                    page.Margin(25);
                    page.Size(PageSizes.A4);

                    page.Header().Column(header =>
                    {
                        header.Item().Text("CYRERA").FontSize(24).Bold();

                        header.Item().Text(currentReportName)
                            .FontSize(16)
                            .Bold();

                        header.Item().Text("Період: " + currentStartDate.ToString("dd.MM.yyyy") + " - " + currentEndDate.ToString("dd.MM.yyyy"))
                            .FontSize(10);

                        header.Item().Text("Створено: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"))
                            .FontSize(9);
                    });

                    // Each section title and table is a column item, with 12 points between items.
                    page.Content().PaddingTop(15).Column(col =>
                    {
                        col.Spacing(12);

                        col.Item().Text("ПІДСУМОК").FontSize(14).Bold();

                        // Three equal columns and nine cells, so the summary fills three rows of
                        // three, placed left to right.
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                            });

                            // Green only when all three between-shift differences are zero; the
                            // color is used only for the "Між змінами" cell.
                            string profitColor = currentBetweenDifferenceCash == 0 && currentBetweenDifferenceUsd == 0 && currentBetweenDifferenceEur == 0
                                ? Colors.Green.Darken2
                                : Colors.Red.Darken2;

                            AddSummaryCell(table, "Продано за період", Money(currentTotalSales), Colors.Blue.Lighten5, Colors.Blue.Darken3);
                            AddSummaryCell(table, "Чистий прибуток", Money(currentFinalResultUah), Colors.Green.Lighten5, Colors.Green.Darken3);
                            AddSummaryCell(table, "Готівка", Money(currentCashSales), Colors.Orange.Lighten5, Colors.Orange.Darken3);
                            AddSummaryCell(table, "Безготівка / QR", Money(currentIbanSales), Colors.Blue.Lighten5, Colors.Blue.Darken2);
                            // "Витрати" shows the UAH expense total only.
                            AddSummaryCell(table, "Витрати", Money(currentExpensesUah), Colors.Red.Lighten5, Colors.Red.Darken2);
                            AddSummaryCell(table, "Повернення", Money(currentReturnsTotal), Colors.Purple.Lighten5, Colors.Purple.Darken2);
                            // The count of open debt records and their remaining total in one
                            // cell.
                            AddSummaryCell(table, "Борги", "відкрито " + currentOpenDebtsCount + " / " + Money(currentOpenDebtsTotal), Colors.Orange.Lighten5, Colors.Orange.Darken4);
                            AddSummaryCell(table, "Рух каси", Money(currentCashMovementUah) + " | " + Money(currentCashMovementUsd, "USD") + " | " + Money(currentCashMovementEur, "EUR"), Colors.Grey.Lighten4, Colors.Grey.Darken3);
                            AddSummaryCell(table, "Між змінами", Money(currentBetweenDifferenceCash) + " | " + Money(currentBetweenDifferenceUsd, "USD") + " | " + Money(currentBetweenDifferenceEur, "EUR"), Colors.Grey.Lighten4, profitColor);
                        });

                        col.Item().Text("ЗВІТ ПО КАСИРАХ").FontSize(14).Bold();

                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // The cashier column is twice as wide as each of the other five.
                                columns.RelativeColumn(2);
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                            });

                            table.Header(header =>
                            {
                                AddHeaderCell(header, "Касир");
                                AddHeaderCell(header, "Чеків");
                                AddHeaderCell(header, "Готівка");
                                AddHeaderCell(header, "IBAN");
                                AddHeaderCell(header, "Продажі");
                                AddHeaderCell(header, "Прибуток");
                            });

                            // Six cells per cashier, matching the six columns. The table places
                            // cells row by row, so a missing or extra call would shift every
                            // following row.
                            foreach (CashierReportItem item in currentCashiers)
                            {
                                AddTextCell(table, item.CashierName);
                                AddTextCell(table, item.ReceiptsCount.ToString());
                                AddMoneyCell(table, item.CashSales, Colors.Orange.Darken3);
                                AddMoneyCell(table, item.IbanSales, Colors.Blue.Darken2);
                                AddMoneyCell(table, item.TotalSales, Colors.Black);
                                AddMoneyCell(table, item.TotalProfit, Colors.Green.Darken2);
                            }
                        });

                        col.Item().Text("ЗМІНИ КАСИРІВ").FontSize(14).Bold();

                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // Constant widths are in points. This table shows only the UAH
                                // opening and closing cash of each shift.
                                columns.ConstantColumn(70);
                                columns.ConstantColumn(70);
                                columns.RelativeColumn();
                                columns.ConstantColumn(50);
                                columns.ConstantColumn(50);
                                columns.ConstantColumn(50);
                                columns.ConstantColumn(45);
                            });

                            table.Header(header =>
                            {
                                AddHeaderCell(header, "Відкрито");
                                AddHeaderCell(header, "Закрито");
                                AddHeaderCell(header, "Касир");
                                AddHeaderCell(header, "Старт UAH");
                                AddHeaderCell(header, "Кінець UAH");
                                AddHeaderCell(header, "Продажі");
                                AddHeaderCell(header, "Чеків");
                            });

                            foreach (CashShiftReportItem item in currentCashShifts)
                            {
                                AddTextCell(table, item.OpenedAt);
                                AddTextCell(table, item.ClosedAt);
                                // Cashier names are cut to 18 characters to fit the relative
                                // column.
                                AddTextCell(table, ShortText(item.CashierName, 18));
                                // No color is passed, so AddMoneyCell draws negative amounts in
                                // red and others in black.
                                AddMoneyCell(table, item.OpeningCash);
                                AddMoneyCell(table, item.ClosingCash);
                                AddMoneyCell(table, item.TotalSales);
                                AddTextCell(table, item.ReceiptsCount.ToString());
                            }
                        });

                        col.Item().Text("РУХ ГРОШЕЙ У КАСІ").FontSize(14).Bold();

                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                            });

                            // One row of three cells with the net movement per currency.
                            AddSummaryCell(table, "Гривні", Money(currentCashMovementUah), Colors.Orange.Lighten5, Colors.Orange.Darken3);
                            AddSummaryCell(table, "Долари", Money(currentCashMovementUsd, "USD"), Colors.Green.Lighten5, Colors.Green.Darken3);
                            AddSummaryCell(table, "Євро", Money(currentCashMovementEur, "EUR"), Colors.Teal.Lighten5, Colors.Teal.Darken3);
                        });

                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(70);
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                                columns.ConstantColumn(45);
                                columns.ConstantColumn(55);
                                columns.RelativeColumn(2);
                            });

                            table.Header(header =>
                            {
                                AddHeaderCell(header, "Дата");
                                AddHeaderCell(header, "Касир");
                                AddHeaderCell(header, "Операція");
                                AddHeaderCell(header, "Вал.");
                                AddHeaderCell(header, "Сума");
                                AddHeaderCell(header, "Опис");
                            });

                            // Only the first 80 operations are listed, and these are the newest
                            // because the list is sorted newest first. The note below appears when
                            // more exist.
                            foreach (CashOperationReportItem item in currentCashOperations.Take(80))
                            {
                                AddTextCell(table, item.Date);
                                AddTextCell(table, ShortText(item.CashierName, 18));
                                AddTextCell(table, ShortText(item.OperationType, 22));
                                AddTextCell(table, item.Currency);
                                AddMoneyCell(table, item.Amount);
                                AddTextCell(table, ShortText(item.Description, 35));
                            }
                        });

                        // The full list is always in the Excel export, which has no such limit.
                        if (currentCashOperations.Count > 80)
                        {
                            col.Item()
                                .Text("Показано перші 80 операцій. Повний список дивись в Excel.")
                                .FontSize(9)
                                .Italic();
                        }

                        col.Item().Text("ПОВЕРНЕННЯ ТОВАРІВ").FontSize(14).Bold();

                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(70);
                                columns.RelativeColumn();
                                columns.RelativeColumn(2);
                                columns.ConstantColumn(35);
                                columns.ConstantColumn(55);
                            });

                            table.Header(header =>
                            {
                                AddHeaderCell(header, "Дата");
                                AddHeaderCell(header, "Касир");
                                AddHeaderCell(header, "Товар");
                                AddHeaderCell(header, "К-сть");
                                AddHeaderCell(header, "Сума");
                            });

                            // Same rule as the operations table, with a limit of 60 returns.
                            foreach (ReturnReportItem item in currentReturns.Take(60))
                            {
                                AddTextCell(table, item.Date);
                                AddTextCell(table, ShortText(item.CashierName, 18));
                                AddTextCell(table, ShortText(item.ProductName, 35));
                                AddTextCell(table, item.Quantity.ToString());
                                AddMoneyCell(table, item.Total);
                            }
                        });

                        if (currentReturns.Count > 60)
                        {
                            col.Item()
                                .Text("Показано перші 60 повернень. Повний список дивись в Excel.")
                                .FontSize(9)
                                .Italic();
                        }

                        col.Item().Text("ПРОДАНІ ТОВАРИ").FontSize(14).Bold();

                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(65);
                                columns.RelativeColumn();
                                columns.RelativeColumn(2);
                                columns.ConstantColumn(35);
                                columns.ConstantColumn(55);
                                columns.ConstantColumn(55);
                            });

                            table.Header(header =>
                            {
                                AddHeaderCell(header, "Дата");
                                AddHeaderCell(header, "Касир");
                                AddHeaderCell(header, "Товар");
                                AddHeaderCell(header, "К-сть");
                                AddHeaderCell(header, "Сума");
                                AddHeaderCell(header, "Прибуток");
                            });

                            // Every sold item is listed with no limit, so a long period can
                            // produce many pages.
                            foreach (ReportItem item in currentItems)
                            {
                                AddTextCell(table, item.Date);
                                // Unlike the other tables, the cashier name is not shortened here.
                                AddTextCell(table, item.CashierName);
                                AddTextCell(table, ShortText(item.ProductName, 38));
                                AddTextCell(table, item.Quantity.ToString());
                                AddMoneyCell(table, item.Total);
                                AddMoneyCell(table, item.Profit);
                            }
                        });

                        col.Item().Text("ВИТРАТИ").FontSize(14).Bold();

                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(70);
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                                columns.ConstantColumn(60);
                                columns.ConstantColumn(45);
                            });

                            table.Header(header =>
                            {
                                AddHeaderCell(header, "Дата");
                                AddHeaderCell(header, "Постачальник");
                                AddHeaderCell(header, "Опис");
                                AddHeaderCell(header, "Сума");
                                AddHeaderCell(header, "Вал.");
                            });

                            // All expenses in every currency. Amounts are printed without a
                            // suffix; the currency sits in its own column.
                            foreach (ExpenseReportItem item in currentExpenses)
                            {
                                AddTextCell(table, item.Date);
                                AddTextCell(table, ShortText(item.SupplierName, 24));
                                AddTextCell(table, ShortText(item.Description, 30));
                                AddMoneyCell(table, item.Amount);
                                AddTextCell(table, item.Currency);
                            }
                        });

                        // Totals of the USD and EUR expenses, which the UAH-only summary cell
                        // leaves out.
                        col.Item().PaddingTop(5)
                            .Text("Витрати USD: " + Money(expensesUsd, "USD") + " | Витрати EUR: " + Money(expensesEur, "EUR"))
                            .FontSize(10)
                            .Bold();
                    });

                    // A centered footer in the form "Сторінка X з Y", filled in by QuestPDF on
                    // every page.
                    page.Footer()
                        .AlignCenter()
                        .Text(text =>
                        {
                            text.Span("Сторінка ");
                            text.CurrentPageNumber();
                            text.Span(" з ");
                            text.TotalPages();
                        });
                });
            })
            .GeneratePdf(dialog.FileName);

            // Shown after GeneratePdf has returned.
            MessageBox.Show("PDF звіт збережено");
        }

        /// <summary>
        /// Empty color strings fall back to a white background and a black value. The title is
        /// drawn small and grey, with the value under it, larger and bold.
        /// </summary>
        private static void AddSummaryCell(TableDescriptor table, string title, string value, string backgroundColor = "", string valueColor = "")
        {
            if (string.IsNullOrWhiteSpace(backgroundColor))
            {
                backgroundColor = Colors.White;
            }

            if (string.IsNullOrWhiteSpace(valueColor))
            {
                valueColor = Colors.Black;
            }

            table.Cell()
                .Background(backgroundColor)
                .Border(1)
                .BorderColor(Colors.Grey.Lighten2)
                .Padding(7)
                .Column(col =>
                {
                    col.Item().Text(title).FontSize(9).FontColor(Colors.Grey.Darken2);
                    col.Item().Text(value).FontSize(14).Bold().FontColor(valueColor);
                });
        }

        /// <summary>
        /// Takes the header descriptor, so it is called only inside table.Header; QuestPDF repeats
        /// those cells at the top of each page the table spans.
        /// </summary>
        private static void AddHeaderCell(TableCellDescriptor cell, string text)
        {
            cell
                .Cell()
                .Background(Colors.Grey.Lighten3)
                .Border(1)
                .BorderColor(Colors.Grey.Lighten1)
                .Padding(4)
                .Text(text)
                .Bold()
                .FontSize(8);
        }

        /// <summary>
        /// Cells are added in order and the table places them row by row, so each row needs as many
        /// calls as the table has columns.
        /// </summary>
        private static void AddTextCell(TableDescriptor table, string text)
        {
            table
                .Cell()
                .Border(1)
                .BorderColor(Colors.Grey.Lighten2)
                .Padding(3)
                .Text(text)
                .FontSize(8);
        }

        /// <summary>
        /// Without a color, negative amounts are red and others black. An explicit color wins even
        /// for negative amounts, so a profit of -200 passed with green stays green.
        /// </summary>
        private static void AddMoneyCell(TableDescriptor table, decimal amount, string textColor = "")
        {
            if (string.IsNullOrWhiteSpace(textColor))
            {
                textColor = amount < 0 ? Colors.Red.Darken2 : Colors.Black;
            }

            table
                .Cell()
                .Border(1)
                .BorderColor(Colors.Grey.Lighten2)
                .Padding(3)
                .AlignRight()
                .Text(MoneyValue(amount))
                .FontSize(8)
                .FontColor(textColor);
        }

        /// <summary>
        /// Same rounding and grouping as Money but with no currency suffix: -1234.5 becomes -1 235.
        /// </summary>
        private static string MoneyValue(decimal amount)
        {
            decimal rounded = Math.Round(amount, 0, MidpointRounding.AwayFromZero);

            return rounded.ToString("N0", new CultureInfo("uk-UA"));
        }

        /// <summary>
        /// Returns an empty string for null or blank text. Longer text is cut to exactly maxLength
        /// characters, the last three being dots: a 25-character name with a limit of 18 keeps 15
        /// characters and adds "...". maxLength must be at least 3 for Substring; callers pass 18
        /// to 38.
        /// </summary>
        private static string ShortText(string text, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            // The text is trimmed before it is measured, so trailing spaces never cause a cut.
            text = text.Trim();

            if (text.Length <= maxLength)
            {
                return text;
            }

            return text.Substring(0, maxLength - 3) + "...";
        }

        private static bool HasText(string text, string value)
        {
            // Null or blank text never matches. The search value is lowered too, so callers may
            // pass it in any case.
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // A case-insensitive substring test. "Оплата IBAN" matches "iban" because both sides
            // are lowered with invariant rules.
            return text.ToLowerInvariant().Contains(value.ToLowerInvariant());
        }

        /// <summary>
        /// "Безготівка" also contains "готів", so cashless methods are left out.
        /// </summary>
        private static bool IsCashPayment(string paymentMethod)
        {
            // Other words may appear next to "готів": a method containing both "готів" and "борг"
            // counts as cash here and as debt in IsDebtPayment.
            return HasText(paymentMethod, "готів") && !HasText(paymentMethod, "безгот");
        }

        private static bool IsCashWithReceiptPayment(string paymentMethod)
        {
            // "Готівка з чеком" passes. "Готівка без чека" fails because it contains "без", and it
            // is counted by the method below instead.
            return
                IsCashPayment(paymentMethod) &&
                HasText(paymentMethod, "чек") &&
                !HasText(paymentMethod, "без");
        }

        private static bool IsCashWithoutReceiptPayment(string paymentMethod)
        {
            // Needs both "без" and "чек": "Готівка без чека" matches because "чека" contains
            // "чек". Cash methods with neither word match neither this method nor the one above.
            return
                IsCashPayment(paymentMethod) &&
                HasText(paymentMethod, "без") &&
                HasText(paymentMethod, "чек");
        }

        private static bool IsCashlessPayment(string paymentMethod)
        {
            // Matches any method containing "безгот", "iban" or "карт", so card payments count as
            // cashless.
            return
                HasText(paymentMethod, "безгот") ||
                HasText(paymentMethod, "iban") ||
                HasText(paymentMethod, "карт");
        }

        private static bool IsQrPayment(string paymentMethod)
        {
            // "iban" appears in both this test and IsCashlessPayment, so an IBAN sale adds to
            // currentQrSales as well as to the combined cashless/QR total.
            return HasText(paymentMethod, "qr") || HasText(paymentMethod, "iban");
        }

        private static bool IsDebtPayment(string paymentMethod)
        {
            // A plain substring test: any method mentioning "борг" counts as a debt sale.
            return HasText(paymentMethod, "борг");
        }

        private static bool IsExchangeOperation(string operationType)
        {
            // "облік валюти" contains "валют", so in effect any type containing "обмін" or "валют"
            // matches. A null or blank type never matches.
            return
                HasText(operationType, "обмін") ||
                HasText(operationType, "облік валюти") ||
                HasText(operationType, "валют");
        }
    }
}
