/*
 * Picks one of two modes by the first argument: with --presence it runs only the presence routine,
 * otherwise it launches a hidden, windowless copy of this executable in that mode and then runs
 * the patcher form.
 */
using System;
using System.Windows.Forms;

namespace ZalraRa
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Enables TLS 1.0 to 1.2 for web requests, and ignores any failure to set them.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls; } catch { }
            if (args != null && args.Length > 0 && args[0] == "--presence")
            {
                Presence.RunPresenceProcess();
                return;
            }
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, "--presence");
                psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                System.Diagnostics.Process.Start(psi);
            }
            catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(true);
            Application.Run(new PatcherForm());
        }
    }
}
