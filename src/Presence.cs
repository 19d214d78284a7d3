using System.Diagnostics;
using System.Threading;

namespace ZalraRa
{
    internal static class Presence
    {
        /// <summary>
        /// Body of the hidden "--presence" copy: keeps the Discord presence up while the launcher
        /// or the game runs, then closes the IPC connection so the process can exit.
        /// </summary>
        public static void RunPresenceProcess()
        {
            DiscordPresence.Start();
            // The pause comes first so the worker has time to connect and send the activity even
            // when nothing is left running; Start again retries after a failed connect.
            do
            {
                Thread.Sleep(5000);
                DiscordPresence.Start();
            }
            while (IsRunning(Process.GetCurrentProcess().ProcessName) || IsRunning(DiscordPresence.GameProcess));
            DiscordPresence.Stop();
        }

        // True when a process of that name other than this one is running.
        private static bool IsRunning(string name)
        {
            int self = Process.GetCurrentProcess().Id;
            try
            {
                foreach (Process p in Process.GetProcessesByName(name))
                    if (p.Id != self) return true;
            }
            catch { }
            return false;
        }
    }
}
