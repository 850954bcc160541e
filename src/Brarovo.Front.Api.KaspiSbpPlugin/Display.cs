using Brarovo.Front.Api.KaspiSbpPlugin.Properties;
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.KaspiSbpPlugin
{
    /// <summary>
    /// Customer display on a serial port at 2400 baud. One instance is opened lazily on first
    /// Instance access, using the COM port from settings.
    /// </summary>
    public class Display
    {
        SerialPort sp;

        static Display _instance;

        private Display(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 2400;
            sp.Open();
            // Background loop that logs every line the display sends. ReadLine blocks until a
            // newline arrives. A failed read is logged and reading goes on after a pause.
            Task.Run(async () => {

                while (true)
                {
                    try
                    {
                        PluginContext.Log.Info("Com read: " + sp.ReadLine());
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error(e.ToString());
                        Thread.Sleep(1000);
                    }
                }
            });
        }
        
        public static Display Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Display(Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }

        void Send(string command)
        {
            // Waits up to a second for the reader loop to consume pending incoming bytes before
            // writing a command.
            for (int i = 0; i < 10 && sp.BytesToRead > 0; i++)
            {
                Thread.Sleep(100);
            }
            PluginContext.Log.Info("Com write: " + command);
            sp.Write(command + "\n");
        }

        public void SendQr(string qr)
        {
            Send("qr=" + qr);
        }

        public void Clear()
        {
            Send("img=\n");
        }
    }
}
