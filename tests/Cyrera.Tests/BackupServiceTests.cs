/*
 * Checks that BackupService.RestoreBackup returns the database, the Images folder and the licence
 * file to the state captured by CreateBackup. Each of the three is changed after the backup is
 * made: a product is added, an image is swapped and the licence is rewritten. Each change must be
 * undone by the restore.
 */
using Cyrera.Data;
using Cyrera.Models;
using Cyrera.Services;
using Xunit;

namespace Cyrera.Tests
{
    public class BackupServiceTests : TestFolder
    {
        [Fact]
        public void RestoreBringsBackDatabaseImagesAndLicence()
        {
            // Each context is disposed at the end of its block, so the data is saved and the file
            // closed before the backup reads it.
            using (var db = new AppDbContext())
            {
                db.Products.Add(new Product { Name = "Кран", SellPrice = 120 });
                db.SaveChanges();
            }

            Directory.CreateDirectory("Images");
            File.WriteAllText(Path.Combine("Images", "kran.png"), "picture");
            Directory.CreateDirectory(LicenseFolder);
            File.WriteAllText(Path.Combine(LicenseFolder, "license.dat"), "CODE=FIRST");

            string zip = Path.Combine(Folder, "backup.zip");
            BackupService.CreateBackup(zip);

            // From here, everything done after the backup must disappear on restore.
            using (var db = new AppDbContext())
            {
                db.Products.Add(new Product { Name = "Муфта", SellPrice = 35 });
                db.SaveChanges();
            }

            File.Delete(Path.Combine("Images", "kran.png"));
            File.WriteAllText(Path.Combine("Images", "new.png"), "other");
            File.WriteAllText(Path.Combine(LicenseFolder, "license.dat"), "CODE=SECOND");

            BackupService.RestoreBackup(zip);

            using (var db = new AppDbContext())
            {
                Assert.Equal("Кран", Assert.Single(db.Products).Name);
            }

            // The restore must remove new.png as well as bring back kran.png, so the folder holds
            // exactly one file.
            Assert.Equal(new[] { Path.Combine("Images", "kran.png") }, Directory.GetFiles("Images"));
            Assert.Equal("CODE=FIRST", File.ReadAllText(Path.Combine(LicenseFolder, "license.dat")));
        }
    }
}
