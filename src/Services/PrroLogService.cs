/*
 * Writes one PrroLog row per call to record a fiscal-register action. Each call opens its own
 * AppDbContext, so the entry is saved separately from any context the caller is using.
 */
using System;
using Cyrera.Data;
using Cyrera.Models;

namespace Cyrera.Services
{
    public static class PrroLogService
    {
        // Записує технічну дію з ПРРО у лог.
        // Безпечний метод: навіть якщо запис не вдасться, не кладе продажу/ревізію.
        public static void Add(
            string provider,
            string action,
            bool success,
            string status,
            string message,
            string receiptNumber = "",
            string fiscalReceiptId = "",
            string fiscalNumber = "",
            int? saleId = null,
            int? returnItemId = null,
            int? cashShiftId = null,
            string error = "")
        {
            try
            {
                using (var db = new AppDbContext())
                {
                    // Null strings become "", so no stored text field is null; the optional IDs
                    // stay null when they are not given.
                    var item = new PrroLog
                    {
                        CreatedAt = DateTime.Now,
                        Provider = provider ?? "",
                        Action = action ?? "",
                        Success = success,
                        Status = status ?? "",
                        Message = message ?? "",
                        ReceiptNumber = receiptNumber ?? "",
                        FiscalReceiptId = fiscalReceiptId ?? "",
                        FiscalNumber = fiscalNumber ?? "",
                        SaleId = saleId,
                        ReturnItemId = returnItemId,
                        CashShiftId = cashShiftId,
                        Error = error ?? ""
                    };

                    db.PrroLogs.Add(item);
                    // Saved at once; any failure, including a database error, is swallowed by the
                    // catch below, and the caller gets no sign of it.
                    db.SaveChanges();
                }
            }
            catch
            {
                // Лог — не критична операція.
            }
        }
    }
}
