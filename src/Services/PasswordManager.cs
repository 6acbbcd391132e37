using System;
using System.IO;
using System.Security.Cryptography;

using Cyrera.Services;

namespace Cyrera.Services
{
    /// <summary>
    /// Keeps the admin, cashier and master values as "PBKDF2$salt$hash" strings. The file path is
    /// relative, so it resolves against the current working directory.
    /// </summary>
    public static class PasswordManager
    {
        // Просте сховище для кількох паролів; у пам'яті й у файлі лише їхні солоні хеші
        public static string AdminPassword { get; private set; } = "ADMIN_PASSWORD";
        public static string CashierPassword { get; private set; } = "CASHIER_PASSWORD";
        public static string MasterPassword { get; private set; } = "MASTER_PASSWORD";

        // Назва файлу з паролями
        private static string filePath = "passwords.txt";

        // Завантаження паролів з файлу
        public static void LoadPasswords()
        {
            // Якщо файла ще нема — створюємо його з поточними паролями
            if (!File.Exists(filePath))
            {
                // On first run the in-memory values are written out, and SavePasswords hashes them
                // on the way.
                SavePasswords(AdminPassword, CashierPassword, MasterPassword);
                return;
            }

            string[] lines =
                File.ReadAllLines(filePath);

            // A later line with the same prefix overwrites an earlier one. Lines with other
            // prefixes are dropped, because the file is rewritten after the loop.
            foreach (string line in lines)
            {
                // Пароль адміністратора
                if (line.StartsWith("ADMIN="))
                {
                    AdminPassword =
                        line.Replace("ADMIN=", "").Trim();
                }

                // Пароль касира
                if (line.StartsWith("CASHIER="))
                {
                    CashierPassword =
                        line.Replace("CASHIER=", "").Trim();
                }
                // Головний пароль
                if (line.StartsWith("MASTER="))
                {
                    MasterPassword =
                        line.Replace("MASTER=", "").Trim();
                }
            }

            // Переписуємо файл для сумісності зі старою версією без MASTER
            SavePasswords(AdminPassword, CashierPassword, MasterPassword);
        }

        // Збереження паролів у файл
        public static void SavePasswords(
            string adminPassword,
            string cashierPassword,
            string masterPassword)
        {
            // Запам'ятовуємо хеші нових значень; уже захешоване лишається як є
            AdminPassword =
                Hash(adminPassword);

            CashierPassword =
                Hash(cashierPassword);

            MasterPassword =
                Hash(masterPassword);

            // Записуємо хеші паролів у текстовий файл
            File.WriteAllLines(
                filePath,
                new string[]
                {
            "ADMIN=" +
            AdminPassword,

            "CASHIER=" +
            CashierPassword,

            "MASTER=" +
            MasterPassword
        });
        }

        // Перевірка введеного пароля проти збереженого хешу
        public static bool Verify(string password, string stored)
        {
            // The stored value must have the shape "PBKDF2$<salt>$<hash>"; any other shape returns
            // false. Parts that are not valid Base64 make FromBase64String throw FormatException.
            string[] parts = stored.Split('$');

            if (parts.Length != 3 || parts[0] != "PBKDF2")
                return false;

            byte[] salt = Convert.FromBase64String(parts[1]);
            byte[] expected = Convert.FromBase64String(parts[2]);

            // The iteration count and algorithm must match Hash. The output length follows the
            // stored hash, which is 32 bytes for values produced by Hash.
            byte[] actual = Rfc2898DeriveBytes.Pbkdf2(
                password, salt, 100000, HashAlgorithmName.SHA256, expected.Length);

            // The comparison takes the same time wherever the bytes differ.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }

        // Солоний PBKDF2-хеш; пароль зі старого файлу без хешу хешується тут
        private static string Hash(string password)
        {
            // Already hashed values pass through unchanged. Loading and re-saving therefore keeps
            // the same salt, and Verify keeps matching.
            if (password.StartsWith("PBKDF2$"))
                return password;

            // Each value gets a fresh 16-byte salt, so the same password saved twice gives
            // different strings.
            byte[] salt = RandomNumberGenerator.GetBytes(16);

            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(
                password, salt, 100000, HashAlgorithmName.SHA256, 32);

            // 16 salt bytes encode to 24 Base64 characters, and 32 hash bytes encode to 44.
            return "PBKDF2$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        // Старий варіант для сумісності, master зберігаємо без змін
        public static void SavePasswords(
            string adminPassword,
            string cashierPassword)
        {
            // Passes the current master value, already hashed, so Hash keeps it as it is.
            SavePasswords(
                adminPassword,
                cashierPassword,
                MasterPassword);
        }
    }
}
