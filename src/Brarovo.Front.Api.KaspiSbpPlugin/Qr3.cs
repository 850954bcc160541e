/*
 * Drives a Qr3 display over a serial port at 9600 baud, opened lazily by Instance using the
 * qr_display_com setting. Commands are UTF-8 text tags ending in CRLF. Every command is logged
 * before it is written, and send errors are logged instead of thrown. A background task logs each
 * line the device sends back.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.KaspiSbpPlugin
{
    public class Qr3
    {
        private SerialPort sp;
        private static Qr3 _instance;

        private Qr3(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 9600;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;

            sp.Open();
            // No ReadTimeout is set, so each ReadLine waits until the device sends a newline. The
            // loop ends only if ReadLine throws.
            Task.Run(() =>
            {
                while (true) PluginContext.Log.Info("Com read: " + sp.ReadLine());
            });
        }

        /// <summary>
        /// Creating the instance opens the port and starts the reader. If opening fails, no
        /// instance is stored and the next access retries.
        /// </summary>
        public static Qr3 Instance => _instance ?? (_instance = new Qr3(Properties.Settings.Default.qr_display_com));

        private void Send(byte[] command)
        {
            PluginContext.Log.Info(Encoding.UTF8.GetString(command));
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                // For the text abc, the bytes sent are [QR]abc followed by CRLF.
                Send(Encoding.UTF8.GetBytes("[QR]" + qr + "\r\n"));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        public void Version()
        {
            try
            {
                // Nothing here reads a reply, so the device's answer appears only in the
                // background reader's log.
                Send(Encoding.UTF8.GetBytes("[V]\r\n"));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        public void Clear()
        {
            try
            {
                Send(Encoding.UTF8.GetBytes("[CQ]\r\n"));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        public void Off()
        {
            try
            {
                // Helper.Hide sends this right after Clear when hiding a QR code.
                Send(Encoding.UTF8.GetBytes("[OFF]\r\n"));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
    }
}
