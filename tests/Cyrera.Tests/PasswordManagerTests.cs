/*
 * Checks that PasswordManager keeps passwords.txt in ADMIN, CASHIER and MASTER lines holding the
 * stored forms, not the plain passwords. Loading a missing file writes one with default values.
 * Loading a file of plain values rewrites it in stored form. Saving replaces only the admin and
 * cashier entries and keeps the master.
 */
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

            // The file must hold exactly the three values the properties expose, in this order.
            Assert.Equal(
                new[]
                {
                    "ADMIN=" + PasswordManager.AdminPassword,
                    "CASHIER=" + PasswordManager.CashierPassword,
                    "MASTER=" + PasswordManager.MasterPassword
                },
                File.ReadAllLines("passwords.txt"));
            // The stored admin value must match the default plain password.
            Assert.True(PasswordManager.Verify("ADMIN_PASSWORD", PasswordManager.AdminPassword));

            File.WriteAllLines("passwords.txt", new[] { "ADMIN=admin1", "CASHIER=kasa2", "MASTER=owner3" });
            PasswordManager.LoadPasswords();

            Assert.True(PasswordManager.Verify("admin1", PasswordManager.AdminPassword));
            Assert.True(PasswordManager.Verify("kasa2", PasswordManager.CashierPassword));
            Assert.True(PasswordManager.Verify("owner3", PasswordManager.MasterPassword));
            Assert.False(PasswordManager.Verify("kasa2", PasswordManager.AdminPassword));
            // Loading rewrote the file, so the plain admin password is no longer in it.
            Assert.DoesNotContain("admin1", File.ReadAllText("passwords.txt"));

            PasswordManager.SavePasswords("admin4", "kasa5");
            PasswordManager.LoadPasswords();

            Assert.True(PasswordManager.Verify("admin4", PasswordManager.AdminPassword));
            Assert.True(PasswordManager.Verify("kasa5", PasswordManager.CashierPassword));
            // SavePasswords takes only admin and cashier values, so the master from the earlier
            // file is still accepted.
            Assert.True(PasswordManager.Verify("owner3", PasswordManager.MasterPassword));
            Assert.DoesNotContain("kasa5", File.ReadAllText("passwords.txt"));
        }
    }
}
