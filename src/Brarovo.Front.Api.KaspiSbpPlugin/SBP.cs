/*
 * Calls the Kaspi QR payment REST API. Each public method builds a relative path, hands it and an
 * optional request object to Send, and deserializes the JSON text that comes back into a response
 * type. Send reads the base URL, API key, client certificate and device token from Settings and
 * turns every failure into null, so callers only ever see a response or null. GetReturnQr first
 * checks the order record in KaspiSbpPlugin.Storage before asking the service for a return QR.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.KaspiSbpPlugin.Properties;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;

namespace Brarovo.Front.Api.KaspiSbpPlugin
{
    public static class SBP
    {
        public static BaseResponse Ping()
        {
            var res = Send("GET", $"health/ping");

            if (res == null)
                return null;

            return JsonConvert.DeserializeObject<BaseResponse>(res);
        }

        public static CancelResponse GetReturnQr(Guid id, bool isFromCloseSession = false)
        {
            PluginContext.Log.Info($"Return request for orderId {id}");
            // Returns null without sending a request when the order is unknown, never got a QR
            // response, or is already CANCELED.
            var data = KaspiSbpPlugin.Storage.GetData(id);
            if (data == null)
                return null;
            if (data.response == null)
                return null;
            if (data.status == OrderStatusEnum.CANCELED)
            {
                PluginContext.Log.Info($"orderId {id} status {data.status}");
                return null;
            }

            // An order whose payment state was never polled is closed as a generation error
            // instead of requesting a return, unless it was rebuilt for a closed session's refund.
            if (data.state == null && !isFromCloseSession)
            {
                PluginContext.Log.Info($"orderId {id} state null, update status {OrderStatusEnum.CANCELED}");
                data.status = OrderStatusEnum.CANCELED;
                data.SbpStatus = SbpStatus.QRCodeGenerationError;
                KaspiSbpPlugin.Storage.Save();
                return null;
            }

            // Each call gets a fresh ExternalId, so repeated calls never share one.
            var req = new CancelRequest() { DeviceToken = Settings.Default.device_token, ExternalId = Guid.NewGuid().ToString() };
            return Cancel(req);
        }

        public static DeviceRegisterResponse DeviceRegister(
           DeviceRegisterRequest request)
        {
            var res = Send("POST", $"device/register", request);

            if (res == null)
                return null;

            return JsonConvert.DeserializeObject<DeviceRegisterResponse>(
                res);
        }

        public static CancelResponse Cancel(CancelRequest request)
        {
            var res = Send("POST", $"return/create", request);

            if (res == null)
                return null;

            return JsonConvert.DeserializeObject<CancelResponse>(
                res);
        }

        internal static QrResponse GetQr(decimal sum)
        {
            QrRequest req = new QrRequest();
            req.Amount = sum;
            // The token is trimmed here, so stray whitespace in the saved setting does not reach
            // the request body.
            req.DeviceToken = Settings.Default.device_token.Trim();
            var res = Send("POST", $"qr/create", req);
            // Unlike the other calls, this one also treats an empty body as a failure.
            if (string.IsNullOrEmpty(res))
                return null;

            return JsonConvert.DeserializeObject<QrResponse>(res);
        }

        public static StateResponse GetState(StateRequest request)
        {
            var res = Send("GET", $"payment/status/" + request.QrPaymentId);
            if (res == null)
                return null;
            var ret = JsonConvert.DeserializeObject<StateResponse>(res);
            // Logs an empty line when the call succeeded or carried no status code, and the error
            // text otherwise.
            PluginContext.Log.Info(ret.GetErrorDescription());
            return ret;
        }

        public static StateReturnResponse GetReturnState(StateReturnRequest request)
        {
            var res = Send("GET", $"return/status/" + request.QrReturnId);
            if (res == null)
                return null;
            var ret = JsonConvert.DeserializeObject<StateReturnResponse>(res);
            PluginContext.Log.Info(ret.GetErrorDescription());
            return ret;
        }

        public static OperationsResponse GetOperations(OperationsRequest request)
        {
            var res = Send("POST", $"return/operations", request);
            if (res == null)
                return null;

            return JsonConvert.DeserializeObject<OperationsResponse>(
                res
            );
        }

        public static OperationDetailedResponse GetDetailedOperation(string QrPaymentId)
        {
            // This GET puts the device token in the query string; Send masks it in the logged URL.
            var res = Send("GET", $"payment/details?QrPaymentId="
                + QrPaymentId
                + "&DeviceToken="+Settings.Default.device_token);

            if (res == null)
                return null;

            return JsonConvert.DeserializeObject<OperationDetailedResponse>(
                res);
        }

        public static ReturnResponse Return(ReturnRequest request)
        {
            var res = Send("POST", $"payment/return",
                request);

            if (res == null)
                return null;

            return JsonConvert.DeserializeObject<ReturnResponse>(res);
        }

        /// <summary>
        /// Replaces every occurrence of the trimmed device token with *** before the text is
        /// logged; the text passes through unchanged when it or the token is empty.
        /// </summary>
        private static string MaskToken(string text)
        {
            var token = Settings.Default.device_token?.Trim();
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(token))
                return text;
            return text.Replace(token, "***");
        }

        private static string Send(string method, string path, object data = null)
        {
            try
            {
                string url = Settings.Default.base_url.TrimEnd('/')+"/"+path.TrimStart('/');
                PluginContext.Log.Info(MaskToken(url));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;

                if (!string.IsNullOrWhiteSpace(Settings.Default.api_key))
                    request.Headers.Add("Api-Key", Settings.Default.api_key);

                // A client certificate is attached only when both path and password are set; the
                // PFX file is read from disk on every call and imported with MachineKeySet and
                // PersistKeySet.
                if (!string.IsNullOrWhiteSpace(Settings.Default.certificate_password) && !string.IsNullOrWhiteSpace(Settings.Default.certificate_path))
                {
                    X509Certificate2Collection certificates = new X509Certificate2Collection();
                    certificates.Import(Settings.Default.certificate_path, Settings.Default.certificate_password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                    request.ClientCertificates = certificates;
                }
                // Each call gets a new request id, so retries never share one.
                request.Headers.Add("X-Request-ID", Guid.NewGuid().ToString());
                // Only the POST callers pass data; GET calls send no body and no content type.
                if (data != null)
                {
                    request.ContentType = "application/json";
                    var dataJson = JsonConvert.SerializeObject(
                            data);
                    PluginContext.Log.Info(MaskToken(dataJson));
                    using (var stream = request.GetRequestStream())
                    {
                        var bytes = Encoding.UTF8.GetBytes(dataJson);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                // GetResponse throws WebException for non-success HTTP statuses, and the catch
                // below handles it.
                using (var reader = new StreamReader(
                    request.GetResponse().
                    GetResponseStream()))
                {
                    var resp = reader.ReadToEnd();
                    PluginContext.Log.Info(MaskToken(resp));
                    return resp;
                }
            }
            catch(WebException ex)
            {
                // An HTTP error that carries a body is logged at Info and dropped. A failure with
                // no response, such as a refused connection or a timeout, is logged as Error. Both
                // return null, so callers cannot tell a service error code from a network fault.
                var stream = ex.Response?.GetResponseStream();
                if(stream != null)
                {
                    string resp;
                    using (ex.Response)
                    using (var reader = new StreamReader(stream))
                        resp = reader.ReadToEnd();
                    PluginContext.Log.Info(resp);
                    return null;
                }
                else
                {
                    PluginContext.Log.Error(ex.ToString());
                    return null;
                }
            }
            catch(Exception ex)
            {
                // Anything else, such as a bad URL, an unreadable certificate or a serialization
                // error, is logged and returns null.
                PluginContext.Log.Error(ex.ToString());
                return null;
            }

        }
    }
}
