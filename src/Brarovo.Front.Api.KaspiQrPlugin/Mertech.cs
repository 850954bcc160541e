/*
 * Drives a Mertech QR display over a serial port at 115200 baud through a single lazily created
 * instance. SendQr wraps the UTF-8 QR text in a fixed header, a two-byte length and a fixed
 * trailer, and Clear sends a fixed command. Both catch and log send errors, so callers never see a
 * failure.
 */
using Brarovo.Front.Api.KaspiQrPlugin.Logger;
using Properties = Brarovo.Front.Api.KaspiSbpPlugin.Properties;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;

namespace Brarovo.Front.Api.KaspiQrPlugin
{
    public class Mertech
    {
        private SerialPort sp;
        private static Mertech _instance;

        private static readonly PluginLogger _logger = new PluginLogger(nameof(Mertech));

        private Mertech(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 115200;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.ReadTimeout = 200;
            sp.Open();
        }

        /// <summary>
        /// The port name comes from the qr_display_com setting, and the port is opened on first
        /// access. If opening throws, _instance stays null, so the next access tries again.
        /// </summary>
        public static Mertech Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Mertech(Properties.Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }

        private void Send(byte[] command)
        {
            sp.Write(command, 0, command.Length);
            // Flushing the base stream pushes the whole frame to the device now instead of leaving
            // part of it buffered.
            sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                byte[] qrStringBytes = Encoding.UTF8.GetBytes(qr);

                List<byte> bytes = new List<byte>();
                bytes.Add(0x02);
                bytes.Add(0xF2);
                bytes.Add(0x02);
                // The length is big-endian: high byte, then low byte. For example, a 300-byte
                // payload gives 0x01 then 0x2C. Only the low 16 bits are kept, so a payload over
                // 65535 bytes gets a wrapped length.
                bytes.Add(Convert.ToByte((qrStringBytes.Length >> 8) & 0xFF));
                bytes.Add(Convert.ToByte((qrStringBytes.Length) & 0xFF));
                // The length counts UTF-8 bytes, not characters, so non-ASCII text makes it larger
                // than qr.Length.
                bytes.AddRange(qrStringBytes);
                bytes.Add(0x02);
                bytes.Add(0xF2);
                bytes.Add(0x03);

                Send(bytes.ToArray());
            }
            catch (Exception exception)
            {
                _logger.Error("Error on sending Mertech QR command", exception);
            }
        }

        public void Clear()
        {
            try
            {
                Send(new byte[] { 0x02, 0xF0, 0x03, 0x43, 0x4C, 0x53, 0x03 });
            }
            catch (Exception exception)
            {
                _logger.Error("Error on sending Mertech clear command", exception);
            }
        }
    }
}
