/*
 * A customer's debt: who owes it, the optional sale, shift and closing time (null when not set),
 * the cashier, and the original, paid and remaining amounts, each stored in its own field.
 */
using System;

namespace Cyrera.Models
{
    public class Debt
    {
        public int Id { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public DateTime? ClosedAt { get; set; }

        public string CustomerName { get; set; } = "";

        public string CustomerPhone { get; set; } = "";

        public int? SaleId { get; set; }

        public int? CashShiftId { get; set; }

        public string CashierName { get; set; } = "";

        public decimal OriginalAmount { get; set; }

        public decimal PaidAmount { get; set; }

        public decimal RemainingAmount { get; set; }

        public string Status { get; set; } = "";

        public string Description { get; set; } = "";
    }
}
