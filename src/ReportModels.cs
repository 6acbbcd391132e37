/*
 * Plain data rows for report grids and exports, with no logic of their own. Dates and times are
 * kept as ready-formatted strings, and string properties start as empty strings rather than null.
 * Every amount and total is stored as given, so whatever fills a row must keep related fields
 * consistent.
 */
namespace Cyrera
{
    /// <summary>
    /// One sold receipt line. Profit and Total are set by whoever builds the row; nothing here
    /// derives them from BuyPrice, SellPrice or Quantity.
    /// </summary>
    public class ReportItem
    {
        public string Date { get; set; } = "";
        public string CashierName { get; set; } = "";
        public string PaymentMethod { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Article { get; set; } = "";
        public int Quantity { get; set; }
        public decimal BuyPrice { get; set; }
        public decimal SellPrice { get; set; }
        public decimal Profit { get; set; }
        public decimal Total { get; set; }
    }

    /// <summary>
    /// Summary of one cash shift, with opening and closing balances in three currencies and the
    /// shift's sales split into cash and IBAN.
    /// </summary>
    public class CashShiftReportItem
    {
        public string OpenedAt { get; set; } = "";
        public string ClosedAt { get; set; } = "";
        public string CashierName { get; set; } = "";

        public decimal OpeningCash { get; set; }
        public decimal OpeningUsd { get; set; }
        public decimal OpeningEur { get; set; }

        public decimal ClosingCash { get; set; }
        public decimal ClosingUsd { get; set; }
        public decimal ClosingEur { get; set; }

        /// <summary>
        /// Each difference is a separate stored value per currency; nothing here computes it from
        /// the opening and closing fields.
        /// </summary>
        public decimal BetweenShiftDifferenceCash { get; set; }
        public decimal BetweenShiftDifferenceUsd { get; set; }
        public decimal BetweenShiftDifferenceEur { get; set; }

        public decimal TotalCash { get; set; }
        public decimal TotalIban { get; set; }
        public decimal TotalSales { get; set; }
        public int ReceiptsCount { get; set; }
        /// <summary>
        /// An open shift may have no closing time yet, so ClosedAt can stay an empty string.
        /// </summary>
        public bool IsOpen { get; set; }
    }

    /// <summary>
    /// One cash movement with its original currency and amount, plus the rate and the amount
    /// converted to hryvnia. Return operations made in ReturnWindow have a negative Amount and a
    /// rate of 1.
    /// </summary>
    public class CashOperationReportItem
    {
        public string Date { get; set; } = "";
        public string CashierName { get; set; } = "";
        /// <summary>
        /// Ties related movements together. ReturnWindow fills it as RETURN-&lt;return id&gt;.
        /// </summary>
        public string OperationGroupId { get; set; } = "";
        public string OperationType { get; set; } = "";
        public string Currency { get; set; } = "";
        public decimal Amount { get; set; }
        public decimal ExchangeRateToUah { get; set; }
        public decimal AmountUah { get; set; }
        public string SupplierName { get; set; } = "";
        public string Description { get; set; } = "";
    }

    /// <summary>
    /// Per-cashier totals, with sales split into cash and IBAN.
    /// </summary>
    public class CashierReportItem
    {
        public string CashierName { get; set; } = "";
        public int ReceiptsCount { get; set; }
        public decimal CashSales { get; set; }
        public decimal IbanSales { get; set; }
        public decimal TotalSales { get; set; }
        public decimal TotalProfit { get; set; }
    }

    /// <summary>
    /// One returned product line.
    /// </summary>
    public class ReturnReportItem
    {
        public string Date { get; set; } = "";
        public string CashierName { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Article { get; set; } = "";
        public string Unit { get; set; } = "";
        public int Quantity { get; set; }
        public decimal SellPrice { get; set; }
        public decimal Total { get; set; }
    }

    /// <summary>
    /// One expense paid to a supplier, in the given currency.
    /// </summary>
    public class ExpenseReportItem
    {
        public string Date { get; set; } = "";
        public string SupplierName { get; set; } = "";
        public string Description { get; set; } = "";
        public string Currency { get; set; } = "";
        public decimal Amount { get; set; }
    }
}
