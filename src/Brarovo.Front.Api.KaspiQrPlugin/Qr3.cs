/*
 * Drives a QR display that takes text commands over a serial port at 9600 baud, using one lazily
 * created instance. Each command is a bracketed tag, an optional payload and CRLF, and it is
 * logged before it is written. A background task logs each line the device sends back. Send errors
 * are caught and logged inside each public method.
 */
using Brarovo.Front.Api.KaspiQrPlugin.Logger;
using Properties = Brarovo.Front.Api.KaspiSbpPlugin.Properties;
using System;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.KaspiQrPlugin
{
    public class Qr3
    {
        private SerialPort sp;
        private static Qr3 _instance;

        private static readonly PluginLogger _logger = new PluginLogger(nameof(Qr3));

        private Qr3(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 9600;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.Open();

            // No ReadTimeout is set, so ReadLine blocks until a newline arrives. The loop runs for
            // the life of the process, and an exception from ReadLine ends the loop.
            Task.Run(() =>
            {
                while (true)
                {
                    _logger.Info($"Com read: {sp.ReadLine()}");
                }
            });
        }

        /// <summary>
        /// The port name comes from qr_display_com, the same setting Mertech reads. A failed open
        /// leaves _instance null, so the next access retries.
        /// </summary>
        public static Qr3 Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Qr3(Properties.Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }

        private void Send(byte[] command)
        {
            _logger.Info($"Com write: {Encoding.UTF8.GetString(command)}");
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                // For example, qr "abc" is sent as the bytes of "[QR]abc\r\n".
                Send(Encoding.UTF8.GetBytes($"[QR]{qr}" + "\r\n"));
            }
            catch (Exception exception)
            {
                _logger.Error("Error on sending Qr3 QR command", exception);
            }
        }

        public void Version()
        {
            try
            {
                Send(Encoding.UTF8.GetBytes("[V]" + "\r\n"));
            }
            catch (Exception exception)
            {
                _logger.Error("Error on sending Qr3 version command", exception);
            }
        }

        public void Clear()
        {
            try
            {
                Send(Encoding.UTF8.GetBytes("[CQ]" + "\r\n"));
            }
            catch (Exception exception)
            {
                _logger.Error("Error on sending Qr3 clear command", exception);
            }
        }

        public void Off()
        {
            try
            {
                Send(Encoding.UTF8.GetBytes("[OFF]" + "\r\n"));
            }
            catch (Exception exception)
            {
                _logger.Error("Error on sending Qr3 off command", exception);
            }
        }
    }
}
