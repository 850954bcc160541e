/*
 * Drives a Mertech display over a serial port named by the qr_display_com setting, opened at
 * 115200 baud on first use of Instance. SendQr wraps UTF-8 QR text in a binary frame, and Clear
 * writes a fixed command. Both log send errors instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;

namespace Brarovo.Front.Api.KaspiSbpPlugin
{
    public class Mertech
    {
        private SerialPort sp;
        private static Mertech _instance;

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
        /// If the port fails to open, _instance stays null, so the next access tries again.
        /// </summary>
        public static Mertech Instance => _instance ?? (_instance = new Mertech(Properties.Settings.Default.qr_display_com));

        private void Send(byte[] command)
        {
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                var data = Encoding.UTF8.GetBytes(qr);

                var arr = new List<byte>();
                arr.Add(0x02);
                arr.Add(0xF2);
                arr.Add(0x02);
                // The payload length is sent as two bytes, high byte first. A 300 byte payload
                // gives 0x01, 0x2C. Only the low 16 bits of the length are encoded.
                arr.Add((byte) (data.Length >> 8));
                arr.Add((byte) (data.Length & 0xFF));
                arr.AddRange(data);
                arr.Add(0x02);
                arr.Add(0xF2);
                arr.Add(0x03);

                Send(arr.ToArray());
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
                Send(new byte[] { 0x02, 0xF0, 0x03, 0x43, 0x4C, 0x53, 0x03 });
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
    }
}
