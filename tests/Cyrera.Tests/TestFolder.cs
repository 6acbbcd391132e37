using Microsoft.Data.Sqlite;
using Xunit;

// The code under test uses relative paths (cyrera.db, Images, passwords.txt) and one process-wide
// working folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyrera.Tests
{
    /// <summary>
    /// Runs each test in its own empty working folder. The roaming AppData folder, where the
    /// licence lives, points at a temporary home for the whole run.
    /// </summary>
    public abstract class TestFolder : IDisposable
    {
        protected static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "cyrera-home-" + Guid.NewGuid());

        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "cyrera-test-" + Guid.NewGuid());

        private readonly string previousFolder = Directory.GetCurrentDirectory();

        static TestFolder()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        }

        protected TestFolder()
        {
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
        }

        public virtual void Dispose()
        {
            Directory.SetCurrentDirectory(previousFolder);
            SqliteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }
    }
}
