/*
 * A catalogue item: identifiers, image path, buy and sell prices, stock and minimum stock, and a
 * unit that defaults to шт, as the admin form does for an empty unit.
 */
using System;

namespace Cyrera.Models
{
    public class Product
    {
        public int Id { get; set; }

        public string Name { get; set; } = "";

        public string Article { get; set; } = "";

        public string Barcode { get; set; } = "";

        public string ImagePath { get; set; } = "";

        public decimal BuyPrice { get; set; }

        public decimal SellPrice { get; set; }

        public int Quantity { get; set; }

        public int MinQuantity { get; set; }

        public string Unit { get; set; } = "шт";

        // Замовлено у постачальника
        public bool IsOrdered { get; set; }

        public DateTime? OrderedAt { get; set; }
    }
}
