using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ZallaDor
{
    static class Program
    {
        private const int HWND_BROADCAST = 0xffff;

        private static readonly object _loglock = new object();

        /// <summary>
        /// The message that a second start sends to bring the first to the front. Only Windows can
        /// send it between processes; elsewhere there is no user32, and nothing sends -1.
        /// </summary>
        public static readonly int WM_SHOWME = Environment.OSVersion.Platform == PlatformID.Win32NT ? RegisterWindowMessage("WM_SHOWME") : -1;

        /// <summary>
        /// The one log file: ZallaDor.log in the user's temp folder.
        /// </summary>
        public static readonly string LogFile = Path.Combine(Path.GetTempPath(), "ZallaDor.log");

        [DllImport("user32")]
        private static extern int RegisterWindowMessage(string message);

        [DllImport("user32")]
        private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [STAThread]
        static void Main()
        {
            bool first;

            // Named mutexes are seen by other processes on Windows only, so elsewhere every start is the first.
            using (Mutex running = new Mutex(true, "ZallaDor.MimeRio.Installer", out first))
            {
                if (!first)
                {
                    PostMessage((IntPtr)HWND_BROADCAST, WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new ZallaDor());
            }
        }

        /// <summary>
        /// Appends a timestamped line to the log file; a line that cannot be written is dropped.
        /// </summary>
        public static void Log(string s)
        {
            lock (_loglock)
            {
                try
                {
                    File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + s + Environment.NewLine);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
