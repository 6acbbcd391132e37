/*
 * Holds one cart line as plain settable values: product identity, quantity and unit, original and
 * current price, discount percent, line total and profit.
 */
namespace Cyrera
{
    public class CartItem
    {
        public int ProductId { get; set; }
        public string Name { get; set; } = "";
        public string Article { get; set; } = "";
        public int Quantity { get; set; }
        public string Unit { get; set; } = "шт";
        public decimal OriginalPrice { get; set; }
        public decimal Price { get; set; }
        public int DiscountPercent { get; set; }
        /// <summary>
        /// Built on each read, so a DiscountPercent of 15 shows as 15%.
        /// </summary>
        public string DiscountText => $"{DiscountPercent}%";
        public decimal Total { get; set; }
        public decimal Profit { get; set; }
    }
}
