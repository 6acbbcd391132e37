/*
 * Runs tests against an in-process HTTP stub instead of the real outside services. The constructor
 * picks a free loopback port, starts ApiStub.StubServer on it with a fixed licence key and PIN,
 * and then points the program's Checkbox, PrivatBank, monitor and IP-lookup environment variables
 * at that address. xUnit builds a new instance for each test, so each test gets its own server and
 * port. Dispose stops and disposes the server before the base folder cleanup runs.
 */
using System.Net;
using System.Net.Sockets;
using Cyrera.Models;
using Microsoft.AspNetCore.Builder;

namespace Cyrera.Tests
{
    /// <summary>
    /// Starts the replacement server of stubs/ApiStub in this process on a free port and points
    /// the program's outside addresses at it.
    /// </summary>
    public abstract class ApiStubTest : TestFolder
    {
        /// <summary>
        /// The stub is created with this key and the PIN below, so any settings built from them are
        /// accepted by it.
        /// </summary>
        protected const string LicenseKey = "TEST-LICENSE-KEY";
        protected const string Pin = "4321";

        protected readonly string BaseUrl;

        private readonly WebApplication server;

        protected ApiStubTest()
        {
            // This must be set before the server is created, because the port passed to it is read
            // back out of this URL.
            BaseUrl = "http://127.0.0.1:" + FreePort();
            server = ApiStub.StubServer.Create(new Uri(BaseUrl).Port, LicenseKey, Pin);
            server.StartAsync().GetAwaiter().GetResult();

            // These are process-wide variables, and the constructor sets them again for each test,
            // so a test that overrides one affects only itself.
            Environment.SetEnvironmentVariable("CYRERA_CHECKBOX_URL", BaseUrl);
            Environment.SetEnvironmentVariable("CYRERA_PRIVATBANK_URL", BaseUrl);
            Environment.SetEnvironmentVariable("CYRERA_MONITOR_URL", BaseUrl + "/monitor");
            Environment.SetEnvironmentVariable("CYRERA_IP_URL", BaseUrl + "/ip");
        }

        /// <summary>
        /// The settings PrroSettingsWindow saves for Checkbox.
        /// </summary>
        protected static StoreSettings CheckboxSettings(string pin = Pin)
        {
            // The cash register id carries LicenseKey and the password carries the PIN the stub
            // was started with; passing another pin, for example "0000", makes the stub refuse the
            // sign-in.
            return new StoreSettings
            {
                PrroEnabled = true,
                PrroProvider = "Checkbox",
                PrroCashRegisterId = LicenseKey,
                PrroCashierPassword = pin,
                PrroCashierLogin = "Олена"
            };
        }

        /// <summary>
        /// Port 0 lets the operating system choose a free port; the listener is stopped straight
        /// away, so the port is only free at that moment and may be taken later.
        /// </summary>
        protected static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public override void Dispose()
        {
            // The server is stopped before the base Dispose runs, so no request is still being
            // handled during folder cleanup.
            server.StopAsync().GetAwaiter().GetResult();
            server.DisposeAsync().AsTask().GetAwaiter().GetResult();
            base.Dispose();
        }
    }
}
