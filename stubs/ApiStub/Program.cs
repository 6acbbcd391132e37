// Local replacement for the outside servers that Cyrera calls and that these machines cannot reach:
// the Checkbox fiscal API (PrroService), the bank's exchange rates (ExchangeRateService) and the
// device monitor with its public-IP lookup (DeviceMonitorService). It listens on 127.0.0.1 only.
//
//   dotnet run --project stubs/ApiStub -- PORT LICENSE_KEY PIN
//
// Then point the program at it:
//   CYRERA_CHECKBOX_URL=http://127.0.0.1:PORT
//   CYRERA_PRIVATBANK_URL=http://127.0.0.1:PORT
//   CYRERA_MONITOR_URL=http://127.0.0.1:PORT/monitor
//   CYRERA_IP_URL=http://127.0.0.1:PORT/ip
using System.Text.Json.Nodes;

if (args.Length < 3)
{
    Console.WriteLine("Usage: ApiStub PORT LICENSE_KEY PIN");
    return 1;
}

ApiStub.StubServer.Create(int.Parse(args[0]), args[1], args[2]).Run();
return 0;

namespace ApiStub
{
    public static class StubServer
    {
        public static WebApplication Create(int port, string licenseKey, string pinCode)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);

            WebApplication app = builder.Build();
            var checkbox = new CheckboxState();
            var monitorEvents = new List<JsonNode?>();

            // Checkbox: every call but the sign-in must carry a token that the sign-in issued.
            app.Use(async (context, next) =>
            {
                string path = context.Request.Path.Value ?? "";
                string authorization = context.Request.Headers.Authorization.ToString();

                if (path.StartsWith("/api/v1/") && path != "/api/v1/cashier/signinPinCode" &&
                    !(authorization.StartsWith("Bearer ") && checkbox.HasToken(authorization.Substring(7))))
                {
                    await Message(401, "Потрібна авторизація касира").ExecuteAsync(context);
                    return;
                }

                await next(context);
            });

            app.MapPost("/api/v1/cashier/signinPinCode", async (HttpRequest request) =>
            {
                JsonNode? body = await ReadJson(request);
                string pin = body?["pin_code"]?.GetValue<string>() ?? "";

                if (request.Headers["X-License-Key"].ToString() != licenseKey || pin != pinCode)
                    return Message(401, "Невірний ключ ліцензії каси або PIN-код касира");

                return Results.Json(new { access_token = checkbox.IssueToken() });
            });

            // Shifts and receipts come back finished at once (OPENED, CLOSED, DONE), whereas the
            // Checkbox API answers with an intermediate status, finishes them in the background
            // and is then polled.
            app.MapPost("/api/v1/shifts", () => checkbox.OpenShift());
            app.MapPost("/api/v1/shifts/close", () => checkbox.CloseShift());
            app.MapGet("/api/v1/shifts/{id}", (string id) => checkbox.GetShift(id));
            app.MapPost("/api/v1/receipts/sell", async (HttpRequest request) =>
                checkbox.Sell(await ReadJson(request), "http://" + request.Host + "/check/"));
            app.MapGet("/api/v1/receipts/{id}", (string id) => checkbox.GetReceipt(id));

