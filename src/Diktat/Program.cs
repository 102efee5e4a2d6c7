/*
 * Starts the app once per session: marks the process DPI-aware where the OS allows, adds TLS 1.2
 * to the allowed protocols, then runs MainForm only if this process created the named mutex.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Diktat
{
    internal static class Program
    {
        // Die Fenster sollen scharf mitskalieren, statt grob vergroessert zu werden.
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main()
        {
            // A failure of the native call is swallowed, so startup continues without DPI
            // awareness.
            try
            {
                if (Environment.OSVersion.Version.Major >= 6) SetProcessDPIAware();
            }
            catch { }

            // Ohne TLS 1.2 erreicht der Download das Sprachmodell nicht.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

            bool neu;
            // The using block holds the mutex for the whole Run; a second launch gets neu false
            // and returns at once.
            using (new Mutex(true, "Diktat-Tablet-Tool", out neu))
            {
                if (!neu) return;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }
    }
}
