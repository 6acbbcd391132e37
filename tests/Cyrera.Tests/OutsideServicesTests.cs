/*
 * Checks the program's calls to outside services, all pointed at the stub by ApiStubTest: the bank
 * buy rate, the store rate derived from it, the start event sent to the monitor, and a PRRO log
 * row written to the database. The monitor test reads the stub's recorded events back over HTTP to
 * check what was sent.
 */
using System.Text.Json;
using Cyrera.Data;
using Cyrera.Services;
using Xunit;

namespace Cyrera.Tests
{
    public class OutsideServicesTests : ApiStubTest
    {
        [Fact]
        public async Task BuyRateComesFromTheBank()
        {
            // The currency code is matched without regard to case, and a currency the bank does
            // not list gives null rather than an error.
            Assert.Equal(41.25m, await ExchangeRateService.GetPrivatBankBuyRateAsync("usd"));
            Assert.Null(await ExchangeRateService.GetPrivatBankBuyRateAsync("GBP"));
        }

        [Fact]
        public void StoreRateIsTheBankRateLessOneFifty()
        {
            // Worked number: 41.25 less 1.50 gives 39.75.
            Assert.Equal(39.75m, ExchangeRateService.CalculateStoreBuyRate(41.25m));
            // A rate that the discount would bring to zero or below stays as it is.
            Assert.Equal(1.20m, ExchangeRateService.CalculateStoreBuyRate(1.20m));
        }

        [Fact]
        public async Task StartEventReachesTheMonitor()
        {
            await DeviceMonitorService.SendStartEventAsync();

            using var client = new HttpClient();
            using JsonDocument events = JsonDocument.Parse(await client.GetStringAsync(BaseUrl + "/monitor"));
            JsonElement received = Assert.Single(events.RootElement.EnumerateArray());

            Assert.Equal("START", received.GetProperty("eventName").GetString());
            Assert.Equal(LicenseManager.GetHardwareId(), received.GetProperty("hardwareId").GetString());
            // With no licence saved, the licence code is sent as DEMO.
            Assert.Equal("DEMO", received.GetProperty("licenseCode").GetString());
            // The address is the one served by the stub, since CYRERA_IP_URL points at its /ip
            // path.
            Assert.Equal("127.0.0.1", received.GetProperty("ipAddress").GetString());
        }

        [Fact]
        public void PrroLogIsWritten()
        {
            PrroLogService.Add("Checkbox", "Відкриття зміни", true, "OPENED", "ПРРО-зміну відкрито", cashShiftId: 3);

            using var db = new AppDbContext();
            var log = Assert.Single(db.PrroLogs);
            Assert.Equal("OPENED", log.Status);
            Assert.Equal(3, log.CashShiftId);
        }
    }
}
