// Stand-in of the customer display service (display type 2): listens at customer_qr_url, takes
// what the plug-in's CustomerQr sends, writes the last QR picture to a PNG file and prints one line
// a call.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace CustomerDisplay
{
    public sealed class CustomerDisplayServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string pngPath;

        public CustomerDisplayServer(string url, string pngPath)
        {
            this.pngPath = pngPath;
            listener.Prefixes.Add(url.TrimEnd('/') + "/");
        }

        /// <summary>What the display shows now: the last line printed, and whether a QR is on it.</summary>
        public string LastLine { get; private set; }
        public bool Showing { get; private set; }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    Serve(context);
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();

        void Serve(HttpListenerContext context)
        {
            var body = JObject.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
            var path = context.Request.Url.AbsolutePath.TrimEnd('/');
            if (path.EndsWith("/show"))
            {
                using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)body["Image"]))))
                    image.Save(pngPath, ImageFormat.Png);
                Showing = true;
                LastLine = $"[{body["Type"]}] shown: {body["Text"]}, sum {body["Sum"]}, payment methods {string.Join(", ", body["PaymentMethods"])}; QR in {pngPath}";
            }
            else if (path.EndsWith("/hide"))
            {
                Showing = false;
                LastLine = $"[{body["Type"]}] cleared";
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            if (LastLine != null) Console.WriteLine(LastLine);
            context.Response.Close();
        }
    }

    static class Program
    {
        // CustomerDisplay.exe [URL] [PNG]: defaults http://localhost:9150 and customer-qr.png
        static void Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : "http://localhost:9150";
            var server = new CustomerDisplayServer(url, args.Length > 1 ? args[1] : "customer-qr.png");
            server.Start();
            Console.WriteLine("Customer display stand-in at " + url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
