/*
 * Plain record of one cashier's working shift. It holds open and close times and an open flag, and
 * opening and closing balances in cash, USD and EUR. It also holds the previous shift's closing
 * balances and the differences from them, sales totals and receipt count, and the state of a
 * matching Prro shift. None of these values is derived from another inside this class.
 */
using System;

namespace Cyrera.Models
{
    public class CashShift
    {
        public int Id { get; set; }

        public DateTime OpenedAt { get; set; } = DateTime.Now;

        public DateTime? ClosedAt { get; set; }

        public string CashierName { get; set; } = "";

        /// <summary>
        /// Set separately from ClosedAt. A new object starts open and has no close time.
        /// </summary>
        public bool IsOpen { get; set; } = true;

        public decimal OpeningCash { get; set; }

        public decimal OpeningUsd { get; set; }

        public decimal OpeningEur { get; set; }

        public decimal ClosingCash { get; set; }

        public decimal ClosingUsd { get; set; }

        public decimal ClosingEur { get; set; }

        // Залишки на закритті попередньої зміни
        public decimal PreviousClosingCash { get; set; }

        public decimal PreviousClosingUsd { get; set; }

        public decimal PreviousClosingEur { get; set; }

        // Фактичний залишок мінус залишок попередньої зміни
        public decimal BetweenShiftDifferenceCash { get; set; }

        public decimal BetweenShiftDifferenceUsd { get; set; }

        public decimal BetweenShiftDifferenceEur { get; set; }

        public decimal TotalCash { get; set; }

        public decimal TotalIban { get; set; }

        public decimal TotalSales { get; set; }

        public int ReceiptsCount { get; set; }

        // ПРРО
        public string PrroProvider { get; set; } = "";

        /// <summary>
        /// PrroShiftOpened, PrroShiftStatus and PrroError are independent fields, so a status text
        /// and an error can both be present.
        /// </summary>
        public bool PrroShiftOpened { get; set; }

        public string PrroShiftId { get; set; } = "";

        public string PrroShiftStatus { get; set; } = "";

        public DateTime? PrroOpenedAt { get; set; }

        public DateTime? PrroClosedAt { get; set; }

        public string PrroError { get; set; } = "";
    }
}
