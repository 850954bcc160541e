using Newtonsoft.Json;
using Brarovo.Front.Api.KaspiSbpPlugin.Properties;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Brarovo.Front.Api.KaspiSbpPlugin
{
    /// <summary>
    /// Customer display service at customer_qr_url (display type 2): posts the QR picture with its
    /// text, sum and payment methods to "show", and clears it with "hide". Errors reach the caller.
    /// </summary>
    public static class CustomerQr
    {
        public static void Show(string text, decimal sum, byte[] image, string[] paymentMethods)
        {
            Send("show", new
            {
                Type = Settings.Default.customer_qr_type,
                Text = text,
                Sum = sum,
                Image = Convert.ToBase64String(image),
                PaymentMethods = paymentMethods ?? new string[0]
            });
        }

        public static void Hide()
        {
            Send("hide", new { Type = Settings.Default.customer_qr_type });
        }

        private static void Send(string path, object data)
        {
            var url = Settings.Default.customer_qr_url.TrimEnd('/') + "/" + path;
            PluginContext.Log.Info("CustomerQr " + url);
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            try
            {
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // An error answer's body is left unread: disposing it frees the connection.
                ex.Response?.Dispose();
                throw;
            }
        }
    }
}
