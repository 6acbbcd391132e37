/*
 * Plain record of one money movement linked to a shift by CashShiftId. It stores the amount in its
 * own currency, a rate to UAH and a separate AmountUah, and none of these three is computed from
 * the others here.
 */
using System;

namespace Cyrera.Models
{
    public class CashOperation
    {
        public int Id { get; set; }
        public int CashShiftId { get; set; }

        // Сума / курс
        public string Currency { get; set; } = "UAH";

        public decimal Amount { get; set; }

        /// <summary>
        /// Defaults to 1 to match the default UAH currency. AmountUah is a separate stored value,
        /// so changing Amount or this rate leaves it as it was.
        /// </summary>
        public decimal ExchangeRateToUah { get; set; } = 1m;

        public decimal AmountUah { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public string CashierName { get; set; } = "";

        public string OperationGroupId { get; set; } = "";

        public string OperationType { get; set; } = "";

        public int? SupplierId { get; set; }

        public string SupplierName { get; set; } = "";

        public string Description { get; set; } = "";
    }
}
