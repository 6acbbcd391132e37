/*
 * Keeps the licence state as KEY=VALUE lines in license.dat and decides from it whether the app
 * runs in full or demo mode. ActivateLicense sends a "CYRERA2." key through
 * TryParseDateLicenseCode and IsDateLicenseValid, and any other code through IsLicenseCodeValid,
 * then writes the file. HasValidLicense rereads that file on every call and repeats the same
 * checks. Both formats are tied to this machine through GetHardwareId and to Secret through a
 * hash, and both stop working after their expiry. GenerateDateLicenseCode and GenerateCode build
 * keys in the forms these checks expect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace Cyrera.Services
{
    /// <summary>
    /// Stores and checks licences in license.dat under the roaming AppData folder. It handles two
    /// formats: signed dated keys starting with "CYRERA2." and yearly "KASA-" codes.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// This is the same roaming AppData folder that BackupService archives as "License" and
        /// restores.
        /// </summary>
        private static readonly string folderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Cyrera"
        );

        private static readonly string licensePath = Path.Combine(folderPath, "license.dat");

        /// <summary>
        /// Key shared by every signature and by GenerateCode; a key produced under one value fails
        /// all checks under another.
        /// </summary>
        private const string Secret = "LICENSE_SECRET_PLACEHOLDER";

        /// <summary>
        /// Number of products allowed while no valid licence is found; CanAddProduct enforces it.
        /// </summary>
        public static int DemoProductLimit => 100;

        /// <summary>
        /// The ID depends on the machine name, the user name and the OS version string, so a
        /// different user on the same machine, or a change in the version string, gives a different
        /// ID and stored licences stop matching.
        /// </summary>
        public static string GetHardwareId()
        {
            string raw =
                Environment.MachineName + "|" +
                Environment.UserName + "|" +
                Environment.OSVersion.VersionString;

            using var sha = SHA256.Create();

            byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));

            // The 32 hash bytes become 64 hex characters, and only the first 16 are kept.
            return BitConverter.ToString(bytes)
                .Replace("-", "")
                .ToUpperInvariant()
                .Substring(0, 16);
        }

        public static bool HasValidLicense()
        {
            try
            {
                if (!File.Exists(licensePath))
                    return false;

                string[] lines = File.ReadAllLines(licensePath);
                var values = ReadKeyValueLines(lines);

                // Keys are read case-insensitively, and a missing key yields "" rather than null,
                // so the checks below never see null.
                string code = GetValue(values, "CODE");
                string payload = GetValue(values, "PAYLOAD");
                string signature = GetValue(values, "SIGN");

                // A PAYLOAD line or the CYRERA2 prefix selects the dated path; any other file is
                // checked as a yearly code.
                bool isDateLicense =
                    !string.IsNullOrWhiteSpace(payload) ||
                    code.StartsWith("CYRERA2.", StringComparison.OrdinalIgnoreCase);

                if (isDateLicense)
                {
                    if (string.IsNullOrWhiteSpace(payload))
                    {
                        // A file that holds only a CODE line for a dated key gets its payload and
                        // signature back from the code itself.
                        if (!TryParseDateLicenseCode(code, out payload, out signature))
                            return false;
                    }

                    if (string.IsNullOrWhiteSpace(signature))
                        return false;

                    // The HWID and the dates are checked again on every call, so the licence
                    // lapses on the day after EXPIRE without the file being rewritten.
                    return IsDateLicenseValid(payload, signature, out _);
                }

                return HasValidOldLicense(values);
            }
            catch
            {
                // An unreadable file, or any other exception, counts as no licence, and the app
                // falls back to demo mode instead of failing.
                return false;
            }
        }

        /// <summary>
        /// Each call rereads and reverifies the licence file; nothing is cached.
        /// </summary>
        public static bool IsDemoMode()
        {
            return !HasValidLicense();
        }

        public static bool CanUseFullFeature(string featureName, out string message)
        {
            if (!IsDemoMode())
            {
                message = "";
                return true;
            }

            message =
                "Ця функція недоступна в DEMO-версії.\n\n" +
                "Функція: " + featureName + "\n\n" +
                "Для використання активуйте FULL-ліцензію.";

            return false;
        }

        public static bool CanAddProduct(int currentProductCount, out string message)
        {
            if (!IsDemoMode())
            {
                message = "";
                return true;
            }

            // Example: with a limit of 100, a count of 99 allows one more product and a count of
            // 100 is refused.
            if (currentProductCount < DemoProductLimit)
            {
                message = "";
                return true;
            }

            message =
                "У DEMO-версії можна додати максимум " + DemoProductLimit + " товарів.\n\n" +
                "Для додавання більшої кількості товарів активуйте FULL-ліцензію.";

            return false;
        }

        public static bool ActivateLicense(string code, out string message)
        {
            // A null code becomes "", which leads to the prompt message below.
            code = (code ?? "").Trim();

            if (string.IsNullOrWhiteSpace(code))
            {
                message = "Введи код ліцензії.";
                return false;
            }

            if (code.StartsWith("CYRERA2.", StringComparison.OrdinalIgnoreCase))
            {
                return ActivateDateLicense(code, out message);
            }

            // Yearly codes are upper-cased, so lower-case input is accepted; GenerateCode emits
            // upper-case text and IsLicenseCodeValid compares exactly.
            return ActivateOldLicense(code.ToUpperInvariant(), out message);
        }

        private static bool ActivateDateLicense(string code, out string message)
        {
            if (!TryParseDateLicenseCode(code, out string payload, out string signature))
            {
                message = "Невірний формат нового ключа ліцензії.";
                return false;
            }

            // The signature, type, HWID and date range are all checked before anything is written,
            // so a failing key leaves an existing license.dat untouched.
            if (!IsDateLicenseValid(payload, signature, out message))
                return false;

            var values = ParsePayload(payload);

            string type = GetValue(values, "TYPE");
            string start = GetValue(values, "START");
            string expire = GetValue(values, "EXPIRE");
            string hwid = GetValue(values, "HWID");

            string client = GetValue(values, "CLIENT");
            string phone = GetValue(values, "PHONE");

            Directory.CreateDirectory(folderPath);

            // HasValidLicense reads back only CODE, PAYLOAD and SIGN from these lines; the TYPE,
            // START, EXPIRE, CLIENT, PHONE and HWID lines are not used by the checks.
            File.WriteAllLines(
                licensePath,
                new string[]
                {
                    "CODE=" + code,
                    "PAYLOAD=" + payload,
                    "TYPE=" + type,
                    "START=" + start,
                    "EXPIRE=" + expire,
                    "CLIENT=" + client,
                    "PHONE=" + phone,
                    "HWID=" + hwid,
                    "SIGN=" + signature
                }
            );

            // These parses succeed because IsDateLicenseValid has already parsed the same strings
            // with the same format.
            DateTime startDate = DateTime.ParseExact(start, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            DateTime expireDate = DateTime.ParseExact(expire, "yyyy-MM-dd", CultureInfo.InvariantCulture);

            message =
                "Ліцензію активовано.\n\n" +
                "Клієнт: " + client + "\n" +
                "Телефон: " + phone + "\n" +
                "Тип: " + type + "\n" +
                "Від: " + startDate.ToString("dd.MM.yyyy") + "\n" +
                "До: " + expireDate.ToString("dd.MM.yyyy");

            return true;
        }

        private static bool ActivateOldLicense(string code, out string message)
        {
            string currentHwid = GetHardwareId();

            if (!IsLicenseCodeValid(code, currentHwid))
            {
                message = "Невірний код ліцензії для цього комп'ютера";
                return false;
            }

            int year = GetYearFromCode(code);
            // A yearly code runs to the last day of its year: a code for year Y gets the expiry
            // Y-12-31.
            DateTime expireDate = new DateTime(year, 12, 31);
            string expireText = expireDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            // The HMAC binds the stored expiry and HWID to the code, so editing EXPIRE or HWID in
            // the file makes SIGN fail to match.
            string signature = CreateOldLicenseSignature(code, expireText, currentHwid);

            Directory.CreateDirectory(folderPath);

            File.WriteAllLines(
                licensePath,
                new string[]
                {
                    "CODE=" + code,
                    "EXPIRE=" + expireText,
                    "HWID=" + currentHwid,
                    "SIGN=" + signature
                }
            );

            message = "Ліцензію активовано до " + expireDate.ToString("dd.MM.yyyy");
            return true;
        }

        private static bool HasValidOldLicense(Dictionary<string, string> values)
        {
            // Stored values are upper-cased before comparison, to match the upper-case hex from
            // GetHardwareId and CreateOldLicenseSignature.
            string code = GetValue(values, "CODE").ToUpperInvariant();
            string expireText = GetValue(values, "EXPIRE");
            string hardwareId = GetValue(values, "HWID").ToUpperInvariant();
            string signature = GetValue(values, "SIGN").ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(code)) return false;
            if (string.IsNullOrWhiteSpace(expireText)) return false;
            if (string.IsNullOrWhiteSpace(hardwareId)) return false;
            if (string.IsNullOrWhiteSpace(signature)) return false;

            string currentHwid = GetHardwareId().Trim().ToUpperInvariant();

            if (hardwareId != currentHwid) return false;

            if (!DateTime.TryParseExact(
                expireText,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime expireDate))
            {
                return false;
            }

            // Only the date part is compared, so the expiry day itself still counts as licensed.
            if (DateTime.Today > expireDate.Date) return false;

            if (!IsOldLicenseSignatureValid(code, expireText, hardwareId, signature))
                return false;

            // The code is checked again as well, which also rejects a code whose year is now in
            // the past.
            return IsLicenseCodeValid(code, hardwareId);
        }

        private static bool IsDateLicenseValid(string payload, string signature, out string message)
        {
            message = "";

            if (string.IsNullOrWhiteSpace(payload))
            {
                message = "Дані ліцензії порожні.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(signature))
            {
                message = "Підпис ліцензії порожній.";
                return false;
            }

            string expectedSignature = CreateDateLicenseSignature(payload);

            // Case is ignored only on the given signature; expectedSignature is already upper-case
            // hex.
            if (signature.Trim().ToUpperInvariant() != expectedSignature)
            {
                message = "Невірний підпис ліцензії.";
                return false;
            }

            var values = ParsePayload(payload);

            string type = GetValue(values, "TYPE").ToUpperInvariant();
            string start = GetValue(values, "START");
            string expire = GetValue(values, "EXPIRE");
            string hwid = GetValue(values, "HWID").ToUpperInvariant();

            // TYPE was upper-cased above, so "full" is also accepted.
            if (type != "FULL")
            {
                message = "Підтримується тільки FULL-ліцензія.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(start))
            {
                message = "У ліцензії немає дати початку.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(expire))
            {
                message = "У ліцензії немає дати закінчення.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(hwid))
            {
                message = "У ліцензії немає ID комп'ютера.";
                return false;
            }

            string currentHwid = GetHardwareId().Trim().ToUpperInvariant();

            if (hwid != currentHwid)
            {
                message = "Цей ключ створений для іншого комп'ютера.";
                return false;
            }

            if (!DateTime.TryParseExact(
                start,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime startDate))
            {
                message = "Невірна дата початку ліцензії.";
                return false;
            }

            if (!DateTime.TryParseExact(
                expire,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime expireDate))
            {
                message = "Невірна дата закінчення ліцензії.";
                return false;
            }

            // Both ends are inclusive under the checks below, so START equal to EXPIRE gives a
            // one-day licence.
            if (expireDate.Date < startDate.Date)
            {
                message = "Дата закінчення менша за дату початку.";
                return false;
            }

            if (DateTime.Today < startDate.Date)
            {
                message = "Ця ліцензія ще не активна.\n\nПочаток: " + startDate.ToString("dd.MM.yyyy");
                return false;
            }

            if (DateTime.Today > expireDate.Date)
            {
                message = "Термін ліцензії закінчився.\n\nЗакінчилась: " + expireDate.ToString("dd.MM.yyyy");
                return false;
            }

            return true;
        }

        private static bool TryParseDateLicenseCode(string code, out string payload, out string signature)
        {
            payload = "";
            signature = "";

            try
            {
                // A valid key splits into exactly three parts: the prefix, the base64url payload
                // and the hex signature. Neither encoding contains a dot, so any extra dot gives
                // more parts and is rejected.
                string[] parts = code.Trim().Split('.', StringSplitOptions.None);

                if (parts.Length != 3)
                    return false;

                if (!parts[0].Equals("CYRERA2", StringComparison.OrdinalIgnoreCase))
                    return false;

                // Invalid base64 throws FormatException, which the catch below turns into false.
                byte[] bytes = Base64UrlDecode(parts[1]);
                payload = Encoding.UTF8.GetString(bytes);
                signature = parts[2].Trim().ToUpperInvariant();

                if (string.IsNullOrWhiteSpace(payload))
                    return false;

                if (string.IsNullOrWhiteSpace(signature))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static Dictionary<string, string> ParsePayload(string payload)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Fields are separated by '|' and split at their first '='. A repeated key keeps its
            // last value, and a part with no '=', or one that starts with '=', is skipped.
            string[] parts = payload.Split('|', StringSplitOptions.None);

            foreach (string part in parts)
            {
                int pos = part.IndexOf('=');

                if (pos <= 0)
                    continue;

                string key = part.Substring(0, pos).Trim();
                string value = part.Substring(pos + 1).Trim();

                if (!string.IsNullOrWhiteSpace(key))
                    dict[key] = value;
            }

            return dict;
        }

        /// <summary>
        /// Uses the same rules as ParsePayload, applied to each line of license.dat.
        /// </summary>
        private static Dictionary<string, string> ReadKeyValueLines(string[] lines)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (string line in lines)
            {
                int pos = line.IndexOf('=');

                if (pos <= 0)
                    continue;

                string key = line.Substring(0, pos).Trim();
                string value = line.Substring(pos + 1).Trim();

                if (!string.IsNullOrWhiteSpace(key))
                    values[key] = value;
            }

            return values;
        }

        private static string GetValue(Dictionary<string, string> values, string key)
        {
            return values.ContainsKey(key) ? values[key] : "";
        }

        public static string GenerateDateLicenseCode(
            string client,
            string phone,
            string type,
            DateTime startDate,
            DateTime expireDate,
            string hardwareId)
        {
            client = CleanPayloadValue(client);
            phone = CleanPayloadValue(phone);
            // An empty type defaults to FULL, the only type that IsDateLicenseValid accepts.
            type = string.IsNullOrWhiteSpace(type) ? "FULL" : type.Trim().ToUpperInvariant();
            hardwareId = (hardwareId ?? "").Trim().ToUpperInvariant();

            string start = startDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string expire = expireDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            // The signature covers this exact string, and verification recomputes it over the
            // decoded payload, so any change to the string invalidates the key.
            string payload =
                "CLIENT=" + client + "|" +
                "PHONE=" + phone + "|" +
                "TYPE=" + type + "|" +
                "START=" + start + "|" +
                "EXPIRE=" + expire + "|" +
                "HWID=" + hardwareId;

            string signature = CreateDateLicenseSignature(payload);

            byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
            string encodedPayload = Base64UrlEncode(payloadBytes);

            // Produces three dot-separated parts, the form that TryParseDateLicenseCode expects.
            return "CYRERA2." + encodedPayload + "." + signature;
        }

        private static string CleanPayloadValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            // '|' and '=' in a client name or phone number become spaces, so they cannot create
            // extra payload fields.
            return value.Trim()
                .Replace("|", " ")
                .Replace("=", " ");
        }

        private static byte[] Base64UrlDecode(string text)
        {
            string normal = text
                .Replace('-', '+')
                .Replace('_', '/');

            // Example: an unpadded input of length 6 has remainder 2 and gets "==", and one of
            // length 7 gets "="; remainder 1 cannot come from valid base64, and FromBase64String
            // throws.
            switch (normal.Length % 4)
            {
                case 2:
                    normal += "==";
                    break;

                case 3:
                    normal += "=";
                    break;
            }

            return Convert.FromBase64String(normal);
        }

        private static string Base64UrlEncode(byte[] bytes)
        {
            // Padding is trimmed here, so Base64UrlDecode has to add it back before decoding.
            return Convert.ToBase64String(bytes)
                .Replace('+', '-')
                .Replace('/', '_')
                .TrimEnd('=');
        }

        /// <summary>
        /// The "CYRERA2|" prefix keeps these signatures distinct from the yearly-licence HMAC,
        /// which uses "LICENSE|".
        /// </summary>
        private static string CreateDateLicenseSignature(string payload)
        {
            string data = "CYRERA2|" + payload;

            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Secret));

            byte[] bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));

            return BitConverter.ToString(bytes)
                .Replace("-", "")
                .ToUpperInvariant();
        }

        /// <summary>
        /// Expects KASA-year-hash with exactly three dash-separated parts; the final comparison is
        /// exact and case-sensitive, so callers upper-case the code first.
        /// </summary>
        private static bool IsLicenseCodeValid(string code, string hardwareId)
        {
            if (!code.StartsWith("KASA-"))
                return false;

            string[] parts = code.Split('-', StringSplitOptions.None);

            if (parts.Length != 3)
                return false;

            if (!int.TryParse(parts[1], out int year))
                return false;

            // A code for a past year is rejected before its hash is compared.
            if (year < DateTime.Today.Year)
                return false;

            string expected = GenerateCode(year, hardwareId);

            return code == expected;
        }

        private static string CreateOldLicenseSignature(string code, string expireText, string hardwareId)
        {
            string data = "LICENSE|" + code + "|" + expireText + "|" + hardwareId;

            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Secret));

            byte[] bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));

            return BitConverter.ToString(bytes)
                .Replace("-", "")
                .ToUpperInvariant();
        }

        private static bool IsOldLicenseSignatureValid(
            string code,
            string expireText,
            string hardwareId,
            string signature)
        {
            string expected = CreateOldLicenseSignature(code, expireText, hardwareId);

            return signature == expected;
        }

        private static int GetYearFromCode(string code)
        {
            // Called only after IsLicenseCodeValid has succeeded, so the second part is known to
            // parse as an int.
            return int.Parse(code.Split('-', StringSplitOptions.None)[1]);
        }

        /// <summary>
        /// The suffix is the first 6 hex characters of SHA-256 over "KASA|year|hwid|Secret", so the
        /// same year and hardware ID always give the same code.
        /// </summary>
        public static string GenerateCode(int year, string hardwareId)
        {
            string raw =
                "KASA|" +
                year + "|" +
                hardwareId + "|" +
                Secret;

            using var sha = SHA256.Create();

            byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));

            string hash = BitConverter.ToString(bytes)
                .Replace("-", "")
                .ToUpperInvariant()
                .Substring(0, 6);

            return "KASA-" + year + "-" + hash;
        }
    }
}
