/*
 * Plain record of one payment against the debt named by DebtId. It has an optional shift link, and
 * its payment method defaults to "Готівка".
 */
using System;

namespace Cyrera.Models
{
    public class DebtPayment
    {
        public int Id { get; set; }
        public int DebtId { get; set; }
        public int? CashShiftId { get; set; }

        public decimal Amount { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public string CashierName { get; set; } = "";
        public string PaymentMethod { get; set; } = "Готівка";

        public string Description { get; set; } = "";
    }
}
