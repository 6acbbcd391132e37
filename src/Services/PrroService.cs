/*
 * Sends a store's fiscal operations to the Checkbox HTTP API and reports each outcome as a
 * PrroResult instead of throwing. The public Prro* methods are the entry points: each one checks
 * the settings, then hands Checkbox work to a matching Checkbox* method. The two other named
 * providers, and any other provider string, get a failed result. Each Checkbox* method signs the
 * cashier in by PIN through GetCheckboxAccessTokenAsync, builds its own short-lived HttpClient
 * with the token, sends JSON and reads fields from the reply; receipt-creating calls then poll the
 * receipt until Checkbox reports DONE or ERROR. ApplyResultToSale copies a finished result onto
 * the Sale record, and nothing is kept between calls, so every operation signs in again.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Cyrera.Models;

namespace Cyrera.Services
{
    /// <summary>
    /// Every member is static and no field holds data between calls, so each operation stands alone
    /// and concurrent calls share only the environment variable read by CheckboxApiBaseUrl.
    /// </summary>
    public static class PrroService
    {
        /// <summary>
        /// CYRERA_CHECKBOX_URL, when set, points every Checkbox call at another server, such as the
        /// local replacement in stubs/ApiStub. It is read at each call.
        /// </summary>
        private static string CheckboxApiBaseUrl =>
            Environment.GetEnvironmentVariable("CYRERA_CHECKBOX_URL") ?? "https://api.checkbox.ua";

        /// <summary>
        /// Dispatches by exact, case-sensitive comparison of PrroProvider. The guards run in a
        /// fixed order, so a missing settings object gives an empty Provider, and a disabled PRRO
        /// gives status Disabled before the provider is looked at. Only "Checkbox" reaches the
        /// network; the two other listed names get status ProviderNotConnected, and any other
        /// value, including null, falls to the unknown-provider error.
        /// </summary>
        public static async Task<PrroResult> TestPrroConnectionAsync(StoreSettings? settings)
        {
            if (settings == null)
            {
                // Provider is the empty string because there is no settings object to read it
                // from.
                return CreateErrorResult("", "Error", "Налаштування магазину не знайдено");
            }

            if (!settings.PrroEnabled)
            {
                return CreateErrorResult(
                    settings.PrroProvider,
                    "Disabled",
                    "ПРРО вимкнено");
            }

            if (settings.PrroProvider == "Checkbox")
            {
                return await TestCheckboxConnectionAsync(settings);
            }

            if (settings.PrroProvider == "Вчасно.Каса")
            {
                return CreateProviderNotConnectedResult(settings.PrroProvider);
            }

            if (settings.PrroProvider == "Cashalot")
            {
                return CreateProviderNotConnectedResult(settings.PrroProvider);
            }

            return CreateErrorResult(
                settings.PrroProvider,
                "Error",
                "Невідомий ПРРО-провайдер");
        }

        /// <summary>
        /// Uses the same guard order as TestPrroConnectionAsync; the Checkbox branch posts an empty
        /// JSON object to open a shift.
        /// </summary>
        public static async Task<PrroResult> OpenPrroShiftAsync(StoreSettings? settings)
        {
            if (settings == null)
            {
                return CreateErrorResult("", "Error", "Налаштування магазину не знайдено");
            }

            if (!settings.PrroEnabled)
            {
                return CreateErrorResult(settings.PrroProvider, "Disabled", "ПРРО вимкнено");
            }

            if (settings.PrroProvider == "Checkbox")
            {
                return await OpenCheckboxShiftAsync(settings);
            }

            if (settings.PrroProvider == "Вчасно.Каса")
            {
                return CreateProviderNotConnectedResult(settings.PrroProvider);
            }

            if (settings.PrroProvider == "Cashalot")
            {
                return CreateProviderNotConnectedResult(settings.PrroProvider);
            }

            return CreateErrorResult(settings.PrroProvider, "Error", "Невідомий ПРРО-провайдер");
        }

        /// <summary>
        /// CloseCheckboxShiftAsync does not check PrroEnabled itself, so this wrapper is where a
        /// disabled PRRO is stopped before a close request goes out.
        /// </summary>
        public static async Task<PrroResult> ClosePrroShiftAsync(StoreSettings? settings)
        {
            if (settings == null)
            {
                return CreateErrorResult("", "Error", "Налаштування магазину не знайдено");
            }

            if (!settings.PrroEnabled)
            {
                return CreateErrorResult(settings.PrroProvider, "Disabled", "ПРРО вимкнено");
            }

            if (settings.PrroProvider == "Checkbox")
            {
                return await CloseCheckboxShiftAsync(settings);
            }

            if (settings.PrroProvider == "Вчасно.Каса")
            {
                return CreateProviderNotConnectedResult(settings.PrroProvider);
            }

            if (settings.PrroProvider == "Cashalot")
            {
                return CreateProviderNotConnectedResult(settings.PrroProvider);
            }

            return CreateErrorResult(settings.PrroProvider, "Error", "Невідомий ПРРО-провайдер");
        }

        /// <summary>
        /// The blank shiftId check comes after the enabled check and before the provider match, so
        /// an empty id is rejected even for a provider that is not connected; the Checkbox branch
        /// repeats the check itself.
        /// </summary>
        public static async Task<PrroResult> GetPrroShiftStatusAsync(StoreSettings? settings, string shiftId)
        {
            if (settings == null)
            {
                return CreateErrorResult("", "Error", "Налаштування магазину не знайдено");
            }

            if (!settings.PrroEnabled)
            {
                return CreateErrorResult(settings.PrroProvider, "Disabled", "ПРРО вимкнено");
            }

            if (string.IsNullOrWhiteSpace(shiftId))
            {
                return CreateErrorResult(settings.PrroProvider, "Error", "ID ПРРО-зміни порожній");
            }

            if (settings.PrroProvider == "Checkbox")
            {
                return await GetCheckboxShiftStatusAsync(settings, shiftId);
            }

            if (settings.PrroProvider == "Вчасно.Каса")
            {
                return CreateProviderNotConnectedResult(settings.PrroProvider);
            }

            if (settings.PrroProvider == "Cashalot")
            {
                return CreateProviderNotConnectedResult(settings.PrroProvider);
            }

            return CreateErrorResult(settings.PrroProvider, "Error", "Невідомий ПРРО-провайдер");
        }

        /// <summary>
        /// When Checkbox is chosen, sends a fixed one-item cash receipt that takes nothing from the
        /// store's sales.
        /// </summary>
        public static async Task<PrroResult> CreateTestPrroReceiptAsync(StoreSettings? settings)
        {
            if (settings == null)
            {
                return CreateErrorResult("", "Error", "Налаштування магазину не знайдено");
            }

            if (!settings.PrroEnabled)
            {
                return CreateErrorResult(settings.PrroProvider, "Disabled", "ПРРО вимкнено");
            }

            if (settings.PrroProvider == "Checkbox")
            {
                return await CreateTestCheckboxReceiptAsync(settings);
            }

            if (settings.PrroProvider == "Вчасно.Каса")
            {
                return CreateProviderNotConnectedResult(settings.PrroProvider);
            }

            if (settings.PrroProvider == "Cashalot")
            {
                return CreateProviderNotConnectedResult(settings.PrroProvider);
            }

            return CreateErrorResult(settings.PrroProvider, "Error", "Невідомий ПРРО-провайдер");
        }

        /// <summary>
        /// Does not check sale or saleItems here. CreateCheckboxReceiptForSaleAsync rejects a null
        /// sale and a null or empty item list, and for the other providers those arguments are
        /// never read.
        /// </summary>
        public static async Task<PrroResult> CreatePrroReceiptForSaleAsync(
            Sale? sale,
            List<SaleItem>? saleItems,
            StoreSettings? settings)
        {
            if (settings == null)
            {
                return CreateErrorResult("", "Error", "Налаштування магазину не знайдено");
            }

            if (!settings.PrroEnabled)
            {
                return CreateErrorResult(settings.PrroProvider, "Disabled", "ПРРО вимкнено");
            }

            if (settings.PrroProvider == "Checkbox")
            {
                return await CreateCheckboxReceiptForSaleAsync(sale, saleItems, settings);
            }

            if (settings.PrroProvider == "Вчасно.Каса")
            {
                return CreateProviderNotConnectedResult(settings.PrroProvider);
            }

            if (settings.PrroProvider == "Cashalot")
            {
                return CreateProviderNotConnectedResult(settings.PrroProvider);
            }

            return CreateErrorResult(settings.PrroProvider, "Error", "Невідомий ПРРО-провайдер");
        }

        /// <summary>
        /// Unlike the sale wrapper, this one checks originalSale and returnItem itself, after the
        /// enabled check and before the provider match, so a missing sale or return item is
        /// reported even for a provider that is not connected.
        /// </summary>
        public static async Task<PrroResult> CreatePrroReturnReceiptAsync(
            Sale? originalSale,
            ReturnItem? returnItem,
            StoreSettings? settings)
        {
            if (settings == null)
            {
                return CreateErrorResult("", "Error", "Налаштування магазину не знайдено");
            }

            if (!settings.PrroEnabled)
            {
                return CreateErrorResult(settings.PrroProvider, "Disabled", "ПРРО вимкнено");
            }

            if (originalSale == null)
            {
                return CreateErrorResult(settings.PrroProvider, "Error", "Оригінальний чек не знайдено");
            }

            if (returnItem == null)
            {
                return CreateErrorResult(settings.PrroProvider, "Error", "Повернення не знайдено");
            }

            if (settings.PrroProvider == "Checkbox")
            {
                return await CreateCheckboxReturnReceiptAsync(originalSale, returnItem, settings);
            }

            if (settings.PrroProvider == "Вчасно.Каса")
            {
                return CreateProviderNotConnectedResult(settings.PrroProvider);
            }

            if (settings.PrroProvider == "Cashalot")
            {
                return CreateProviderNotConnectedResult(settings.PrroProvider);
            }

            return CreateErrorResult(settings.PrroProvider, "Error", "Невідомий ПРРО-провайдер");
        }

        /// <summary>
        /// Builds a one-line return receipt linked to the original fiscal receipt and posts it to
        /// the sell endpoint with is_return set. It checks neither PrroEnabled, the provider, nor
        /// the license key and PIN, so a direct caller must pass complete settings. Any exception,
        /// including one from sign-in or from an amount too large for int, becomes a result with
        /// status Exception.
        /// </summary>
        public static async Task<PrroResult> CreateCheckboxReturnReceiptAsync(
            Sale originalSale,
            ReturnItem returnItem,
            StoreSettings settings)
        {
            try
            {
                // Without the original receipt's id there is nothing to put in related_receipt_id,
                // so the method stops here, before signing in.
                if (string.IsNullOrWhiteSpace(originalSale.FiscalReceiptId))
                {
                    return new PrroResult
                    {
                        Success = false,
                        Provider = "Checkbox",
                        Status = "Error",
                        Error = "У оригінального фіскального чека немає FiscalReceiptId."
                    };
                }

                // A rejected sign-in throws from this call and lands in the catch at the end of
                // the method.
                var accessToken = await GetCheckboxAccessTokenAsync(
                    settings.PrroCashRegisterId,
                    settings.PrroCashierPassword,
                    settings.PrroApiToken
                );

                // This locally generated id is the one polled later, whereas the sale and test
                // paths poll the id returned by Checkbox.
                var returnReceiptId = Guid.NewGuid().ToString();

                // BaseAddress is set, so the relative path in PostAsync resolves against
                // CheckboxApiBaseUrl; only the bearer header is set on this client.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(15);
                client.BaseAddress = new Uri(CheckboxApiBaseUrl);
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessToken);

                // Price comes from the per-unit SellPrice and the payment from the line Total,
                // each rounded to kopiyky on its own. For example, 2 units at 49.995 send a price
                // of 5000, and a Total of 99.99 sends a payment of 9999.
                var priceKopiyky = ToKopiyky(returnItem.SellPrice);
                var itemTotalKopiyky = ToKopiyky(returnItem.Total);
                // Quantity is scaled to thousandths, so returning 3 units sends 3000.
                var reportItemQuantity = returnItem.Quantity * 1000;

                // A blank article falls back to a code built from the product id; ProductId 42
                // gives PRODUCT-42.
                var itemCode = returnItem.Article;
                if (string.IsNullOrWhiteSpace(itemCode))
                {
                    itemCode = "PRODUCT-" + returnItem.ProductId.ToString();
                }

                // The payment type follows the original sale's method, so a cash sale is refunded
                // as CASH and every other method as CASHLESS.
                var paymentType = GetCheckboxPaymentType(originalSale.PaymentMethod);

                // Anonymous property names are serialized as written, which gives the snake_case
                // field names in the request body.
                var payload = new
                {
                    id = returnReceiptId,
                    related_receipt_id = originalSale.FiscalReceiptId,
                    goods = new[]
                    {
                        new
                        {
                            good = new
                            {
                                code = itemCode,
                                name = returnItem.ProductName,
                                header = "",
                                price = priceKopiyky,
                                tax = new[] { 8 }
                            },
                            quantity = reportItemQuantity,
                            is_return = true
                        }
                    },
                    payments = new[]
                    {
                        new
                        {
                            type = paymentType,
                            value = itemTotalKopiyky,
                            label = originalSale.PaymentMethod
                        }
                    }
                };

                // Serializing as object makes System.Text.Json write the runtime anonymous type,
                // so all payload properties are emitted.
                var json = JsonSerializer.Serialize<object>(payload);

                using var content = new StringContent(
                    json,
                    Encoding.UTF8,
                    "application/json");

                var response = await client.PostAsync("/api/v1/receipts/sell", content);
                var responseText = await response.Content.ReadAsStringAsync();

                // A rejected request puts the status code's enum name, such as BadRequest, into
                // Status, while the other operations put Error there and the numeric code into the
                // message.
                if (!response.IsSuccessStatusCode)
                {
                    return new PrroResult
                    {
                        Success = false,
                        Provider = "Checkbox",
                        Status = response.StatusCode.ToString(),
                        Error = GetCheckboxErrorMessage(responseText)
                    };
                }

                // If the receipt is still processing when polling ends, the result keeps Success =
                // true with the last status, because this path does not require DONE.
                var result = await WaitForCheckboxReceiptStatusAsync(client, returnReceiptId);
                result.Provider = "Checkbox";

                return result;
            }
            catch (Exception ex)
            {
                // Status is Exception here, while most other Checkbox methods use Error for caught
                // exceptions, so a caller comparing Status has to allow for both.
                return new PrroResult
                {
                    Success = false,
                    Provider = "Checkbox",
                    Status = "Exception",
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Shared by every dispatcher for the two providers that have no API calls here; Status
        /// ProviderNotConnected lets a caller tell this case apart from a failed request.
        /// </summary>
        private static PrroResult CreateProviderNotConnectedResult(string provider)
        {
            return new PrroResult
            {
                Success = false,
                Provider = provider,
                Status = "ProviderNotConnected",
                Error =
                    $"Провайдер \"{provider}\" ще не підключений.\n\n" +
                    "Наразі повністю працює тільки Checkbox. API цього провайдера буде додано окремо."
            };
        }

        /// <summary>
        /// Every dispatcher guard builds its result here, so those results leave ReceiptId,
        /// FiscalNumber and the other fiscal fields at PrroResult's initial values.
        /// </summary>
        private static PrroResult CreateErrorResult(string provider, string status, string error)
        {
            return new PrroResult
            {
                Success = false,
                Provider = provider,
                Status = status,
                Error = error
            };
        }

        /// <summary>
        /// Synchronous despite its Task return: it only checks settings and returns a completed
        /// task through Task.FromResult, with no network call. Every path returns Success = false.
        /// With Checkbox selected and both license key and PIN present it ends with status
        /// NotConnected; for any other provider it skips the credential checks and reaches the same
        /// ending.
        /// </summary>
        public static Task<PrroResult> FiscalizeSaleAsync(
            Sale? sale,
            StoreSettings? settings)
        {
            var result = new PrroResult();

            if (settings == null)
            {
                result.Success = false;
                result.Provider = "";
                // A missing settings object is reported as Disabled here, not as Error as in the
                // other entry points.
                result.Status = "Disabled";
                result.Error = "Налаштування магазину не знайдено";

                return Task.FromResult(result);
            }

            if (!settings.PrroEnabled)
            {
                result.Success = false;
                result.Provider = settings.PrroProvider;
                result.Status = "Disabled";
                result.Error = "ПРРО вимкнено";

                return Task.FromResult(result);
            }

            if (settings.PrroProvider == "Checkbox")
            {
                if (string.IsNullOrWhiteSpace(settings.PrroCashRegisterId))
                {
                    result.Success = false;
                    result.Provider = settings.PrroProvider;
                    result.Status = "Error";
                    result.Error = "Не вказано ключ ліцензії каси Checkbox";

                    return Task.FromResult(result);
                }

                if (string.IsNullOrWhiteSpace(settings.PrroCashierPassword))
                {
                    result.Success = false;
                    result.Provider = settings.PrroProvider;
                    result.Status = "Error";
                    result.Error = "Не вказано PIN-код касира Checkbox";

                    return Task.FromResult(result);
                }
            }

            // Реального API ще немає, тому повертаємо чесно.
            result.Success = false;
            result.Provider = settings.PrroProvider;
            result.Status = "NotConnected";
            result.Error =
                "Дані Checkbox вказані, але реальний API ще не підключено";

            return Task.FromResult(result);
        }

        /// <summary>
        /// Checks credentials only. A successful PIN sign-in that yields a non-empty access token
        /// is the whole test, and no shift or receipt is touched. PrroEnabled is not read here, so
        /// only the dispatcher stops a disabled PRRO.
        /// </summary>
        public static async Task<PrroResult> TestCheckboxConnectionAsync(StoreSettings? settings)
        {
            var result = new PrroResult();
            result.Provider = "Checkbox";

            if (settings == null)
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Налаштування магазину не знайдено";
                return result;
            }

            // The provider is compared exactly, so a name with different casing fails here.
            if (settings.PrroProvider != "Checkbox")
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Для тесту виберіть провайдера Checkbox";
                return result;
            }

            if (string.IsNullOrWhiteSpace(settings.PrroCashRegisterId))
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Не вказано ключ ліцензії каси Checkbox";
                return result;
            }

            if (string.IsNullOrWhiteSpace(settings.PrroCashierPassword))
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Не вказано PIN-код касира Checkbox";
                return result;
            }

            try
            {
                var accessToken = await GetCheckboxAccessTokenAsync(
                    settings.PrroCashRegisterId,
                    settings.PrroCashierPassword,
                    settings.PrroApiToken
                );

                // An OK reply with no access_token field, or a null one, yields an empty string
                // and is treated as a failed test.
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    result.Success = false;
                    result.Status = "Error";
                    result.Error = "Checkbox не повернув access token";
                    return result;
                }

                result.Success = true;
                result.Status = "AuthOk";
                // This class also fills Error on success, so the confirmation text travels in the
                // same field as failure messages.
                result.Error = "Підключення до Checkbox успішне. Токен отримано.";
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Opens a shift by posting an empty JSON object with the token, license key and client
        /// headers. X-Access-Key is added only when an API token is set.
        /// </summary>
        public static async Task<PrroResult> OpenCheckboxShiftAsync(StoreSettings? settings)
        {
            var result = new PrroResult();
            result.Provider = "Checkbox";

            if (settings == null)
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Налаштування магазину не знайдено";
                return result;
            }

            if (settings.PrroProvider != "Checkbox")
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Для відкриття зміни виберіть провайдера Checkbox";
                return result;
            }

            if (string.IsNullOrWhiteSpace(settings.PrroCashRegisterId))
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Не вказано ключ ліцензії каси Checkbox";
                return result;
            }

            if (string.IsNullOrWhiteSpace(settings.PrroCashierPassword))
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Не вказано PIN-код касира Checkbox";
                return result;
            }

            try
            {
                var accessToken = await GetCheckboxAccessTokenAsync(
                    settings.PrroCashRegisterId,
                    settings.PrroCashierPassword,
                    settings.PrroApiToken
                );

                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    result.Success = false;
                    result.Status = "Error";
                    result.Error = "Checkbox не повернув access token";
                    return result;
                }

                // No BaseAddress is set, so the request below uses the full URL built from
                // CheckboxApiBaseUrl.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(15);

                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessToken);

                // The license key is trimmed, matching the trimmed value sent at sign-in.
                client.DefaultRequestHeaders.Add("X-License-Key", settings.PrroCashRegisterId.Trim());
                client.DefaultRequestHeaders.Add("X-Client-Name", "Cyrera POS");
                client.DefaultRequestHeaders.Add("X-Client-Version", "1.0.0");

                if (!string.IsNullOrWhiteSpace(settings.PrroApiToken))
                {
                    client.DefaultRequestHeaders.Add("X-Access-Key", settings.PrroApiToken.Trim());
                }

                using var content = new StringContent(
                    "{}",
                    Encoding.UTF8,
                    "application/json"
                );

                var response = await client.PostAsync(
                    CheckboxApiBaseUrl + "/api/v1/shifts",
                    content
                );

                var responseText = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    var errorMessage = GetCheckboxErrorMessage(responseText);

                    result.Success = false;
                    result.Status = "Error";
                    // The numeric status code goes into the message, for example 422 followed by
                    // the server's message field or the raw body.
                    result.Error =
                        "Checkbox API помилка: " + (int)response.StatusCode + "\n" + errorMessage;

                    return result;
                }

                // ReceiptId carries the shift id in this method, and Status defaults to
                // ShiftCreated when the reply has no status.
                var receiptId = "";
                var status = "ShiftCreated";

                // A success body that is not JSON, or whose id or status is not a string, does not
                // fail the call: the inner catch keeps ShiftCreated and whatever id was read
                // before the error.
                try
                {
                    using var document = JsonDocument.Parse(responseText);
                    var root = document.RootElement;

                    if (root.TryGetProperty("id", out var idProperty))
                    {
                        receiptId = idProperty.GetString() ?? "";
                    }

                    if (root.TryGetProperty("status", out var statusProperty))
                    {
                        status = statusProperty.GetString() ?? "ShiftCreated";
                    }
                }
                catch
                {
                    status = "ShiftCreated";
                }

                result.Success = true;
                result.ReceiptId = receiptId;
                result.Status = status;
                // The full raw reply is appended to the message, so this text can be long.
                result.Error =
                    "Запит на відкриття зміни Checkbox успішно створено.\n\n" +
                    "ID зміни: " + receiptId + "\n" +
                    "Статус: " + status + "\n\n" +
                    "Відповідь Checkbox:\n" + responseText;

                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Unlike the other Checkbox operations, this one does not check PrroEnabled or
        /// PrroProvider. Sign-in errors, timeouts and a success body that is not JSON come back as
        /// a failed result, as in the other operations. The timeout here is 8 s, against 10 to 15 s
        /// elsewhere.
        /// </summary>
        public static async Task<PrroResult> CloseCheckboxShiftAsync(StoreSettings? settings)
        {
            // Status starts as CloseShift, so the three early failures below keep that status
            // instead of Error.
            var result = new PrroResult
            {
                Provider = "Checkbox",
                Status = "CloseShift"
            };

            if (settings == null)
            {
                result.Success = false;
                result.Error = "Налаштування магазину не знайдено.";

                return result;
            }

            if (string.IsNullOrWhiteSpace(settings.PrroCashRegisterId))
            {
                result.Success = false;
                result.Error = "Не вказаний ключ ліцензії каси Checkbox.";

                return result;
            }

            if (string.IsNullOrWhiteSpace(settings.PrroCashierPassword))
            {
                result.Success = false;
                result.Error = "Не вказаний PIN касира Checkbox.";

                return result;
            }

            try
            {
                // The client is created before sign-in, but sign-in uses its own client with its
                // own 10 s limit, so the 8 s timeout applies only to the close request.
                using var client = new HttpClient
                {
                    BaseAddress = new Uri(CheckboxApiBaseUrl),
                    Timeout = TimeSpan.FromSeconds(8)
                };

                var accessToken = await GetCheckboxAccessTokenAsync(
                    settings.PrroCashRegisterId,
                    settings.PrroCashierPassword,
                    settings.PrroApiToken);

                // Clear on a new client removes nothing and only makes the header set explicit.
                // Authorization is added as a raw string, and the license key is sent as stored,
                // without Trim.
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
                client.DefaultRequestHeaders.Add("X-Client-Name", "Cyrera POS");
                client.DefaultRequestHeaders.Add("X-Client-Version", "1.0.0");
                client.DefaultRequestHeaders.Add(
                    "X-License-Key",
                    settings.PrroCashRegisterId);

                // The body is an empty string with a JSON content type, and no X-Access-Key header
                // is sent with this request.
                var response = await client.PostAsync(
                    "/api/v1/shifts/close",
                    new StringContent(
                        "",
                        Encoding.UTF8,
                        "application/json"));

                var responseText = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    result.Success = false;
                    result.Status = "Error";
                    result.Error =
                        "Checkbox API помилка: " +
                        (int)response.StatusCode +
                        "\n" +
                        GetCheckboxErrorMessage(responseText);

                    return result;
                }

                // Reaching this block needs a JSON object body. A missing or null status becomes
                // CLOSING, while a non-object root or a non-string id or status throws into the
                // catch below.
                using (var document = JsonDocument.Parse(responseText))
                {
                    var root = document.RootElement;

                    if (root.TryGetProperty("id", out var idProperty))
                    {
                        result.ReceiptId = idProperty.GetString() ?? "";
                    }

                    if (root.TryGetProperty("status", out var statusProperty))
                    {
                        result.Status = statusProperty.GetString() ?? "CLOSING";
                    }
                    else
                    {
                        result.Status = "CLOSING";
                    }
                }

                result.Success = true;
                // FiscalizedAt is the local clock when the reply was read, not a time taken from
                // Checkbox.
                result.FiscalizedAt = DateTime.Now;
                result.Error = "ПРРО-зміну Checkbox закрито.";

                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Fetches one shift by id and maps its status and fiscal_code onto the result. Like the
        /// close method, it does not check PrroEnabled or the provider.
        /// </summary>
        public static async Task<PrroResult> GetCheckboxShiftStatusAsync(StoreSettings? settings, string shiftId)
        {
            var result = new PrroResult();
            result.Provider = "Checkbox";
            // ReceiptId is preset to the requested id, so failure results also say which shift was
            // asked about.
            result.ReceiptId = shiftId;

            if (settings == null)
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Налаштування магазину не знайдено";
                return result;
            }

            if (string.IsNullOrWhiteSpace(shiftId))
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "ID зміни Checkbox порожній";
                return result;
            }

            if (string.IsNullOrWhiteSpace(settings.PrroCashRegisterId))
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Не вказано ключ ліцензії каси Checkbox";
                return result;
            }

            if (string.IsNullOrWhiteSpace(settings.PrroCashierPassword))
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Не вказано PIN-код касира Checkbox";
                return result;
            }

            try
            {
                var accessToken = await GetCheckboxAccessTokenAsync(
                    settings.PrroCashRegisterId,
                    settings.PrroCashierPassword,
                    settings.PrroApiToken
                );

                using var client = new HttpClient();
                client.BaseAddress = new Uri(CheckboxApiBaseUrl);
                client.Timeout = TimeSpan.FromSeconds(10);

                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessToken);

                client.DefaultRequestHeaders.Add("X-License-Key", settings.PrroCashRegisterId.Trim());
                client.DefaultRequestHeaders.Add("X-Client-Name", "Cyrera POS");
                client.DefaultRequestHeaders.Add("X-Client-Version", "1.0.0");

                if (!string.IsNullOrWhiteSpace(settings.PrroApiToken))
                {
                    client.DefaultRequestHeaders.Add("X-Access-Key", settings.PrroApiToken.Trim());
                }

                // EscapeDataString keeps characters such as / or ? in the id from changing the
                // path; a/b is sent as a%2Fb.
                var response = await client.GetAsync(
                    "/api/v1/shifts/" + Uri.EscapeDataString(shiftId)
                );

                var responseText = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    result.Success = false;
                    result.Status = "Error";
                    result.Error =
                        "Checkbox API помилка при перевірці зміни: " + (int)response.StatusCode + "\n" +
                        GetCheckboxErrorMessage(responseText);

                    return result;
                }

                var shiftStatus = "";

                using (var document = JsonDocument.Parse(responseText))
                {
                    var root = document.RootElement;

                    if (root.TryGetProperty("id", out var idProperty))
                    {
                        // A null id in the reply falls back to the requested id instead of
                        // clearing it.
                        result.ReceiptId = idProperty.GetString() ?? shiftId;
                    }

                    if (root.TryGetProperty("status", out var statusProperty))
                    {
                        shiftStatus = statusProperty.GetString() ?? "";
                    }

                    if (root.TryGetProperty("fiscal_code", out var fiscalCodeProperty))
                    {
                        // ToString accepts fiscal_code as either a string or a number, and a JSON
                        // null gives an empty string.
                        result.FiscalNumber = fiscalCodeProperty.ToString();
                    }
                }

                result.Success = true;
                // Any non-empty status from Checkbox is passed through unchanged; only a missing
                // or blank one becomes Unknown.
                result.Status = string.IsNullOrWhiteSpace(shiftStatus) ? "Unknown" : shiftStatus;
                // This is the time of the check, not of the shift.
                result.FiscalizedAt = DateTime.Now;
                result.Error = "Стан зміни Checkbox отримано.";

                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Status = "Exception";
                result.Error = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Sends a one-item test receipt with fixed goods and a cash payment, then polls it.
        /// Success follows the polling outcome, so a receipt still processing after the loop counts
        /// as a success here.
        /// </summary>
        public static async Task<PrroResult> CreateTestCheckboxReceiptAsync(StoreSettings? settings)
        {
            var result = new PrroResult();
            result.Provider = "Checkbox";

            if (settings == null)
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Налаштування магазину не знайдено";
                return result;
            }

            if (settings.PrroProvider != "Checkbox")
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Для тестового чека виберіть провайдера Checkbox";
                return result;
            }

            if (string.IsNullOrWhiteSpace(settings.PrroCashRegisterId))
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Не вказано ключ ліцензії каси Checkbox";
                return result;
            }

            if (string.IsNullOrWhiteSpace(settings.PrroCashierPassword))
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Не вказано PIN-код касира Checkbox";
                return result;
            }

            try
            {
                var accessToken = await GetCheckboxAccessTokenAsync(
                    settings.PrroCashRegisterId,
                    settings.PrroCashierPassword,
                    settings.PrroApiToken
                );

                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    result.Success = false;
                    result.Status = "Error";
                    result.Error = "Checkbox не повернув access token";
                    return result;
                }

                // This local id is sent as the receipt id, but the id polled afterwards is the one
                // Checkbox returns.
                var receiptId = Guid.NewGuid().ToString();

                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(15);

                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessToken);

                client.DefaultRequestHeaders.Add("X-License-Key", settings.PrroCashRegisterId.Trim());
                client.DefaultRequestHeaders.Add("X-Client-Name", "Cyrera POS");
                client.DefaultRequestHeaders.Add("X-Client-Version", "1.0.0");

                if (!string.IsNullOrWhiteSpace(settings.PrroApiToken))
                {
                    client.DefaultRequestHeaders.Add("X-Access-Key", settings.PrroApiToken.Trim());
                }

                var payload = new
                {
                    // Guid.NewGuid().ToString() дає UUID рівно 36 символів.
                    id = receiptId,
                    cashier_name = string.IsNullOrWhiteSpace(settings.PrroCashierLogin)
                        ? "Cyrera cashier"
                        : settings.PrroCashierLogin.Trim(),
                    department = "Cyrera POS",
                    goods = new[]
                    {
                        new
                        {
                            // The good's price of 100 equals the payment value of 100, and
                            // quantity 1000 is one unit in thousandths, so the line total and the
                            // payment match.
                            good = new
                            {
                                code = "CYRERA-TEST-001",
                                name = "Тестовий товар Cyrera",
                                header = "",
                                price = 100,
                                tax = new[] { 8 }
                            },
                            quantity = 1000,
                            is_return = false
                        }
                    },
                    payments = new[]
                    {
                        new
                        {
                            // The test always pays in cash, whatever payment settings the store
                            // has.
                            type = "CASH",
                            value = 100,
                            label = "Готівка"
                        }
                    },
                    round_to_4 = false,
                    context = "Cyrera POS test receipt",
                    header = "Тестовий чек Checkbox"
                };

                var json = JsonSerializer.Serialize(payload);

                using var content = new StringContent(
                    json,
                    Encoding.UTF8,
                    "application/json"
                );

                var response = await client.PostAsync(
                    CheckboxApiBaseUrl + "/api/v1/receipts/sell",
                    content
                );

                var responseText = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    var errorMessage = GetCheckboxErrorMessage(responseText);

                    result.Success = false;
                    result.Status = "Error";
                    result.Error =
                        "Checkbox API помилка: " + (int)response.StatusCode + "\n" + errorMessage;

                    return result;
                }

                // An OK reply without a string id is treated as a failure, since there would be no
                // id to poll.
                var checkboxReceiptId = "";

                using (var document = JsonDocument.Parse(responseText))
                {
                    var root = document.RootElement;

                    if (root.TryGetProperty("id", out var idProperty))
                    {
                        checkboxReceiptId = idProperty.GetString() ?? "";
                    }
                }

                if (string.IsNullOrWhiteSpace(checkboxReceiptId))
                {
                    result.Success = false;
                    result.Status = "Error";
                    result.Error =
                        "Checkbox створив відповідь, але ID чека не знайдено.\n\n" +
                        responseText;

                    return result;
                }

                // Після створення чека окремо дочікуємося його статусу від Checkbox.
                var finalResult = await WaitForCheckboxReceiptStatusAsync(
                    client,
                    checkboxReceiptId
                );

                // The polling result is returned as is, including Success = true when the receipt
                // is still processing after the loop.
                return finalResult;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Turns a sale and its items into a sell receipt. The checks run in this order: sale,
        /// items, settings, enabled, provider, license key, PIN, so the first missing piece decides
        /// the message. Unlike the test and return paths, the result counts as successful only when
        /// polling ends with status DONE.
        /// </summary>
        public static async Task<PrroResult> CreateCheckboxReceiptForSaleAsync(
            Sale? sale,
            List<SaleItem>? saleItems,
            StoreSettings? settings)
        {
            var result = new PrroResult();
            result.Provider = "Checkbox";

            if (sale == null)
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Продаж не знайдено";
                return result;
            }

            if (saleItems == null || saleItems.Count == 0)
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "У продажі немає товарів";
                return result;
            }

            if (settings == null)
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Налаштування магазину не знайдено";
                return result;
            }

            // This method checks PrroEnabled itself, so a direct call with PRRO disabled returns
            // status Disabled.
            if (!settings.PrroEnabled)
            {
                result.Success = false;
                result.Status = "Disabled";
                result.Error = "ПРРО вимкнено";
                return result;
            }

            if (settings.PrroProvider != "Checkbox")
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Для фіскалізації продажу виберіть провайдера Checkbox";
                return result;
            }

            if (string.IsNullOrWhiteSpace(settings.PrroCashRegisterId))
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Не вказано ключ ліцензії каси Checkbox";
                return result;
            }

            if (string.IsNullOrWhiteSpace(settings.PrroCashierPassword))
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = "Не вказано PIN-код касира Checkbox";
                return result;
            }

            try
            {
                // A rejected sign-in throws here, and the catch below turns it into status Error.
                var accessToken = await GetCheckboxAccessTokenAsync(
                    settings.PrroCashRegisterId,
                    settings.PrroCashierPassword,
                    settings.PrroApiToken
                );

                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    result.Success = false;
                    result.Status = "Error";
                    result.Error = "Checkbox не повернув access token";
                    return result;
                }

                var receiptId = Guid.NewGuid().ToString();

                var goods = new List<object>();

                // Each item becomes one goods line built from SellPrice and Quantity only; the
                // item's own total is not sent.
                foreach (var item in saleItems)
                {
                    // Half a kopiyka rounds away from zero; a SellPrice of 12.345 becomes 1235.
                    var priceKopiyky = ToKopiyky(item.SellPrice);

                    // Checkbox просить quantity у тисячних.
                    // 1 шт = 1000, 2 шт = 2000.
                    var quantityForFiscal = item.Quantity * 1000;

                    var itemCode = item.Article;
                    if (string.IsNullOrWhiteSpace(itemCode))
                    {
                        itemCode = "PRODUCT-" + item.ProductId.ToString();
                    }

                    // Elements are stored as object, and serialization writes each one by its
                    // runtime anonymous type, so every field appears in the JSON.
                    goods.Add(new
                    {
                        good = new
                        {
                            code = itemCode,
                            name = item.ProductName,
                            header = "",
                            price = priceKopiyky,
                            tax = new[] { 8 }
                        },
                        quantity = quantityForFiscal,
                        is_return = false
                    });
                }

                // The payment is the sale total, converted once and not summed from the goods
                // lines. For example, two items at 50.25 send price 5025 and quantity 2000, while
                // a TotalAmount of 100.50 sends 10050.
                var totalKopiyky = ToKopiyky(sale.TotalAmount);

                var paymentType = GetCheckboxPaymentType(sale.PaymentMethod);
                // The sale's own payment method text becomes the payment label.
                var paymentLabel = sale.PaymentMethod;

                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(15);

                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessToken);

                client.DefaultRequestHeaders.Add("X-License-Key", settings.PrroCashRegisterId.Trim());
                client.DefaultRequestHeaders.Add("X-Client-Name", "Cyrera POS");
                client.DefaultRequestHeaders.Add("X-Client-Version", "1.0.0");

                if (!string.IsNullOrWhiteSpace(settings.PrroApiToken))
                {
                    client.DefaultRequestHeaders.Add("X-Access-Key", settings.PrroApiToken.Trim());
                }

                // The receipt header adds the store's own receipt number after the fixed prefix,
                // which links the fiscal receipt to the local sale.
                var payload = new
                {
                    id = receiptId,
                    cashier_name = string.IsNullOrWhiteSpace(settings.PrroCashierLogin)
                        ? "Cyrera cashier"
                        : settings.PrroCashierLogin.Trim(),
                    department = "Cyrera POS",
                    goods = goods,
                    payments = new[]
                    {
                        new
                        {
                            type = paymentType,
                            value = totalKopiyky,
                            label = paymentLabel
                        }
                    },
                    round_to_4 = false,
                    context = "Cyrera POS",
                    header = "Чек Cyrera № " + sale.ReceiptNumber
                };

                var json = JsonSerializer.Serialize(payload);

                using var content = new StringContent(
                    json,
                    Encoding.UTF8,
                    "application/json"
                );

                var response = await client.PostAsync(
                    CheckboxApiBaseUrl + "/api/v1/receipts/sell",
                    content
                );

                var responseText = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    var errorMessage = GetCheckboxErrorMessage(responseText);

                    result.Success = false;
                    result.Status = "Error";
                    result.Error =
                        "Checkbox API помилка при створенні чека: " +
                        (int)response.StatusCode +
                        "\n" +
                        errorMessage;

                    return result;
                }

                var checkboxReceiptId = "";

                using (var document = JsonDocument.Parse(responseText))
                {
                    var root = document.RootElement;

                    if (root.TryGetProperty("id", out var idProperty))
                    {
                        checkboxReceiptId = idProperty.GetString() ?? "";
                    }
                }

                // Polling needs Checkbox's id, so an OK reply without one ends here, with the raw
                // body in the message.
                if (string.IsNullOrWhiteSpace(checkboxReceiptId))
                {
                    result.Success = false;
                    result.Status = "Error";
                    result.Error =
                        "Checkbox створив відповідь, але ID чека не знайдено.\n\n" +
                        responseText;

                    return result;
                }

                // Окремо питаємо у Checkbox реальний статус цього ж receiptId.
                var finalResult = await WaitForCheckboxReceiptStatusAsync(
                    client,
                    checkboxReceiptId
                );

                // Якщо після перевірки прийшов не DONE,
                // то це не успішна фіскалізація.
                if (finalResult.Status != "DONE")
                {
                    finalResult.Success = false;
                }

                return finalResult;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Status = "Error";
                result.Error = ex.Message;
                return result;
            }
        }
        /// <summary>
        /// An amount whose kopiyky exceed the int range makes the cast throw OverflowException,
        /// which the callers' catch blocks turn into a failed result. Negative amounts round the
        /// same way; -0.005 gives -1.
        /// </summary>
        private static int ToKopiyky(decimal amount)
        {
            // Для Checkbox ціни передаються в копійках:
            // 100,50 грн = 10050 копійок.
            return (int)Math.Round(amount * 100, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Only the exact string Готівка maps to CASH. Any other value, including an empty or null
        /// one or different casing, becomes CASHLESS.
        /// </summary>
        private static string GetCheckboxPaymentType(string paymentMethod)
        {
            if (paymentMethod == "Готівка")
            {
                return "CASH";
            }

            // Безготівка / картка / QR
            // передається як CASHLESS.
            return "CASHLESS";
        }

        /// <summary>
        /// Polls GET /api/v1/receipts/{id} with the caller's authorized client until Checkbox
        /// reports DONE or ERROR. It makes at most 10 requests, with a 1 s pause before each one
        /// after the first, so about 9 s of waiting plus request time. It builds the full URL
        /// itself, so it also works with clients that have no BaseAddress. After ten answers that
        /// are not final it returns Success = true with the last status seen, which may be empty.
        /// </summary>
        private static async Task<PrroResult> WaitForCheckboxReceiptStatusAsync(
            HttpClient client,
            string receiptId)
        {
            var result = new PrroResult();
            result.Provider = "Checkbox";
            result.ReceiptId = receiptId;

            // Це не "чекання 3 секунди", а короткий цикл перевірок.
            // Якщо Checkbox уже повернув DONE одразу — виходимо.
            // Якщо ще рахує — повторюємо перевірку.
            for (var attempt = 0; attempt < 10; attempt++)
            {
                if (attempt > 0)
                {
                    // The first check runs at once; the pause only separates later attempts.
                    await Task.Delay(1000);
                }

                var response = await client.GetAsync(
                    CheckboxApiBaseUrl + "/api/v1/receipts/" + Uri.EscapeDataString(receiptId)
                );

                var responseText = await response.Content.ReadAsStringAsync();

                // A failed GET ends polling at once instead of retrying, so a single error
                // response is reported as Error.
                if (!response.IsSuccessStatusCode)
                {
                    var errorMessage = GetCheckboxErrorMessage(responseText);

                    result.Success = false;
                    result.Status = "Error";
                    result.Error =
                        "Checkbox API помилка при перевірці чека: " + (int)response.StatusCode + "\n" +
                        errorMessage;

                    return result;
                }

                var status = "";
                var fiscalCode = "";
                var taxUrl = "";
                var barcode = "";

                // A reply that is not JSON throws here and leaves this method, and each caller's
                // catch turns it into a failed result.
                using (var document = JsonDocument.Parse(responseText))
                {
                    var root = document.RootElement;

                    if (root.TryGetProperty("status", out var statusProperty))
                    {
                        status = statusProperty.GetString() ?? "";
                    }

                    if (root.TryGetProperty("fiscal_code", out var fiscalCodeProperty))
                    {
                        fiscalCode = fiscalCodeProperty.ToString();
                    }

                    if (root.TryGetProperty("tax_url", out var taxUrlProperty))
                    {
                        taxUrl = taxUrlProperty.ToString();
                    }

                    if (root.TryGetProperty("barcode", out var barcodeProperty))
                    {
                        barcode = barcodeProperty.ToString();
                    }
                }

                // These fields are overwritten on every attempt, so the result always reflects the
                // latest reply.
                result.Status = status;
                result.FiscalNumber = fiscalCode;
                // tax_url is used when present; otherwise the barcode text is used, which may be
                // empty.
                result.FiscalQrUrl = !string.IsNullOrWhiteSpace(taxUrl)
                    ? taxUrl
                    : barcode;
                // FiscalizedAt is set on every answer, including answers that are not final, to
                // the local time of that answer.
                result.FiscalizedAt = DateTime.Now;

                // Status comparisons are exact and case-sensitive; any other value, such as
                // CREATED or an empty status, means polling continues.
                if (status == "DONE")
                {
                    result.Success = true;
                    result.Error =
                        "Тестовий чек Checkbox готовий.\n\n" +
                        "ID чека: " + receiptId + "\n" +
                        "Статус: " + status + "\n" +
                        "Фіскальний код: " + fiscalCode + "\n" +
                        "QR / URL: " + result.FiscalQrUrl;

                    return result;
                }

                if (status == "ERROR")
                {
                    result.Success = false;
                    result.Error =
                        "Checkbox повернув помилку по чеку.\n\n" +
                        "ID чека: " + receiptId + "\n" +
                        "Статус: " + status + "\n\n" +
                        responseText;

                    return result;
                }
            }

            // Reached only after ten answers that were neither DONE nor ERROR.
            result.Success = true;
            result.Error =
                "Тестовий чек Checkbox створено, але він ще обробляється.\n\n" +
                "ID чека: " + receiptId + "\n" +
                "Статус: " + result.Status + "\n\n" +
                "Спробуйте перевірити пізніше.";

            return result;
        }

        /// <summary>
        /// Signs the cashier in with the PIN, sends the license key and the optional access key as
        /// headers, and returns access_token from the reply. A non-success status throws with the
        /// server's message. An OK reply without access_token returns an empty string, which the
        /// test, open-shift, test-receipt and sale paths check for.
        /// </summary>
        private static async Task<string> GetCheckboxAccessTokenAsync(
            string licenseKey,
            string pinCode,
            string accessKey)
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(10);

            // Для авторизації за ПІН-кодом ключ ліцензії каси
            // передається в заголовку X-License-Key.
            client.DefaultRequestHeaders.Add("X-License-Key", licenseKey.Trim());
            client.DefaultRequestHeaders.Add("X-Client-Name", "Cyrera POS");
            client.DefaultRequestHeaders.Add("X-Client-Version", "1.0.0");

            // accessKey необов'язковий.
            if (!string.IsNullOrWhiteSpace(accessKey))
            {
                client.DefaultRequestHeaders.Add("X-Access-Key", accessKey.Trim());
            }

            // The PIN is trimmed. Trim on a null PIN or license key throws NullReferenceException,
            // which reaches the caller's catch.
            var payload = new
            {
                pin_code = pinCode.Trim()
            };

            var json = JsonSerializer.Serialize(payload);

            using var content = new StringContent(
                json,
                Encoding.UTF8,
                "application/json"
            );

            var response = await client.PostAsync(
                CheckboxApiBaseUrl + "/api/v1/cashier/signinPinCode",
                content
            );

            var responseText = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                var errorMessage = GetCheckboxErrorMessage(responseText);

                // Callers rely on the catch blocks around this call to turn the exception into a
                // PrroResult.
                throw new System.Exception(
                    "Checkbox API помилка: " + (int)response.StatusCode + "\n" + errorMessage
                );
            }

            // A success body that is not JSON throws JsonException, and a non-string access_token
            // makes GetString throw; neither is caught here.
            using var document = JsonDocument.Parse(responseText);
            var root = document.RootElement;

            if (root.TryGetProperty("access_token", out var tokenProperty))
            {
                return tokenProperty.GetString() ?? "";
            }

            return "";
        }

        /// <summary>
        /// Returns the message field of a JSON error body. It returns the whole text instead when
        /// the body is not JSON, has no message, or the message is null or not a string (GetString
        /// throws and the catch absorbs it). An empty body gives an empty string.
        /// </summary>
        private static string GetCheckboxErrorMessage(string responseText)
        {
            try
            {
                using var document = JsonDocument.Parse(responseText);
                var root = document.RootElement;

                if (root.TryGetProperty("message", out var messageProperty))
                {
                    return messageProperty.GetString() ?? responseText;
                }
            }
            catch
            {
                // Якщо JSON несподіваний — повертаємо весь текст як є.
            }

            return responseText;
        }

        /// <summary>
        /// Overwrites every fiscal field of the sale, so a failed result replaces earlier fiscal
        /// data with its own values and sets IsFiscalized to false. A null for either argument
        /// leaves the sale unchanged. The sale is only changed in memory here, not saved.
        /// </summary>
        public static void ApplyResultToSale(Sale? sale, PrroResult? result)
        {
            if (sale == null || result == null)
            {
                return;
            }

            sale.IsFiscalized = result.Success;
            sale.FiscalProvider = result.Provider;
            // For shift operations ReceiptId holds a shift id, so applying such a result puts that
            // id into FiscalReceiptId, which the return path later sends as related_receipt_id.
            sale.FiscalReceiptId = result.ReceiptId;
            sale.FiscalNumber = result.FiscalNumber;
            sale.FiscalQrUrl = result.FiscalQrUrl;
            sale.FiscalStatus = result.Status;
            sale.FiscalError = result.Error;
            sale.FiscalizedAt = result.FiscalizedAt;
        }
    }
}
