/*
 * Reports this installation to a remote monitoring endpoint by posting one JSON event. The two
 * public methods only choose the event name. SendEventAsync gathers the license code from the
 * license file, a hardware id, the machine name, the assembly version and the public IP, and then
 * posts them together with a fixed token. Every helper catches its own exceptions and returns a
 * fallback, and SendEventAsync catches everything else, so callers never get an exception or a
 * result from this class.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Cyrera.Services
{
    public static class DeviceMonitorService
    {
        // Без /dev в кінці. CYRERA_MONITOR_URL, коли задана, замінює цю адресу.
        private static string MonitorUrl =>
            Environment.GetEnvironmentVariable("CYRERA_MONITOR_URL") ?? "https://script.google.com/macros/s/YOUR_SCRIPT_ID/exec";

        // ТОЧНО такий самий, як у скрипті моніторингу
        private const string ApiToken = "YOUR_API_TOKEN";

        /// <summary>
        /// Sends a "START" event. The call completes normally even when the post fails.
        /// </summary>
        public static async Task SendStartEventAsync()
        {
            await SendEventAsync("START");
        }

        /// <summary>
        /// Sends a "HEARTBEAT" event. How often it is sent depends entirely on callers.
        /// </summary>
        public static async Task SendHeartbeatEventAsync()
        {
            await SendEventAsync("HEARTBEAT");
        }

        private static async Task SendEventAsync(
            string eventName)
        {
            try
            {
                // The license file is read again on every event, so a change to it shows up in the
                // next event.
                string licenseCode =
                    GetLicenseCodeFromFile();

                string hardwareId =
                    LicenseManager.GetHardwareId();

                string computerName =
                    Environment.MachineName;

                string appVersion =
                    GetAppVersion();

                // Awaited before the post, so one event can take up to about 3 s for this lookup
                // plus 5 s for the post.
                string ipAddress =
                    await GetPublicIpAsync();

                // JsonSerializer keeps member names as written by default, so the JSON keys are
                // exactly these camelCase names.
                var data =
                    new
                    {
                        apiToken =
                            ApiToken,

                        licenseCode =
                            licenseCode,

                        hardwareId =
                            hardwareId,

                        computerName =
                            computerName,

                        appVersion =
                            appVersion,

                        ipAddress =
                            ipAddress,

                        eventName =
                            eventName
                    };

                string json =
                    JsonSerializer.Serialize(data);

                using HttpClient client =
                    new HttpClient();

                // Must be set before the client sends its first request. The 5 s limit bounds how
                // long a hanging endpoint can delay the awaiting caller.
                client.Timeout =
                    TimeSpan.FromSeconds(5);

                using StringContent content =
                    new StringContent(
                        json,
                        Encoding.UTF8,
                        "application/json");

                // The response status is not inspected. Only an exception, such as no network or a
                // timeout, reaches the catch below.
                await client.PostAsync(
                    MonitorUrl,
                    content);
            }
            catch
            {
                // Якщо інтернету немає або сервіс моніторингу тимчасово недоступний,
                // програма працює далі як зазвичай.
            }
        }

        /// <summary>
        /// Returns the service's response body trimmed of whitespace, or an empty string on any
        /// error. When the lookup fails, the event is still sent with an empty ipAddress.
        /// </summary>
        private static async Task<string>
            GetPublicIpAsync()
        {
            try
            {
                using HttpClient client =
                    new HttpClient();

                client.Timeout =
                    TimeSpan.FromSeconds(3);

                // CYRERA_IP_URL, коли задана, замінює цю адресу.
                return (await client.GetStringAsync(
                    Environment.GetEnvironmentVariable("CYRERA_IP_URL") ?? "https://api.ipify.org"))
                    .Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Reads license.dat from a Cyrera folder under the user's roaming ApplicationData. The
        /// first line that starts with CODE= in any letter case and has a non-blank value wins; for
        /// example, "code=  AB12 " gives "AB12". A missing file, no matching line, or a read error
        /// each give "DEMO".
        /// </summary>
        private static string GetLicenseCodeFromFile()
        {
            try
            {
                string appDir =
                    System.IO.Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.ApplicationData),
                        "Cyrera");

                string filePath =
                    System.IO.Path.Combine(
                        appDir,
                        "license.dat");

                if (!System.IO.File.Exists(filePath))
                    return "DEMO";

                foreach (string line in
                         System.IO.File.ReadAllLines(filePath))
                {
                    if (line.StartsWith(
                        "CODE=",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        // 5 is the length of "CODE=", so only the value after it is kept.
                        string value =
                            line.Substring(5).Trim();

                        // A line whose value is blank, such as "CODE=  ", is skipped and the
                        // search goes on to later lines.
                        if (!string.IsNullOrWhiteSpace(value))
                            return value;
                    }
                }

                return "DEMO";
            }
            catch
            {
                return "DEMO";
            }
        }

        private static string GetAppVersion()
        {
            try
            {
                Version? version =
                    System.Reflection.Assembly
                    .GetExecutingAssembly()
                    .GetName()
                    .Version;

                if (version == null)
                    return "1.0.0";

                return version.ToString();
            }
            catch
            {
                return "1.0.0";
            }
        }
    }
}
