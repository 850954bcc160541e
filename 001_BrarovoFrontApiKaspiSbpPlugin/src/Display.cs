using Brarovo.Front.Api.KaspiSbpPlugin.Properties;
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
            // newline arrives.
            Task.Run(async () => {

                while (true)
                {
                    PluginContext.Log.Info("Com read: " + sp.ReadLine());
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
            // Waits until the reader loop has consumed pending incoming bytes before writing a
            // command.
            while (sp.BytesToRead > 0)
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
