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
            string content = Path.Combine(Folder, "archive");
            Directory.CreateDirectory(Path.Combine(content, "Images"));
            File.WriteAllText(Path.Combine(content, "products.json"), JsonSerializer.Serialize(products));

            string zip = Path.Combine(Folder, "products.zip");
            ZipFile.CreateFromDirectory(content, zip);
            return zip;
        }

        [Fact]
        public void ProductsWithoutBarcodeKeepTheirOwnRows()
        {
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

            var error = Assert.Throws<Exception>(() => ImportExportService.ImportProducts(zip));
            Assert.Equal("Файл products.json не знайдено", error.Message);

            using var check = new AppDbContext();
            Assert.Equal("Кран", Assert.Single(check.Products).Name);
        }
    }
}
