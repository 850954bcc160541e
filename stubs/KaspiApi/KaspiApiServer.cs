// Stand-in of the Kaspi QR API: a small working replacement server on 127.0.0.1 that answers what
// the plug-in's SBP client sends, under any path prefix, with the customer's side (scan, confirm,
// cancel) as calls of its own. State is kept in memory; every answer is computed from the requests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KaspiApi
{
    public class KaspiPayment
    {
        public string QrPaymentId, QrToken, TradePointId, CustomerPhone, TransactionDate;
        public decimal Amount, Returned;
        public string Status = "QrTokenCreated";
        public DateTime CreatedAt = DateTime.Now;
        public decimal Available => Amount - Returned;
    }

    public class KaspiReturn
    {
        public string QrReturnId, QrToken, TradePointId, CustomerPhone;
        public string Status = "QrTokenCreated";
    }

    public sealed class KaspiApiServer : IDisposable
    {
        readonly object sync = new object();
        readonly HashSet<string> tradePoints;
        readonly int pollingInterval, scanWaitTimeout, confirmationTimeout;
        readonly Dictionary<string, (string DeviceId, string TradePointId)> devices = new Dictionary<string, (string, string)>();
        readonly List<KaspiPayment> payments = new List<KaspiPayment>();
        readonly List<KaspiReturn> returns = new List<KaspiReturn>();
        HttpListener listener;
        int nextId = 1000;

        public KaspiApiServer(IEnumerable<string> tradePoints, int pollingInterval = 1, int scanWaitTimeout = 30, int confirmationTimeout = 30)
        {
            this.tradePoints = new HashSet<string>(tradePoints);
            this.pollingInterval = pollingInterval;
            this.scanWaitTimeout = scanWaitTimeout;
            this.confirmationTimeout = confirmationTimeout;
        }

        public string Url { get; private set; }

        public void Start(int port)
        {
            Url = $"http://127.0.0.1:{port}/";
            listener = new HttpListener();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => listener?.Close();

        void Serve(HttpListenerContext context)
        {
            string answer;
            try
            {
                var body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var request = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
                answer = JsonConvert.SerializeObject(Route(context.Request.Url.AbsolutePath, context.Request.QueryString, request));
            }
            catch (Exception ex)
            {
                answer = JsonConvert.SerializeObject(Fail("-999", ex.Message));
            }
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static object Ok(object data) => new { StatusCode = "0", Message = "", Data = data };
        static object Fail(string code, string message) => new { StatusCode = code, Message = message };

        object Route(string path, System.Collections.Specialized.NameValueCollection query, JObject request)
        {
            Match m;
            if (path.EndsWith("/health/ping")) return Ok(null);
            if (path.EndsWith("/device/register")) return RegisterDevice((string)request["DeviceId"], (string)request["TradePointId"]);
            if (path.EndsWith("/qr/create")) return CreateQr((string)request["DeviceToken"], (decimal)request["Amount"]);
            if ((m = Regex.Match(path, "/payment/status/([^/]+)$")).Success) return PaymentStatus(m.Groups[1].Value);
            if (path.EndsWith("/return/create")) return CreateReturn((string)request["DeviceToken"]);
            if ((m = Regex.Match(path, "/return/status/([^/]+)$")).Success) return ReturnStatus(m.Groups[1].Value);
            if (path.EndsWith("/return/operations")) return Operations((string)request["DeviceToken"], (string)request["QrReturnId"], (int?)request["MaxResult"] ?? 10);
            if (path.EndsWith("/payment/details")) return Details(query["QrPaymentId"], query["DeviceToken"]);
            if (path.EndsWith("/payment/return")) return Return((string)request["DeviceToken"], (string)request["QrPaymentId"], (string)request["QrReturnId"], (decimal)request["Amount"]);
            if (path.EndsWith("/customer/scan")) return Customer(() => Scan((string)request["QrToken"], (string)request["Phone"]));
            if (path.EndsWith("/customer/confirm")) return Customer(() => Confirm((string)request["QrToken"]));
            if (path.EndsWith("/customer/cancel")) return Customer(() => CancelPayment((string)request["QrToken"]));
            return Fail("-999", "Unknown path " + path);
        }

        static object Customer(Action action)
        {
            try { action(); return Ok(null); }
            catch (InvalidOperationException ex) { return Fail("-1", ex.Message); }
        }

        string NewId() => Interlocked.Increment(ref nextId).ToString();

        string TradePointOf(string deviceToken)
        {
            lock (sync) return deviceToken != null && devices.TryGetValue(deviceToken.Trim(), out var device) ? device.TradePointId : null;
        }

        object RegisterDevice(string deviceId, string tradePointId)
        {
            lock (sync)
            {
                if (!tradePoints.Contains(tradePointId ?? "")) return Fail("-99000002", "Trade point not found");
                if (devices.Values.Any(d => d.DeviceId == deviceId && d.TradePointId != tradePointId)) return Fail("-1503", "Device is in another trade point");
                var token = Guid.NewGuid().ToString();
                devices[token] = (deviceId, tradePointId);
                return Ok(new { DeviceToken = token });
            }
        }

        object CreateQr(string deviceToken, decimal amount)
        {
            var tradePoint = TradePointOf(deviceToken);
            if (tradePoint == null) return Fail("-1501", "Device not found");
            if (amount <= 0) return Fail("-99000028", "Wrong amount");
            var payment = new KaspiPayment { QrPaymentId = NewId(), QrToken = "kaspiqr-pay-" + Guid.NewGuid().ToString("N"), TradePointId = tradePoint, Amount = amount };
            lock (sync) payments.Add(payment);
            return Ok(new
            {
                payment.QrToken,
                ExpireDate = DateTime.Now.AddSeconds(scanWaitTimeout).ToString("s"),
                payment.QrPaymentId,
                PaymentMethods = new[] { "Gold", "Red", "Loan" },
                QrPaymentBehaviorOptions = new { StatusPollingInterval = pollingInterval, QrCodeScanWaitTimeout = scanWaitTimeout, PaymentConfirmationTimeout = confirmationTimeout }
            });
        }

        KaspiPayment FindPayment(Func<KaspiPayment, bool> match)
        {
            lock (sync) return payments.FirstOrDefault(match);
        }

        object PaymentStatus(string qrPaymentId)
        {
            var payment = FindPayment(p => p.QrPaymentId == qrPaymentId);
            if (payment == null) return Fail("-1601", "Payment not found");
            lock (sync) return Ok(new { payment.Status });
        }

        object CreateReturn(string deviceToken)
        {
            var tradePoint = TradePointOf(deviceToken);
            if (tradePoint == null) return Fail("-1501", "Device not found");
            var refund = new KaspiReturn { QrReturnId = NewId(), QrToken = "kaspiqr-return-" + Guid.NewGuid().ToString("N"), TradePointId = tradePoint };
            lock (sync) returns.Add(refund);
            return Ok(new
            {
                refund.QrToken,
                ExpireDate = DateTime.Now.AddSeconds(scanWaitTimeout).ToString("s"),
                refund.QrReturnId,
                QrReturnBehaviorOptions = new { QrCodeScanEventPollingInterval = pollingInterval, QrCodeScanWaitTimeout = scanWaitTimeout }
            });
        }

        object ReturnStatus(string qrReturnId)
        {
            lock (sync)
            {
                var refund = returns.FirstOrDefault(r => r.QrReturnId == qrReturnId);
                return refund == null ? Fail("-1601", "Return not found") : Ok(new { refund.Status });
            }
        }

        object Operations(string deviceToken, string qrReturnId, int maxResult)
        {
            var tradePoint = TradePointOf(deviceToken);
            if (tradePoint == null) return Fail("-1501", "Device not found");
            lock (sync)
            {
                var refund = returns.FirstOrDefault(r => r.QrReturnId == qrReturnId);
                if (refund?.CustomerPhone == null) return Fail("-1601", "Customer not identified");
                return Ok(payments
                    .Where(p => p.CustomerPhone == refund.CustomerPhone && p.TradePointId == tradePoint && p.Status == "Processed")
                    .OrderByDescending(p => p.CreatedAt).Take(maxResult)
                    .Select(p => new { p.QrPaymentId, p.TransactionDate, Amount = (double)p.Amount }).ToArray());
            }
        }

        object Details(string qrPaymentId, string deviceToken)
        {
            if (TradePointOf(deviceToken) == null) return Fail("-1501", "Device not found");
            var payment = FindPayment(p => p.QrPaymentId == qrPaymentId);
            if (payment == null) return Fail("-1601", "Payment not found");
            lock (sync) return Ok(new { payment.QrPaymentId, payment.TransactionDate, TotalAmount = (double)payment.Amount, AvailableReturnAmount = (double)payment.Available });
        }

        object Return(string deviceToken, string qrPaymentId, string qrReturnId, decimal amount)
        {
            if (TradePointOf(deviceToken) == null) return Fail("-1501", "Device not found");
            var payment = FindPayment(p => p.QrPaymentId == qrPaymentId);
            if (payment == null) return Fail("-1601", "Payment not found");
            lock (sync)
            {
                if (payment.Status != "Processed") return Fail("-99000011", "Payment cannot be returned");
                if (amount > payment.Available) return Fail("-99000005", "Return exceeds the payment");
                payment.Returned += amount;
                return Ok(new { ReturnOperationId = NewId() });
            }
        }

        #region The customer's side

        public KaspiPayment Payment(string qrToken) => FindPayment(p => p.QrToken == qrToken);

        /// <summary>The customer scans a payment or return QR with the phone's app.</summary>
        public void Scan(string qrToken, string phone)
        {
            lock (sync)
            {
                var payment = payments.FirstOrDefault(p => p.QrToken == qrToken);
                if (payment != null && payment.Status == "QrTokenCreated")
                {
                    payment.Status = "Wait";
                    payment.CustomerPhone = phone;
                    return;
                }
                var refund = returns.FirstOrDefault(r => r.QrToken == qrToken);
                if (refund == null || refund.Status != "QrTokenCreated") throw new InvalidOperationException("Nothing to scan");
                refund.Status = "CustomerIdentityObtained";
                refund.CustomerPhone = phone;
            }
        }

        public void Confirm(string qrToken) => Move(qrToken, "Processed");
        public void CancelPayment(string qrToken) => Move(qrToken, "Error");

        void Move(string qrToken, string status)
        {
            lock (sync)
            {
                var payment = payments.FirstOrDefault(p => p.QrToken == qrToken && p.Status == "Wait");
                if (payment == null) throw new InvalidOperationException("No scanned payment");
                payment.Status = status;
                payment.TransactionDate = DateTime.Now.ToString("s");
            }
        }

        #endregion
    }
}
