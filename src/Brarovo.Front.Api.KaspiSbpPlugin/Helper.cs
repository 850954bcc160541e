/*
 * Routes QR display requests to one of four outputs chosen by the qr_display_type setting: 1
 * Display, 2 the CustomerQr window, 3 a Mertech serial device, 4 a Qr3 serial device. Show renders
 * an image with a logo for the window and falls back to a plain image if that fails. Other outputs
 * receive the raw QR string. The class also decrypts the stored certificate password and reads a
 * whole stream into a byte array.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using Brarovo.Front.Api.KaspiSbpPlugin.Properties;
using QRCoder;

namespace Brarovo.Front.Api.KaspiSbpPlugin
{
    public static class Helper
    {
        public static void Hide()
        {
            // Each branch checks the same setting, so only the matching device is touched, and
            // values outside 1 to 4 do nothing.
            if (Settings.Default.qr_display_type == 1)
            {
                try
                {
                    // Display, Mertech and Qr3 failures are logged and shown to the operator as a
                    // warning instead of being thrown.
                    Display.Instance.Clear();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddWarningMessage("Telemetron: невозможно подключиться к дисплею", "Tinkoff",
                        null);
                }
            }

            // This call has no try block, so an exception from CustomerQr.Hide reaches the caller.
            if (Settings.Default.qr_display_type == 2) CustomerQr.Hide();

            if (Settings.Default.qr_display_type == 3)
            {
                try
                {
                    Mertech.Instance.Clear();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "Tinkoff",
                        null);
                }
            }

            if (Settings.Default.qr_display_type == 4)
            {
                try
                {
                    // Qr3.Clear and Off log their own send errors, so this catch mainly sees
                    // failures from creating Qr3.Instance, such as the port failing to open.
                    Qr3.Instance.Clear();
                    Qr3.Instance.Off();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "Tinkoff",
                        null);
                }
            }
        }

        public static void Show(string qr, decimal sum, string[] paymentMethods)
        {
            // The outer catch logs any failure, so Show never throws to its caller.
            try
            {
                if (Settings.Default.qr_display_type == 1) Display.Instance.SendQr(qr);

                if (Settings.Default.qr_display_type == 2)
                {
                    Bitmap logoBitmap = null;
                    FileStream logo = null;

                    try
                    {
                        // Error correction level H keeps the code scannable even though the logo
                        // covers its centre.
                        var qrCode = new QRCodeGenerator().CreateQrCode(qr, QRCodeGenerator.ECCLevel.H);
                        var qrCd = new QRCode(qrCode);

                        var qrBitmapStream = new MemoryStream();
                        // Kaspi.png is loaded from the folder of the entry assembly, or of this
                        // assembly if there is no entry assembly. A missing file throws here,
                        // which sends control to the plain fallback below.
                        logo = new FileStream(
                            Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location) +
                            "\\Kaspi.png", FileMode.Open, FileAccess.Read);
                        logoBitmap = new Bitmap(logo);

                        // This renders 30 pixels per module with the logo at 20 percent of the
                        // image and a 30 pixel border, and draws no quiet zone.
                        var qrWithLogo = qrCd.GetGraphic(30, Color.Black, Color.White, logoBitmap, 20, 30, false);
                        qrWithLogo.Save(qrBitmapStream, ImageFormat.Png);
                        qrWithLogo.Dispose();

                        var byteImage = qrBitmapStream.ToArray();
                        CustomerQr.Show(Settings.Default.before_qr_text, sum, byteImage, paymentMethods);
                        // The return skips the fallback, but the finally block still releases the
                        // logo.
                        return;
                    }
                    catch (Exception exception)
                    {
                        PluginContext.Log.Warn(exception.ToString());
                    }
                    finally
                    {
                        // Either variable may still be null if the failure happened before it was
                        // assigned, hence the null-conditional calls.
                        logo?.Close();
                        logoBitmap?.Dispose();
                    }

                    try
                    {
                        // The fallback uses no logo, error correction level Q, 20 pixels per
                        // module and GIF output. Its errors go to the outer catch.
                        var qrCode = new QRCodeGenerator().CreateQrCode(qr, QRCodeGenerator.ECCLevel.Q);
                        var qrCd = new QRCode(qrCode);

                        var secondBitmap = qrCd.GetGraphic(20, Color.Black, Color.White, false);
                        var secondBitmapStream = new MemoryStream();
                        secondBitmap.Save(secondBitmapStream, ImageFormat.Gif);
                        secondBitmap.Dispose();

                        var byteImage = secondBitmapStream.ToArray();
                        CustomerQr.Show(Settings.Default.before_qr_text, sum, byteImage, paymentMethods);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                if (Settings.Default.qr_display_type == 3) Mertech.Instance.SendQr(qr);

                if (Settings.Default.qr_display_type == 4) Qr3.Instance.SendQr(qr);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        internal static string GetPassword()
        {
            // The setting holds the password in encrypted form, and this returns it decrypted with
            // Encryptor's fixed parameters.
            return Encryptor.Decrypt(Settings.Default.certificate_password);
        }

        public static byte[] ReadToEnd(Stream stream)
        {
            // A seekable stream is read from the start, and its position is restored in the
            // finally block. A non-seekable stream is read from its current position and left at
            // its end.
            var originalPosition = 0L;

            if (stream.CanSeek)
            {
                originalPosition = stream.Position;
                stream.Position = 0;
            }

            try
            {
                var readBuffer = new byte[4096];

                var totalBytesRead = 0;
                int bytesRead;

                // Each read fills only the unused tail of the buffer, which starts at 4096 bytes.
                while ((bytesRead = stream.Read(readBuffer, totalBytesRead, readBuffer.Length - totalBytesRead)) > 0)
                {
                    totalBytesRead += bytesRead;

                    // When the buffer is full, one extra byte is read to find out whether more
                    // data exists. On a 5000 byte stream, the probe finds byte 4097, the buffer
                    // doubles to 8192, the following reads add 903 bytes, and the result is
                    // trimmed to 5000. Without the probe, the next Read would ask for 0 bytes,
                    // return 0 and cut the data short.
                    if (totalBytesRead == readBuffer.Length)
                    {
                        var nextByte = stream.ReadByte();
                        if (nextByte != -1)
                        {
                            var temp = new byte[readBuffer.Length * 2];
                            Buffer.BlockCopy(readBuffer, 0, temp, 0, readBuffer.Length);
                            Buffer.SetByte(temp, totalBytesRead, (byte) nextByte);
                            readBuffer = temp;
                            totalBytesRead++;
                        }
                    }
                }

                var buffer = readBuffer;
                // The data is copied into an exact-size array unless the buffer is exactly full.
                // An empty stream yields an empty array.
                if (readBuffer.Length != totalBytesRead)
                {
                    buffer = new byte[totalBytesRead];
                    Buffer.BlockCopy(readBuffer, 0, buffer, 0, totalBytesRead);
                }

                return buffer;
            }
            finally
            {
                if (stream.CanSeek) stream.Position = originalPosition;
            }
        }
    }
}
