/*
 * Plain record of one logged Prro action. It stores the action, its resulting status, a success
 * flag, and message or error text. SaleId, ReturnItemId and CashShiftId are all nullable, so an
 * entry can point at any one of them or at none.
 */
using System;

namespace Cyrera.Models
{
    public class PrroLog
    {
        public int Id { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        // Checkbox
        public string Provider { get; set; } = "";

        // OPEN_SHIFT
        public string Action { get; set; } = "";

        // OPENED/CLOSED/SALE
        public string Status { get; set; } = "";

        /// <summary>
        /// Success is stored separately from Error, so an entry can carry error text whatever this
        /// flag says.
        /// </summary>
        public bool Success { get; set; }

        public string Message { get; set; } = "";

        // Sale.Id
        public int? SaleId { get; set; }

        // ReturnItem.Id
        public int? ReturnItemId { get; set; }

        // CashShift.Id
        public int? CashShiftId { get; set; }

        public string ReceiptNumber { get; set; } = "";

        // Номер фіскального чека
        public string FiscalReceiptId { get; set; } = "";

        // Checkbox:
        // порядковий номер фіскального чека/витратної накладної
        public string FiscalNumber { get; set; } = "";

        public string Error { get; set; } = "";
    }
}
