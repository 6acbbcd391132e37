/*
 * One line of a sale, tied to it by SaleId, with the product's name, article and prices copied,
 * plus the line's profit and total.
 */
namespace Cyrera.Models
{
    public class SaleItem
    {
        public int Id { get; set; }

        public int SaleId { get; set; }

        public int ProductId { get; set; }

        public string ProductName { get; set; } = "";

        public string Article { get; set; } = "";

        public int Quantity { get; set; }

        public decimal BuyPrice { get; set; }

        public decimal SellPrice { get; set; }

        public decimal Profit { get; set; }

        public decimal Total { get; set; }
    }
}
