/*
 * Runs the desktop window as a single instance per session, setting TLS 1.2 for outgoing
 * connections before the main window starts.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace AscendPOS
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // The mutex is named in the session-local namespace and stays held until Run returns,
            // so a second launch in the same session finds it already created.
            using (var appMutex = new Mutex(true, @"Local\RalvonorPOS.Desktop", out bool createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("AscendPOS is already running.", "AscendPOS");
                    return;
                }
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new PosWindow());
            }
        }
    }
}
