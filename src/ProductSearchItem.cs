/*
 * Carries one product for a search list, with quantity and sell price already formatted as text
 * rather than numbers.
 */
namespace Cyrera
{
    public class ProductSearchItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Article { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string QuantityText { get; set; } = "";
        public string SellPriceText { get; set; } = "";
        public string ImageFullPath { get; set; } = "";
    }
}
