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
            WorkIn(Folder);
        }

        /// <summary>
        /// Where LicenseManager and BackupService keep the licence.
        /// </summary>
        protected static string LicenseFolder => Path.Combine(ConfigHome, "Cyrera");

        /// <summary>
        /// Moves the process to another working folder. The pooled connections are closed first,
        /// since "Data Source=cyrera.db" would hand back one opened on the old folder's file.
        /// </summary>
        protected static void WorkIn(string folder)
        {
            SqliteConnection.ClearAllPools();
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
        }

        public virtual void Dispose()
        {
            WorkIn(previousFolder);
            Directory.Delete(Folder, true);

            if (Directory.Exists(LicenseFolder))
                Directory.Delete(LicenseFolder, true);
        }
    }
}
