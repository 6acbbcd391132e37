/*
 * One selling-price change, with the product's name, article and barcode copied at the time of the
 * change; IsProcessed starts false.
 */
using System;

namespace Cyrera.Models
{
    public class PriceChange
    {
        public int Id { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public int ProductId { get; set; }

        public string ProductName { get; set; } = "";

        public string Article { get; set; } = "";

        public string Barcode { get; set; } = "";

        public decimal OldPrice { get; set; }

        public decimal NewPrice { get; set; }

        public bool IsProcessed { get; set; }
    }
}
