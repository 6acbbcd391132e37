/*
 * Result record for a Prro operation: a success flag, the provider's receipt id, fiscal number, QR
 * URL, status and time, or an error. Every string defaults to empty instead of null.
 */
using System;

namespace Cyrera.Models
{
    public class PrroResult
    {
        public bool Success { get; set; }
        // "Checkbox"

        public string Provider { get; set; } = "";
        public string ReceiptId { get; set; } = "";
        public string FiscalNumber { get; set; } = "";

        public string FiscalQrUrl { get; set; } = "";

        public string Status { get; set; } = "";

        public DateTime? FiscalizedAt { get; set; }

        public string Error { get; set; } = "";
    }
}
