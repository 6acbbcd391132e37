/*
 * Packs every product into a zip that holds products.json plus the image files, and reads such a
 * zip back into the database. ExportProducts maps each product to a ProductExportItem that keeps
 * only the image's file name, copies the images into an Images folder beside the JSON, and zips
 * the temporary folder. ImportProducts extracts the zip and matches each item to an existing
 * product by barcode or article. It copies the item's image into the local Images folder, then
 * adds a new product or updates the match, and records a PriceChange for each new product and each
 * changed sell price. Both methods work in a uniquely named folder under the system temp path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Cyrera.Data;
using Cyrera.Models;

namespace Cyrera.Services
{
    public static class ImportExportService
    {
        public static void ExportProducts(string zipFilePath)
        {
            string tempFolder = Path.Combine(
                Path.GetTempPath(),
                "CyreraExport_" + Guid.NewGuid().ToString()
            );

            Directory.CreateDirectory(tempFolder);
            // The Images subfolder is made up front, so the copies below always have a target and
            // the zip contains the folder even when no product has an image.
            Directory.CreateDirectory(Path.Combine(tempFolder, "Images"));

            using (var db = new AppDbContext())
            {
                var products = db.Products.ToList();

                // Only the file name of ImagePath is kept, so "Images/cup.png" is exported as
                // "cup.png" and the import looks for it inside the zip's Images folder.
                var export = products.Select(p => new ProductExportItem
                {
                    Name = p.Name,
                    Article = p.Article,
                    Barcode = p.Barcode,
                    ImagePath = Path.GetFileName(p.ImagePath),
                    BuyPrice = p.BuyPrice,
                    SellPrice = p.SellPrice,
                    Quantity = p.Quantity,
                    MinQuantity = p.MinQuantity,
                    Unit = p.Unit
                }).ToList();

                foreach (var p in db.Products.ToList())
                {
                    // A product with no image path, or whose file is gone, gets no image copy,
                    // although its JSON entry still names the file.
                    if (!string.IsNullOrWhiteSpace(p.ImagePath) && File.Exists(p.ImagePath))
                    {
                        string fileName = Path.GetFileName(p.ImagePath);
                        string targetPath = Path.Combine(tempFolder, "Images", fileName);

                        // Overwrite is allowed, so when two image paths share a file name, the zip
                        // holds the file of the later one.
                        File.Copy(p.ImagePath, targetPath, true);
                    }
                }

                string json = JsonSerializer.Serialize(
                    export,
                    new JsonSerializerOptions
                    {
                        WriteIndented = true
                    }
                );

                File.WriteAllText(Path.Combine(tempFolder, "products.json"), json);
            }

            // CreateFromDirectory will not write over an existing file, so an earlier zip at this
            // path is removed first.
            if (File.Exists(zipFilePath))
                File.Delete(zipFilePath);

            // The temp folder itself is the zip root, so the entries are products.json and
            // Images/... with no enclosing folder name.
            ZipFile.CreateFromDirectory(tempFolder, zipFilePath);

            Directory.Delete(tempFolder, true);
        }

        /// <summary>
        /// Returns how many items from products.json were added or updated; every item counts,
        /// whether it is new or matched.
        /// </summary>
        public static int ImportProducts(string zipFilePath)
        {
            string tempFolder = Path.Combine(
                Path.GetTempPath(),
                "CyreraImport_" + Guid.NewGuid().ToString()
            );

            Directory.CreateDirectory(tempFolder);

            try
            {
                ZipFile.ExtractToDirectory(zipFilePath, tempFolder);

                string jsonPath = Path.Combine(tempFolder, "products.json");

                // A zip with no products.json at its root is refused here; this includes a full
                // backup from BackupService, which holds cyrera.db, Images and License instead.
                if (!File.Exists(jsonPath))
                {
                    Directory.Delete(tempFolder, true);
                    throw new Exception("Файл products.json не знайдено");
                }

                string json = File.ReadAllText(jsonPath);

                // A JSON document of "null" deserializes to null and is rejected below; an empty
                // array "[]" passes, imports nothing and returns 0.
                var importedProducts = JsonSerializer.Deserialize<List<ProductExportItem>>(json);

                if (importedProducts == null)
                {
                    Directory.Delete(tempFolder, true);
                    throw new Exception("Не вдалося прочитати товари");
                }

                // Imported images go into the relative Images folder under the current working
                // directory, the same folder that BackupService archives.
                Directory.CreateDirectory("Images");

                int importedCount = 0;

                using (var db = new AppDbContext())
                {
                    foreach (var item in importedProducts)
                    {
                        // Matches on barcode OR article, each only when the item has one, so products
                        // without a barcode or article do not overwrite one another. An item whose
                        // barcode matches one product and whose article matches another updates
                        // whichever comes first.
                        bool hasBarcode = !string.IsNullOrWhiteSpace(item.Barcode);
                        bool hasArticle = !string.IsNullOrWhiteSpace(item.Article);

                        // Example: item barcode "123" and article "A-7" against a product with
                        // barcode "999" and article "A-7" matches that product, and its barcode
                        // then becomes "123". New products are saved as they are added, so a later
                        // item in the same file with the same barcode or article updates the
                        // product just added.
                        Product existing = db.Products.FirstOrDefault(p =>
                            (hasBarcode && p.Barcode == item.Barcode) ||
                            (hasArticle && p.Article == item.Article)
                        );

                        string newImagePath = "";

                        // Any folder part written in the JSON is dropped, and the file is looked
                        // for only in the extracted Images folder.
                        string imageFileName = Path.GetFileName(item.ImagePath ?? "");

                        if (!string.IsNullOrWhiteSpace(imageFileName))
                        {
                            string sourceImage = Path.Combine(tempFolder, "Images", imageFileName);

                            if (File.Exists(sourceImage))
                            {
                                string targetImage = Path.Combine("Images", imageFileName);

                                // A local image of that name that another product shows is kept;
                                // the imported one is copied under a new name beside it.
                                if (db.Products.Any(p => p.ImagePath == targetImage &&
                                    (existing == null || p.Id != existing.Id)))
                                    targetImage = Path.Combine("Images",
                                        Guid.NewGuid().ToString() + Path.GetExtension(imageFileName));

                                // Overwrite is on, so when the name is free, or is used only by
                                // the matched product itself, the local file is replaced by the
                                // imported one.
                                File.Copy(sourceImage, targetImage, true);
                                // newImagePath stays "" when the item names no image or the zip
                                // lacks the file, and in that case an existing product keeps its
                                // current image.
                                newImagePath = targetImage;
                            }
                        }

                        if (existing == null)
                        {
                            var newProduct = new Product
                            {
                                Name = item.Name,
                                Article = item.Article,
                                Barcode = item.Barcode,
                                ImagePath = newImagePath,
                                BuyPrice = item.BuyPrice,
                                SellPrice = item.SellPrice,
                                Quantity = item.Quantity,
                                MinQuantity = item.MinQuantity,
                                Unit = item.Unit
                            };

                            db.Products.Add(newProduct);
                            // Saved at once so that the generated Id is available to the
                            // PriceChange record below.
                            db.SaveChanges();

                            // A new product logs a price change from 0 to its sell price, marked
                            // as not yet processed.
                            db.PriceChanges.Add(new PriceChange
                            {
                                CreatedAt = DateTime.Now,
                                ProductId = newProduct.Id,
                                ProductName = newProduct.Name,
                                Article = newProduct.Article,
                                Barcode = newProduct.Barcode,
                                OldPrice = 0,
                                NewPrice = newProduct.SellPrice,
                                IsProcessed = false
                            });
                        }
                        else
                        {
                            decimal oldPrice = existing.SellPrice;
                            decimal newPrice = item.SellPrice;

                            // Only a different sell price is logged; changes to buy price,
                            // quantity or other fields leave no record.
                            if (oldPrice != newPrice)
                            {
                                db.PriceChanges.Add(new PriceChange
                                {
                                    ProductId = existing.Id,
                                    ProductName = existing.Name,
                                    Article = existing.Article,
                                    Barcode = existing.Barcode,
                                    OldPrice = oldPrice,
                                    NewPrice = newPrice,
                                    IsProcessed = false
                                });
                            }

                            // Every field is overwritten from the item, barcode and article
                            // included, so a match on one of them replaces the other.
                            existing.Name = item.Name;
                            existing.Article = item.Article;
                            existing.Barcode = item.Barcode;
                            existing.BuyPrice = item.BuyPrice;
                            existing.SellPrice = item.SellPrice;
                            existing.Quantity = item.Quantity;
                            existing.MinQuantity = item.MinQuantity;
                            existing.Unit = item.Unit;

                            if (newImagePath != "")
                                existing.ImagePath = newImagePath;
                        }

                        importedCount++;
                    }

                    // Each save after an add also writes the updates and price changes pending up
                    // to then; this final save writes whatever remains.
                    db.SaveChanges();
                }

                return importedCount;
            }
            finally
            {
                // A failure anywhere above, such as a malformed products.json, leaves no temp
                // folder either.
                if (Directory.Exists(tempFolder))
                    Directory.Delete(tempFolder, true);
            }
        }
    }

    /// <summary>
    /// Shape of each entry in products.json; the JSON keys come from these property names, and
    /// ImagePath holds only a file name.
    /// </summary>
    public class ProductExportItem
    {
        public string Name { get; set; } = "";
        public string Article { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string ImagePath { get; set; } = "";

        public decimal BuyPrice { get; set; }
        public decimal SellPrice { get; set; }

        public int Quantity { get; set; }
        public int MinQuantity { get; set; }

        /// <summary>
        /// Items whose JSON has no Unit key keep "шт" as their unit.
        /// </summary>
        public string Unit { get; set; } = "шт";
    }
}
