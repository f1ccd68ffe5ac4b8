using System;
using System.IO;
using System.Threading;

namespace Uninstall
{
    /// <summary>
    /// Appends to the uninstall log in the temp folder, so that uninstalling leaves nothing in the
    /// product's own folders. A failed write is swallowed.
    /// </summary>
    public static class MyLog
    {
        private static readonly object sync = new object();
        private static readonly string logPath = Path.Combine(Path.GetTempPath(), "Lite_Uninstall_Log.txt");

        public static void Info(string message)
        {
            try
            {
                lock (sync)
                {
                    File.AppendAllText(logPath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}[{1}] {2}{3}",
                        DateTime.Now, Thread.CurrentThread.ManagedThreadId, message, Environment.NewLine));
                }
            }
            catch (Exception)
            {
            }
        }

        public static void Error(Exception ex)
        {
            Info("Error:" + ex.Message + ex.StackTrace);
        }
    }
}
