/*
 * Fetches the bank's published buy rate for a currency code and derives the store's buy rate from
 * it. GetPrivatBankBuyRateAsync downloads a JSON array of rates, picks the entry whose ccy
 * matches, and returns its buy value as a decimal, or null on any failure. CalculateStoreBuyRate
 * then takes the fixed discount off that value and rounds the result to two places.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Cyrera.Services
{
    public static class ExchangeRateService
    {
        /// <summary>
        /// One client is shared by every call of this static class instead of being created per
        /// request.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Amount in hryvnias that CalculateStoreBuyRate subtracts from the bank's buy rate.
        /// </summary>
        private const decimal StoreDiscountUah = 1.50m;

        /// <summary>
        /// Повертає курс купівлі валюти ПриватБанку.
        /// </summary>
        public static async Task<decimal?> GetPrivatBankBuyRateAsync(string currency)
        {
            try
            {
                // Upper-cased so that "usd " and "USD" both match the ccy values, which are also
                // upper-cased in the comparison below.
                currency = currency.Trim().ToUpper();

                // CYRERA_PRIVATBANK_URL, when set, replaces the bank's address.
                string url = (Environment.GetEnvironmentVariable("CYRERA_PRIVATBANK_URL") ?? "https://api.privatbank.ua") +
                    "/p24api/pubinfo?json&exchange&coursid=5";

                string json = await httpClient.GetStringAsync(url);

                var rates = JsonSerializer.Deserialize<System.Collections.Generic.List<PrivatRateItem>>(json);

                var rate = rates?.FirstOrDefault(x => x.ccy.ToUpper() == currency);

                if (rate == null)
                    return null;

                // Commas become dots, so a value such as "41,25" parses as 41.25 under the
                // invariant culture.
                if (!decimal.TryParse(
                    rate.buy.Replace(",", "."),
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out decimal privatBuyRate))
                {
                    return null;
                }

                return privatBuyRate;
            }
            catch
            {
                // Network errors, bad JSON and a null currency all end here as null, which is the
                // same result as an unknown currency.
                return null;
            }
        }

        /// <summary>
        /// Курс касіра для клієнта.
        /// Мінус 1.50 грн від курсу ПриватБанку.
        /// </summary>
        public static decimal CalculateStoreBuyRate(decimal privatBuyRate)
        {
            decimal storeRate = privatBuyRate - StoreDiscountUah;

            // Страховка: якщо раптом курс не більший 1.50 грн, не робимо нуль або мінус.
            if (storeRate <= 0)
                storeRate = privatBuyRate;

            // Example: 41.2567 - 1.50 = 39.7567, rounded to 39.76; a bank rate of 1.20 gives
            // -0.30, so 1.20 is returned unchanged.
            return Math.Round(storeRate, 2);
        }

        /// <summary>
        /// The property names match the JSON keys exactly, because JsonSerializer matches names
        /// case-sensitively by default.
        /// </summary>
        private class PrivatRateItem
        {
            public string ccy { get; set; } = "";
            public string base_ccy { get; set; } = "";
            public string buy { get; set; } = "";
            public string sale { get; set; } = "";
        }
    }
}
