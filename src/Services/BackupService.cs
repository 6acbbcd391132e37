using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace Cyrera.Services
{
    /// <summary>
    /// Copies the database, product images and licence folder into one zip, and restores them back.
    /// Relative paths "cyrera.db" and "Images" resolve against the current working directory, so
    /// both methods must run with the same working directory as the application.
    /// </summary>
    public static class BackupService
    {
        public static void CreateBackup(string zipFilePath)
        {
            // A fresh GUID-named temp folder keeps concurrent or leftover backups from mixing
            // files.
            var tempFolder = Path.Combine(
                Path.GetTempPath(),
                "CyreraBackup_" + Guid.NewGuid().ToString()
            );

            Directory.CreateDirectory(tempFolder);

            try
            {
                string dbFile = "cyrera.db";

                // Pooled connections keep the latest changes in cyrera.db-wal; closing them writes
                // those changes into cyrera.db before it is copied.
                SqliteConnection.ClearAllPools();

                if (File.Exists(dbFile))
                    File.Copy(dbFile, Path.Combine(tempFolder, "cyrera.db"), true);

                if (Directory.Exists("Images"))
                    CopyDirectory("Images", Path.Combine(tempFolder, "Images"));

                string licenseFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Cyrera"
                );

                if (Directory.Exists(licenseFolder))
                    CopyDirectory(licenseFolder, Path.Combine(tempFolder, "License"));

                // ZipFile.CreateFromDirectory throws if the target already exists, so an old archive
                // is removed first.
                if (File.Exists(zipFilePath))
                    File.Delete(zipFilePath);

                ZipFile.CreateFromDirectory(tempFolder, zipFilePath);
            }
            finally
            {
                // The temp folder goes whether or not a step above threw.
                Directory.Delete(tempFolder, true);
            }
        }

        public static void RestoreBackup(string zipFilePath)
        {
            var tempFolder = Path.Combine(
                Path.GetTempPath(),
                "CyreraRestore_" + Guid.NewGuid().ToString()
            );

            Directory.CreateDirectory(tempFolder);

            try
            {
                // Extraction goes to a temp folder first so that a missing entry leaves the matching
                // live data untouched.
                ZipFile.ExtractToDirectory(zipFilePath, tempFolder);

                string restoredDb = Path.Combine(tempFolder, "cyrera.db");

                // An open pooled connection would keep cyrera.db locked and its old changes in
                // cyrera.db-wal, so they are closed before the file is replaced.
                SqliteConnection.ClearAllPools();

                if (File.Exists(restoredDb))
                    File.Copy(restoredDb, "cyrera.db", true);

                string restoredImages = Path.Combine(tempFolder, "Images");

                if (Directory.Exists(restoredImages))
                {
                    // Existing images are deleted rather than merged, so files absent from the backup
                    // do not survive the restore.
                    if (Directory.Exists("Images"))
                        Directory.Delete("Images", true);

                    CopyDirectory(restoredImages, "Images");
                }

                string restoredLicense = Path.Combine(tempFolder, "License");

                if (Directory.Exists(restoredLicense))
                {
                    string licenseFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Cyrera"
                    );

                    // The licence folder is replaced as a whole; a backup taken on another machine
                    // brings a licence whose HWID will not match here.
                    if (Directory.Exists(licenseFolder))
                        Directory.Delete(licenseFolder, true);

                    CopyDirectory(restoredLicense, licenseFolder);
                }
            }
            finally
            {
                Directory.Delete(tempFolder, true);
            }
        }

        /// <summary>
        /// Recursive copy that overwrites same-named files in the target and creates missing
        /// folders.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string targetDir)
        {
            Directory.CreateDirectory(targetDir);

            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string fileName = Path.GetFileName(file);
                string targetFile = Path.Combine(targetDir, fileName);

                File.Copy(file, targetFile, true);
            }

            foreach (string folder in Directory.GetDirectories(sourceDir))
            {
                string folderName = Path.GetFileName(folder);
                string targetFolder = Path.Combine(targetDir, folderName);

                CopyDirectory(folder, targetFolder);
            }
        }
    }
}
