/*
 * Runs PrroService against the Checkbox stub. Tests cover signing in, opening, querying and
 * closing a shift, fiscalizing a sale with ApplyResultToSale, and a return. Settings that must not
 * reach the service and a server that cannot be reached must both give a failed result. Each test
 * starts on a fresh stub, so a shift opened in one test is never seen by another.
 */
using Cyrera.Models;
using Cyrera.Services;
using Xunit;

namespace Cyrera.Tests
{
    public class PrroServiceTests : ApiStubTest
    {
        /// <summary>
        /// Fails the test at once, with the service's error as the message, if the shift does not
        /// open.
        /// </summary>
        private static async Task<PrroResult> OpenShift(StoreSettings settings)
        {
            PrroResult opened = await PrroService.OpenPrroShiftAsync(settings);
            Assert.True(opened.Success, opened.Error);
            return opened;
        }

        /// <summary>
        /// A cash sale of two lines as CashierWindow.CompleteSale records and fiscalizes it.
        /// </summary>
        private static async Task<Sale> SellTwoItems(StoreSettings settings)
        {
            // The total matches the lines: 250.50 plus 2 × 50 gives 350.50.
            var sale = new Sale { Id = 7, ReceiptNumber = "20261213120000", TotalAmount = 350.50m, PaymentMethod = "Готівка" };
            var items = new List<SaleItem>
            {
                new SaleItem { SaleId = 7, ProductId = 1, ProductName = "Змішувач", Article = "ZM-1", Quantity = 1, SellPrice = 250.50m, Total = 250.50m },
                new SaleItem { SaleId = 7, ProductId = 2, ProductName = "Шланг", Article = "", Quantity = 2, SellPrice = 50m, Total = 100m }
            };

            // The result is copied onto the sale, so the checks read the sale's fiscal fields
            // rather than the result.
            PrroResult result = await PrroService.CreatePrroReceiptForSaleAsync(sale, items, settings);
            PrroService.ApplyResultToSale(sale, result);
            return sale;
        }

        [Fact]
        public async Task TestConnectionSignsIn()
        {
            PrroResult result = await PrroService.TestPrroConnectionAsync(CheckboxSettings());

            Assert.True(result.Success, result.Error);
            Assert.Equal("AuthOk", result.Status);
        }

        [Fact]
        public async Task OpenedShiftReportsOpenStatus()
        {
            StoreSettings settings = CheckboxSettings();
            PrroResult opened = await OpenShift(settings);

            // The ReceiptId from opening the shift serves as the shift id for the status query.
            PrroResult status = await PrroService.GetPrroShiftStatusAsync(settings, opened.ReceiptId);

            Assert.True(status.Success, status.Error);
            Assert.Equal(opened.ReceiptId, status.ReceiptId);
            Assert.Contains("open", status.Status.ToLower());
        }

        [Fact]
        public async Task SaleIsFiscalizedAndAppliedToTheSale()
        {
            StoreSettings settings = CheckboxSettings();
            await OpenShift(settings);

            Sale sale = await SellTwoItems(settings);

            Assert.True(sale.IsFiscalized, sale.FiscalError);
            Assert.Equal("DONE", sale.FiscalStatus);
            Assert.Equal("Checkbox", sale.FiscalProvider);
            Assert.NotEqual("", sale.FiscalReceiptId);
            Assert.NotEqual("", sale.FiscalNumber);
            // The QR link is built from the stub's address, so it starts with BaseUrl.
            Assert.StartsWith(BaseUrl, sale.FiscalQrUrl);
        }

        [Fact]
        public async Task ReturnOfOneItemIsFiscalized()
        {
            StoreSettings settings = CheckboxSettings();
            await OpenShift(settings);
            Sale sale = await SellTwoItems(settings);

            // One of the two hoses is returned, against the sale fiscalized just before.
            var returnItem = new ReturnItem { ProductId = 2, ProductName = "Шланг", Quantity = 1, SellPrice = 50m, Total = 50m, SaleId = sale.Id };
            PrroResult result = await PrroService.CreatePrroReturnReceiptAsync(sale, returnItem, settings);

            Assert.True(result.Success, result.Error);
            Assert.Equal("DONE", result.Status);
            // A return gets its own fiscal number, different from the sale's.
            Assert.NotEqual(sale.FiscalNumber, result.FiscalNumber);
        }

        [Fact]
        public async Task ClosedShiftReportsClosedStatus()
        {
            StoreSettings settings = CheckboxSettings();
            PrroResult opened = await OpenShift(settings);

            PrroResult closed = await PrroService.ClosePrroShiftAsync(settings);
            PrroResult status = await PrroService.GetPrroShiftStatusAsync(settings, opened.ReceiptId);

            Assert.True(closed.Success, closed.Error);
            Assert.Contains("close", status.Status.ToLower());
        }

        [Fact]
        public async Task SettingsThatCannotReachCheckboxAreRefused()
        {
            // Disabled PRRO and a provider other than Checkbox are each refused with their own
            // status.
            StoreSettings disabled = CheckboxSettings();
            disabled.PrroEnabled = false;
            Assert.Equal("Disabled", (await PrroService.OpenPrroShiftAsync(disabled)).Status);

            StoreSettings otherProvider = CheckboxSettings();
            otherProvider.PrroProvider = "Вчасно.Каса";
            Assert.Equal("ProviderNotConnected", (await PrroService.OpenPrroShiftAsync(otherProvider)).Status);

            // An empty PIN is refused with an error naming the PIN. A wrong PIN reaches the stub
            // and fails with its 401.
            PrroResult noPin = await PrroService.OpenPrroShiftAsync(CheckboxSettings(""));
            Assert.False(noPin.Success);
            Assert.Contains("PIN", noPin.Error);

            PrroResult wrongPin = await PrroService.OpenPrroShiftAsync(CheckboxSettings("0000"));
            Assert.False(wrongPin.Success);
            Assert.Contains("401", wrongPin.Error);
        }

        [Fact]
        public async Task ClosingWithNoOpenShiftSaysSoForTheCashier()
        {
            // No shift is opened first, and the stub is new, so nothing is open.
            PrroResult result = await PrroService.ClosePrroShiftAsync(CheckboxSettings());

            // CashierWindow treats this message as a shift that is already closed.
            Assert.False(result.Success);
            Assert.Contains("не знайдено відкриту зміну", result.Error.ToLower());
        }

        [Fact]
        public async Task ClosingWhenCheckboxIsUnreachableFailsWithoutThrowing()
        {
            // This port came from FreePort and nothing listens on it, so the connection is
            // refused; the override lasts only for this test.
            Environment.SetEnvironmentVariable("CYRERA_CHECKBOX_URL", "http://127.0.0.1:" + FreePort());

            PrroResult result = await PrroService.ClosePrroShiftAsync(CheckboxSettings());

            Assert.False(result.Success);
            // The failure comes back as an Error result; if the call threw instead, the await
            // above would fail the test.
            Assert.Equal("Error", result.Status);
        }
    }
}
