/*
 * An expense: amount with its currency and category, a description, and a SupplierId.
 */
using System;

namespace Cyrera.Models
{
    public class Expense
    {
        public int Id { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public int SupplierId { get; set; }

        public string Description { get; set; } = "";

        public decimal Amount { get; set; }

        public string Currency { get; set; } = "";

        public string Category { get; set; } = "";
    }
}
