/*
 * Record of store-wide settings: the shop's identity and contacts, the default cashier name, the
 * receipt footer, bank transfer details, and Prro connection options. Every string has a non-null
 * default, so a freshly created object can be saved and shown as it is. StoreSettingsWindow
 * creates exactly such an object when the table is empty.
 */
namespace Cyrera.Models
{
    public class StoreSettings
    {
        public int Id { get; set; }

        public string StoreName { get; set; } = "МАГАЗИН САНТЕХНІКА";

        public string OwnerName { get; set; } = "Іван Петренко";

        public string Address { get; set; } = "Київська область, м. Приклад, вул. Зразкова, 1";

        public string Phone { get; set; } = "+380000000000";

        public string Email { get; set; } = "shop@mail.example";

        public string CashierName { get; set; } = "Олена";

        public string ReceiptFooter { get; set; } = "Дякуємо за покупку!";

        public string BankName { get; set; } = "ПриватБанк";

        public string BankRecipientName { get; set; } = "";

        public string BankRecipientCode { get; set; } = "";

        public string BankIban { get; set; } = "";

        public string BankPaymentPurpose { get; set; } = "Оплата товару";
        // ПРРО
        public bool PrroEnabled { get; set; } = false;

        /// <summary>
        /// Prro starts disabled and in test mode. StoreSettingsWindow neither shows nor edits any
        /// Prro field, so these keep whatever the stored row holds.
        /// </summary>
        public bool PrroTestMode { get; set; } = true;
        public string PrroProvider { get; set; } = "Checkbox";
        public string PrroApiToken { get; set; } = "";
        public string PrroCashRegisterId { get; set; } = "";
        public string PrroCashierLogin { get; set; } = "";
        public string PrroCashierPassword { get; set; } = "";
        public string PrroPointName { get; set; } = "";
        public string PrroTaxGroup { get; set; } = "";
    }
}
