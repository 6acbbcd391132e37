/*
 * Checks LicenseManager without a saved licence: the program is in demo mode, full features are
 * refused, and products are capped at one hundred. Each kind of activation code that does not fit
 * is refused with its own message. After those failures the program is still in demo mode and no
 * license.dat is written.
 */
using System.Text;
using Cyrera.Services;
using Xunit;

namespace Cyrera.Tests
{
    public class LicenseManagerTests : TestFolder
    {
        [Fact]
        public void WithoutLicenceTheProgramIsInDemoMode()
        {
            Assert.True(LicenseManager.IsDemoMode());

            Assert.False(LicenseManager.CanUseFullFeature("Звіти", out string featureMessage));
            Assert.Contains("Звіти", featureMessage);
        }

        [Fact]
        public void DemoAllowsOneHundredProducts()
        {
            // The limit sits between 99 and 100: 99 is allowed, while 100 is refused with a
            // message naming the number.
            Assert.True(LicenseManager.CanAddProduct(99, out _));

            Assert.False(LicenseManager.CanAddProduct(100, out string message));
            Assert.Contains("100", message);
        }

        [Fact]
        public void CodesThatDoNotFitAreRefusedAndDemoStays()
        {
            Assert.False(LicenseManager.ActivateLicense("  ", out string empty));
            Assert.Equal("Введи код ліцензії.", empty);

            // Next year's number keeps the code from failing as expired, so the refusal must come
            // from the machine check.
            string year = (DateTime.Today.Year + 1).ToString();
            Assert.False(LicenseManager.ActivateLicense("kasa-" + year + "-abcdef", out string otherMachine));
            Assert.Equal("Невірний код ліцензії для цього комп'ютера", otherMachine);

            // The payload names this machine's hardware id and a far expiry date, so only the
            // signature can make it fail.
            string payload =
                "CLIENT=Магазин|PHONE=+380000000000|TYPE=FULL|START=2026-01-01|EXPIRE=2099-12-31|HWID=" +
                LicenseManager.GetHardwareId();
            // The payload is encoded as base64url: padding is removed and '+' and '/' are
            // replaced. It is placed between the CYRERA2 prefix and a signature of 64 'A'
            // characters.
            string unsigned = "CYRERA2." +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_') +
                "." + new string('A', 64);
            Assert.False(LicenseManager.ActivateLicense(unsigned, out string badSignature));
            Assert.Equal("Невірний підпис ліцензії.", badSignature);

            Assert.True(LicenseManager.IsDemoMode());
            Assert.False(File.Exists(Path.Combine(LicenseFolder, "license.dat")));
        }
    }
}
