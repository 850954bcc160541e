using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.KaspiSbpPlugin;
using Brarovo.Front.Api.KaspiSbpPlugin.Properties;
using CustomerDisplay;
using KaspiApi;
using Xunit;

namespace KaspiQrPlugin.Tests
{
    /// <summary>
    /// One run's front: the stand-in front with a fresh data folder, the Kaspi replacement and the
    /// customer display on loopback, the plug-in's settings pointing at them, the plug-in created
    /// once as the front creates it, and the device linked to trade point 777 from the plugins menu.
    /// </summary>
    public sealed class FrontFixture : IDisposable
    {
        public const string Phone = "+77001112233";
        public readonly StandInFront Front;
        public readonly KaspiApiServer Kaspi;
        public readonly CustomerDisplayServer Display;
        public readonly string DisplayPng;
        public readonly Exception StartError;

        public FrontFixture()
        {
            var dataDirectory = Path.Combine(Path.GetTempPath(), "kaspiqr-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataDirectory);
            Front = new StandInFront(dataDirectory);
            Kaspi = new KaspiApiServer(new[] { "777", "888" }, pollingInterval: 1, scanWaitTimeout: 3, confirmationTimeout: 30);
            Kaspi.Start(FreePort());
            DisplayPng = Path.Combine(dataDirectory, "customer-qr.png");
            var displayUrl = $"http://127.0.0.1:{FreePort()}";
            Display = new CustomerDisplayServer(displayUrl, DisplayPng);
            Display.Start();

            Settings.Default["base_url"] = Kaspi.Url + "r2/v01";
            Settings.Default["certificate_password"] = "";
            Settings.Default["customer_qr_url"] = displayUrl;
            Settings.Default["qr_display_type"] = 2;
            Settings.Default["interval"] = TimeSpan.FromSeconds(1);

            try { new KaspiSbpPlugin(); }
            catch (Exception e) { StartError = e; }

            Front.ViewManager.NumberAnswers.Enqueue(777);
            Front.PressPluginButton("KaspiQr: Номер заведения");
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Kaspi.Dispose();
            Display.Dispose();
        }

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(100);
            }
        }

        public string Operation(string name, Guid orderId) => Front.CallExternalOperation("SbpPluginOperations", name, orderId);

        /// <summary>Prints the bill of a new order and returns the QR token on it.</summary>
        public string PrintBill(Guid orderId) => Front.PrintBill(orderId).Single().AfterFooter.Element("qrcode").Value;

        /// <summary>An order paid by QR: billed, scanned and confirmed, and closed by the poll timer.</summary>
        public (Guid OrderId, string QrToken) PaidOrder(decimal sum)
        {
            var orderId = Front.CreateOrder(sum);
            return (orderId, PayByQr(orderId));
        }

        /// <summary>Bills the order, scans and confirms its QR, waits until the poll timer closes it.</summary>
        public string PayByQr(Guid orderId)
        {
            var token = PrintBill(orderId);
            Kaspi.Scan(token, Phone);
            Kaspi.Confirm(token);
            WaitFor(() => Front.GetOrderById(orderId).Status == Brarovo.Front.Api.Data.Orders.OrderStatus.Closed);
            return token;
        }

        public bool HasMessage(string kind, string text)
        {
            lock (Front.Messages) return Front.Messages.Any(m => m.Kind == kind && m.Text == text);
        }
    }

    [CollectionDefinition("front")]
    public class FrontCollection : ICollectionFixture<FrontFixture> { }
}
