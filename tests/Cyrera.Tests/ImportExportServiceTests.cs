/*
 * Checks how ImportExportService reads and writes product archives: a zip with products.json at
 * its root and an Images folder beside it. Import counts and stores each listed product, refuses a
 * zip without the product list before touching the database, and reproduces exported products in
 * an empty database. In that database, it copies the image files and writes one price change per
 * product.
 */
using System.IO.Compression;
using System.Text.Json;
using Cyrera.Data;
using Cyrera.Models;
using Cyrera.Services;
using Xunit;

namespace Cyrera.Tests
{
    public class ImportExportServiceTests : TestFolder
    {
        /// <summary>
        /// A zip laid out as ExportProducts lays it out: products.json beside an Images folder.
        /// </summary>
        private string MakeArchive(params ProductExportItem[] products)
        {
            // The archive content is built in its own subfolder so that zipping it does not pick
            // up the database or other files in Folder.
            string content = Path.Combine(Folder, "archive");
            Directory.CreateDirectory(Path.Combine(content, "Images"));
            File.WriteAllText(Path.Combine(content, "products.json"), JsonSerializer.Serialize(products));

            string zip = Path.Combine(Folder, "products.zip");
            // CreateFromDirectory without the base-directory flag puts products.json and Images at
            // the zip root, as the import expects.
            ZipFile.CreateFromDirectory(content, zip);
            return zip;
        }

        [Fact]
        public void ProductsWithoutBarcodeKeepTheirOwnRows()
        {
            // Both items leave Barcode unset, so the two rows must not be treated as one product
            // because of an equal barcode; the import returns 2 and two names are stored.
            string zip = MakeArchive(
                new ProductExportItem { Name = "Кран", Article = "KR-1", SellPrice = 120 },
                new ProductExportItem { Name = "Муфта", Article = "MF-2", SellPrice = 35 });

            Assert.Equal(2, ImportExportService.ImportProducts(zip));

            using var db = new AppDbContext();
            Assert.Equal(new[] { "Кран", "Муфта" }, db.Products.OrderBy(x => x.Name).Select(x => x.Name));
        }

        [Fact]
        public void ZipWithoutProductListIsRefusedAndChangesNothing()
        {
            using (var db = new AppDbContext())
            {
                db.Products.Add(new Product { Name = "Кран", Article = "KR-1", SellPrice = 120 });
                db.SaveChanges();
            }

            string content = Path.Combine(Folder, "other");
            Directory.CreateDirectory(content);
            File.WriteAllText(Path.Combine(content, "readme.txt"), "не товари");
            string zip = Path.Combine(Folder, "other.zip");
            ZipFile.CreateFromDirectory(content, zip);

            // The exact message is matched, and the product saved before the import must still be
            // the only row afterwards.
            var error = Assert.Throws<Exception>(() => ImportExportService.ImportProducts(zip));
            Assert.Equal("Файл products.json не знайдено", error.Message);

            using var check = new AppDbContext();
            Assert.Equal("Кран", Assert.Single(check.Products).Name);
        }
    

        [Fact]
        public void ExportedProductsImportIntoAnEmptyDatabase()
        {
            // The image is written under the relative Images folder so that the stored ImagePath,
            // Images/kran.png, points at it from the current directory.
            Directory.CreateDirectory("Images");
            File.WriteAllText(Path.Combine("Images", "kran.png"), "picture");

            using (var db = new AppDbContext())
            {
                db.Products.Add(new Product { Name = "Кран", Article = "KR-1", Barcode = "4820000000011", ImagePath = Path.Combine("Images", "kran.png"), BuyPrice = 80, SellPrice = 120, Quantity = 5, MinQuantity = 2 });
                db.Products.Add(new Product { Name = "Фарба", Article = "FR-2", Barcode = "4820000000028", BuyPrice = 200, SellPrice = 260.50m, Quantity = 3, Unit = "л" });
                db.SaveChanges();
            }

            string zip = Path.Combine(Folder, "export.zip");
            ImportExportService.ExportProducts(zip);

            // The import runs after WorkIn with the other-shop folder, and the checks below expect
            // only the two imported rows there.
            WorkIn(Path.Combine(Folder, "other-shop"));
            Assert.Equal(2, ImportExportService.ImportProducts(zip));

            using var imported = new AppDbContext();
            var products = imported.Products.OrderBy(x => x.Name).ToList();

            // The second product has no MinQuantity and so carries 0, while the first has no Unit
            // set and comes back with "шт". Prices keep their decimals, such as 260.50.
            Assert.Equal(
                new[]
                {
                    new { Name = "Кран", Article = "KR-1", Barcode = "4820000000011", BuyPrice = 80m, SellPrice = 120m, Quantity = 5, MinQuantity = 2, Unit = "шт" },
                    new { Name = "Фарба", Article = "FR-2", Barcode = "4820000000028", BuyPrice = 200m, SellPrice = 260.50m, Quantity = 3, MinQuantity = 0, Unit = "л" }
                },
                products.Select(x => new { x.Name, x.Article, x.Barcode, x.BuyPrice, x.SellPrice, x.Quantity, x.MinQuantity, x.Unit }));
            // The image path stays relative and the file's content is copied into the new Images
            // folder; the product without an image keeps an empty path.
            Assert.Equal(Path.Combine("Images", "kran.png"), products[0].ImagePath);
            Assert.Equal("picture", File.ReadAllText(products[0].ImagePath));
            Assert.Equal("", products[1].ImagePath);

            // Ordered by name, Кран comes first and so must hold the lower id for the id lists to
            // match. Each imported product gets one price change from 0 to its sell price: 120 and
            // 260.50.
            var priceChanges = imported.PriceChanges.OrderBy(x => x.ProductId).ToList();
            Assert.Equal(products.Select(x => x.Id), priceChanges.Select(x => x.ProductId));
            Assert.All(priceChanges, x => Assert.Equal(0, x.OldPrice));
            Assert.Equal(new[] { 120m, 260.50m }, priceChanges.Select(x => x.NewPrice));
        }
    }
}
