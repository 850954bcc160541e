/*
 * Sends a payment QR string to the customer-facing output chosen by the qr_display_type setting
 * (1, 2, 3 or 4), and clears that output again; any other setting value does nothing. For type 2
 * the code draws the QR image itself, first with an embedded logo and, if that fails, as a plain
 * code, then hands the bytes to CustomerQr. It also returns the certificate password through
 * Encryptor, and copies a whole stream into a byte array while restoring the stream's position.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

using Brarovo.Front.Api;
using Brarovo.Front.Api.KaspiQrPlugin.Logger;
using Brarovo.Front.Api.KaspiSbpPlugin;
using Brarovo.Front.Api.KaspiSbpPlugin.Properties;
using QRCoder;

namespace Brarovo.Front.Api.KaspiQrPlugin
{
    public static class Helper
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(Helper));

        /// <summary>
        /// Скрыть QR-код
        /// </summary> 
        public static void Hide()
        {
            // Device failures in this branch are logged and shown to the operator as a warning
            // instead of being thrown, so the caller carries on.
            if (Settings.Default.qr_display_type == 1)
            {
                try
                {
                    Display.Instance.Clear();
                }
                catch (Exception e)
                {
                    _logger.Error("Error on clearing Telemetron display", e, nameof(Hide));
                    PluginContext.Operations.AddWarningMessage("Telemetron: невозможно подключиться к дисплею", "KaspiQr", null);
                }
            }

            if (Settings.Default.qr_display_type == 2)
            {
                // Unlike the other branches, this call is not wrapped, so an exception from
                // CustomerQr.Hide reaches the caller.
                CustomerQr.Hide();
            }

            if (Settings.Default.qr_display_type == 3)
            {
                try
                {
                    Mertech.Instance.Clear();
                }
                catch (Exception e)
                {
                    _logger.Error("Error on clearing Mertech display", e, nameof(Hide));
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "KaspiQr", null);
                }
            }

            if (Settings.Default.qr_display_type == 4)
            {
                try
                {
                    // The Qr3 screen is cleared and then switched off; if Clear throws, Off is not
                    // attempted.
                    Qr3.Instance.Clear();
                    Qr3.Instance.Off();
                }
                catch (Exception e)
                {
                    _logger.Error("Error on clearing Qr3 display", e, nameof(Hide));
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "KaspiQr", null);
                }
            }
        }

        /// <summary>
        /// Показать QR-код
        /// </summary>
        public static void Show(string qr, decimal sum, string[] paymentMethods = null)
        {
            // One catch covers every branch, so a failure from any device is logged here and not
            // passed to the caller.
            try
            {

                if (Settings.Default.qr_display_type == 1)
                {
                    Display.Instance.SendQr(qr);
                }

                if (Settings.Default.qr_display_type == 2)
                {


                    try
                    {
                        FileStream fsImageLogo = null;
                        Bitmap bmpIcon = null;

                        try
                        {
                            var gen = new QRCodeGenerator();
                            // The highest error correction level (H) keeps the code readable even
                            // though the centre logo covers some of its modules.
                            var data = gen.CreateQrCode(qr, QRCodeGenerator.ECCLevel.H);
                            var qrCode = new QRCode(data);

                            MemoryStream msImage = new MemoryStream();

                            // The logo is loaded from a Logo folder beside the entry assembly, or
                            // beside the executing assembly when there is no entry assembly. If
                            // the file is missing, this throws and control goes to the plain
                            // fallback below.
                            fsImageLogo = new FileStream(Path.GetDirectoryName((System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly()).Location) + $"\\Logo\\Kaspi.png", FileMode.Open, FileAccess.Read);
                            bmpIcon = new Bitmap(fsImageLogo);

                            // Draws 30 pixels per module, with the logo sized to 20 percent of the
                            // image and a 30-pixel border around it.
                            Image image = qrCode.GetGraphic(30, Color.Black, Color.White, bmpIcon, 20, 30);
                            image.Save(msImage, ImageFormat.Png);
                            image.Dispose();

                            CustomerQr.Show(Settings.Default.before_qr_text, sum, msImage.ToArray(), paymentMethods);
                            // Returning skips the fallback, and the finally block still closes the
                            // logo stream and disposes the bitmap.
                            return;
                        }
                        catch (Exception e)
                        {
                            _logger.Warn("Error on drawing logo on QR code", e, nameof(Show));
                        }
                        finally
                        {
                            fsImageLogo?.Close();
                            bmpIcon?.Dispose();
                        }

                        // The fallback draws a plain code at level Q with 20 pixels per module and
                        // no quiet zone, encoded as GIF.
                        var gen2 = new QRCodeGenerator();
                        var data2 = gen2.CreateQrCode(qr, QRCodeGenerator.ECCLevel.Q);
                        var qrCode2 = new QRCode(data2);
                        var bitmap = qrCode2.GetGraphic(20, Color.Black, Color.White, false);

                        MemoryStream ms = new MemoryStream();
                        bitmap.Save(ms, ImageFormat.Gif);
                        bitmap.Dispose();
                        byte[] byteImage = ms.ToArray();

                        CustomerQr.Show(Settings.Default.before_qr_text, sum, byteImage, paymentMethods);

                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                if (Settings.Default.qr_display_type == 3)
                {
                    Mertech.Instance.SendQr(qr);
                }

                if (Settings.Default.qr_display_type == 4)
                {
                    Qr3.Instance.SendQr(qr);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error on showing QR", e, nameof(Show));
            }
        }

        internal static string GetPassword()
        {
            // Passes the stored certificate_password setting through Encryptor.Decrypt.
            return Encryptor.Decrypt(Settings.Default.certificate_password);
        }

        public static byte[] ReadToEnd(Stream stream)
        {
            // A seekable stream is read from its start and moved back to its old position
            // afterwards. A non-seekable stream is read from its current point.
            long originalPosition = 0;

            if (stream.CanSeek)
            {
                originalPosition = stream.Position;
                stream.Position = 0;
            }

            try
            {
                byte[] readBuffer = new byte[4096];

                int totalBytesRead = 0;
                int bytesRead;

                // Each read fills only the space still free in the current buffer.
                while ((bytesRead = stream.Read(readBuffer, totalBytesRead, readBuffer.Length - totalBytesRead)) > 0)
                {
                    totalBytesRead += bytesRead;

                    if (totalBytesRead == readBuffer.Length)
                    {
                        // When the buffer is exactly full, one extra byte is read to tell the end
                        // of the stream from more data. Example: after 4096 bytes, if another byte
                        // exists, the buffer grows to 8192, that byte is stored at index 4096 and
                        // the count becomes 4097, leaving 4095 bytes free for the next read.
                        int nextByte = stream.ReadByte();
                        if (nextByte != -1)
                        {
                            byte[] temp = new byte[readBuffer.Length * 2];
                            Buffer.BlockCopy(readBuffer, 0, temp, 0, readBuffer.Length);
                            Buffer.SetByte(temp, totalBytesRead, (byte) nextByte);
                            readBuffer = temp;
                            totalBytesRead++;
                        }
                    }
                }

                byte[] buffer = readBuffer;
                // The result is trimmed to the exact length. An empty stream gives a zero-length
                // array, and a stream whose length equals the buffer size returns the buffer
                // itself.
                if (readBuffer.Length != totalBytesRead)
                {
                    buffer = new byte[totalBytesRead];
                    Buffer.BlockCopy(readBuffer, 0, buffer, 0, totalBytesRead);
                }
                return buffer;
            }
            finally
            {
                if (stream.CanSeek)
                {
                    stream.Position = originalPosition;
                }
            }
        }
    }
}
