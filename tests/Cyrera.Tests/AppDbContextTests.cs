using Cyrera.Data;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Cyrera.Tests
{
    public class AppDbContextTests : TestFolder
    {
        [Fact]
        public void NewDatabaseHasEveryTableAndOneSettingsRow()
        {
            using (var db = new AppDbContext())
            {
                Assert.True(File.Exists(Path.Combine(Folder, "cyrera.db")));

                var tables = db.Database
                    .SqlQueryRaw<string>("SELECT name FROM sqlite_master WHERE type = 'table'")
                    .ToList();

                foreach (var entity in db.Model.GetEntityTypes())
                    Assert.Contains(entity.GetTableName(), tables);

                Assert.Equal(1, db.StoreSettingsTable.Count());
            }

            using (var again = new AppDbContext())
            {
                Assert.Equal(1, again.StoreSettingsTable.Count());
            }
        }
    }
}