            // The bank: the rates of the data file shipped beside the stub.
            app.MapGet("/p24api/pubinfo", () =>
                Results.Text(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "rates.json")), "application/json"));

            // The device monitor: keeps and prints each event; GET lists them.
            app.MapPost("/monitor", async (HttpRequest request) =>
            {
                JsonNode? monitorEvent = await ReadJson(request);

                lock (monitorEvents)
                    monitorEvents.Add(monitorEvent);

                Console.WriteLine("Monitor event: " + monitorEvent?.ToJsonString());
                return Results.Ok();
            });

            app.MapGet("/monitor", () =>
            {
                lock (monitorEvents)
                    return Results.Json(monitorEvents.ToList());
            });

            // The public-IP lookup: the caller's address as text.
            app.MapGet("/ip", (HttpContext context) => context.Connection.RemoteIpAddress?.ToString() ?? "");

            return app;
        }

        internal static IResult Message(int statusCode, string message)
        {
            return Results.Json(new { message }, statusCode: statusCode);
        }

        private static async Task<JsonNode?> ReadJson(HttpRequest request)
        {
            string text = await new StreamReader(request.Body).ReadToEndAsync();
            return text.Trim() == "" ? null : JsonNode.Parse(text);
        }
    }

    /// <summary>
    /// Cashier tokens, shifts and receipts of one Checkbox cash register.
    /// </summary>
    internal class CheckboxState
    {
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly Dictionary<string, Shift> shifts = new Dictionary<string, Shift>();
        private readonly Dictionary<string, Receipt> receipts = new Dictionary<string, Receipt>();
        private Shift? openShift;
        private int lastFiscalCode;

        public string IssueToken()
        {
            lock (this)
            {
                string token = Guid.NewGuid().ToString("N");
                tokens.Add(token);
                return token;
            }
        }

        public bool HasToken(string token)
        {
            lock (this)
                return tokens.Contains(token);
        }

        public IResult OpenShift()
        {
            lock (this)
            {
                if (openShift != null)
                    return StubServer.Message(400, "Зміна вже відкрита");

                openShift = new Shift(Guid.NewGuid().ToString(), (++lastFiscalCode).ToString());
                shifts[openShift.Id] = openShift;
                return Results.Json(openShift.ToJson());
            }
        }

        public IResult CloseShift()
        {
            lock (this)
            {
                if (openShift == null)
                    return StubServer.Message(400, "Не знайдено відкриту зміну");

                openShift.Status = "CLOSED";
                Shift closed = openShift;
                openShift = null;
                return Results.Json(closed.ToJson());
            }
        }

        public IResult GetShift(string id)
        {
            lock (this)
            {
                return shifts.TryGetValue(id, out Shift? shift)
                    ? Results.Json(shift.ToJson())
                    : StubServer.Message(404, "Зміну не знайдено");
            }
        }

        /// <summary>
        /// A sale, or a return when related_receipt_id is given. Prices and payments are in
        /// kopiyky, quantities in thousandths.
        /// </summary>
        public IResult Sell(JsonNode? body, string checkUrl)
        {
            string id = body?["id"]?.GetValue<string>() ?? "";
            string? relatedId = body?["related_receipt_id"]?.GetValue<string>();

            decimal goodsTotal = (body?["goods"]?.AsArray() ?? new JsonArray())
                .Sum(x => x!["good"]!["price"]!.GetValue<decimal>() * x["quantity"]!.GetValue<decimal>() / 1000m);

            decimal paid = (body?["payments"]?.AsArray() ?? new JsonArray())
                .Sum(x => x!["value"]!.GetValue<decimal>());

            lock (this)
            {
                if (id == "")
                    return StubServer.Message(422, "Не вказано id чека");

                if (openShift == null)
                    return StubServer.Message(400, "Зміну не відкрито");

                if (paid < Math.Round(goodsTotal, MidpointRounding.AwayFromZero))
                    return StubServer.Message(422, "Сума оплат менша за суму товарів");

                if (relatedId != null && !receipts.ContainsKey(relatedId))
                    return StubServer.Message(400, "Чек для повернення не знайдено");

                string fiscalCode = (++lastFiscalCode).ToString();
                var receipt = new Receipt(id, fiscalCode, checkUrl + fiscalCode);
                receipts[id] = receipt;
                return Results.Json(receipt.ToJson());
            }
        }

        public IResult GetReceipt(string id)
        {
            lock (this)
            {
                return receipts.TryGetValue(id, out Receipt? receipt)
                    ? Results.Json(receipt.ToJson())
                    : StubServer.Message(404, "Чек не знайдено");
            }
        }

        private class Shift
        {
            public Shift(string id, string fiscalCode)
            {
                Id = id;
                FiscalCode = fiscalCode;
            }

            public string Id { get; }

            public string FiscalCode { get; }

            public string Status { get; set; } = "OPENED";

            public object ToJson() => new { id = Id, status = Status, fiscal_code = FiscalCode };
        }

        private record Receipt(string Id, string FiscalCode, string TaxUrl)
        {
            public object ToJson() => new { id = Id, status = "DONE", fiscal_code = FiscalCode, tax_url = TaxUrl, barcode = FiscalCode };
        }
    }
}
