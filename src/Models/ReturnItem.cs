/*
 * Plain record of one returned product line. It holds a copy of the product's name, article and
 * barcode, quantity, unit price and total, optional links to the original Sale and SaleItem, and
 * the fiscal return details. The fiscal return details are fields whose names start with
 * FiscalReturn, together with FiscalProvider and IsFiscalReturn.
 */
using System;

namespace Cyrera.Models
{
    public class ReturnItem
    {
        public int Id { get; set; }

        public int ProductId { get; set; }

        public string ProductName { get; set; } = "";

        public string Article { get; set; } = "";

        public string Barcode { get; set; } = "";

        public string Unit { get; set; } = "шт";

        /// <summary>
        /// An int, so a return is counted in whole units whatever Unit says.
        /// </summary>
        public int Quantity { get; set; }

        public decimal SellPrice { get; set; }

        /// <summary>
        /// Stored as its own value and not computed here from Quantity times SellPrice; for
        /// example, 2 × 150.50 gives 301.00 only if the caller sets it that way.
        /// </summary>
        public decimal Total { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public string CashierName { get; set; } = "Олена";

        public string ReceiptNumber { get; set; } = "";

        public string PaymentMethod { get; set; } = "";

        public int? SaleId { get; set; }

        public int? SaleItemId { get; set; }

        public bool IsFiscalReturn { get; set; }

        public string FiscalProvider { get; set; } = "";

        public string FiscalReturnReceiptId { get; set; } = "";

        public string FiscalReturnNumber { get; set; } = "";

        public string FiscalReturnQrUrl { get; set; } = "";

        public DateTime? FiscalReturnedAt { get; set; }

        public string FiscalReturnStatus { get; set; } = "";

        public string FiscalReturnError { get; set; } = "";
    }
}
