using System;
using System.IO;

using Cyrera.Services;

namespace Cyrera.Services
{
    public static class PasswordManager
    {
        // Просте сховище для кількох паролів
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
                SavePasswords(AdminPassword, CashierPassword, MasterPassword);
                return;
            }

            string[] lines =
                File.ReadAllLines(filePath);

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
            // Запам'ятовуємо нові значення в пам'яті
            AdminPassword =
                adminPassword;

            CashierPassword =
                cashierPassword;

            MasterPassword =
                masterPassword;

            // Записуємо паролі у текстовий файл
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

        // Старий варіант для сумісності, master зберігаємо без змін
        public static void SavePasswords(
            string adminPassword,
            string cashierPassword)
        {
            SavePasswords(
                adminPassword,
                cashierPassword,
                MasterPassword);
        }
    }
}
