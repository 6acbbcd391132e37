using Cyrera.Services;
using Xunit;

namespace Cyrera.Tests
{
    public class PasswordManagerTests : TestFolder
    {
        [Fact]
        public void PasswordsAreWrittenReadBackAndTheMasterIsKept()
        {
            PasswordManager.LoadPasswords();

            Assert.Equal(
                new[]
                {
                    "ADMIN=" + PasswordManager.AdminPassword,
                    "CASHIER=" + PasswordManager.CashierPassword,
                    "MASTER=" + PasswordManager.MasterPassword
                },
                File.ReadAllLines("passwords.txt"));

            File.WriteAllLines("passwords.txt", new[] { "ADMIN=admin1", "CASHIER=kasa2", "MASTER=owner3" });
            PasswordManager.LoadPasswords();

            Assert.Equal("admin1", PasswordManager.AdminPassword);
            Assert.Equal("kasa2", PasswordManager.CashierPassword);
            Assert.Equal("owner3", PasswordManager.MasterPassword);

            PasswordManager.SavePasswords("admin4", "kasa5");
            PasswordManager.LoadPasswords();

            Assert.Equal("admin4", PasswordManager.AdminPassword);
            Assert.Equal("kasa5", PasswordManager.CashierPassword);
            Assert.Equal("owner3", PasswordManager.MasterPassword);
        }
    }
}
