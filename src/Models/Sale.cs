/*
 * Plain record of one receipt: its number, time, total amount and profit, payment method, optional
 * shift link, fiscalization state, and sold lines. TotalAmount and TotalProfit are stored values
 * and are not summed from Items here.
 */
using System;
using System.Collections.Generic;

namespace Cyrera.Models
{
    public class Sale
    {
        public int Id { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public string ReceiptNumber { get; set; } = "";

        public decimal TotalAmount { get; set; }

        public decimal TotalProfit { get; set; }

        public string PaymentMethod { get; set; } = "Готівка";

        // Робоча зміна для продажу
        public int? CashShiftId { get; set; }

        /// <summary>
        /// IsFiscalized, FiscalizedAt and FiscalStatus are separate fields, and nothing here keeps
        /// them consistent with each other.
        /// </summary>
        public bool IsFiscalized { get; set; }

        public DateTime? FiscalizedAt { get; set; }

        // Фіскалізація через ПРРО
        public string FiscalProvider { get; set; } = "";

        public string FiscalReceiptId { get; set; } = "";

        // Checkbox: порядковий номер фіскального чека/вит.накл
        public string FiscalNumber { get; set; } = "";

        public string FiscalQrUrl { get; set; } = "";

        public string FiscalStatus { get; set; } = "";

        public string FiscalError { get; set; } = "";

        /// <summary>
        /// Starts as an empty list, so lines can be added without a null check.
        /// </summary>
        public List<SaleItem> Items { get; set; } = new();
    }
}
