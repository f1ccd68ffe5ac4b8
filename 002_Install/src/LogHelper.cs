using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Install
{
    /// <summary>
    /// Writes to one shared log file. LogPath must be set before the first write; otherwise the
    /// writer cannot be created, the error is swallowed, and each later call tries again.
    /// </summary>
    public class LogHelper
    {
        public static string _logPath;

        public static string LogPath
        {
            get;
            set;
        }

        public static StreamWriter streamwriter = null;
        public static object ooo = new object();

        public static void Debug(string msg, params object[] data)
        {
            // With no arguments, string.Format is skipped, so braces in a plain message are
            // written as they are.
            if (data.Length == 0)
                WriteLog(msg, null);
            else
                WriteLog(string.Format(msg, data), null);
        }

        public static void Info(Exception ex)
        {
            WriteLog("Error:" + ex.Message + ex.StackTrace, null);
        }

        public static void Info(string msg, params object[] data)
        {
            if (data.Length == 0)
                WriteLog(msg, null);
            else
                WriteLog(string.Format(msg, data), null);
        }

        public static void WriteLog(string msg)
        {
            WriteLog(msg, null);
        }

        /// <summary>
        /// 可配置写文件
        /// </summary>
        /// <param name="message"></param>
        /// <param name="st"></param>
        public static void WriteLog(string message, StackTrace st)
        {
            try
            {
                // The lock serializes writes coming from the statistics upload threads and the UI
                // thread.
                lock (ooo)
                {
                    if (streamwriter == null)
                    {
                        // false overwrites any existing file, so each run starts a fresh log.
                        // AutoFlush keeps written lines on disk if the process dies.
                        streamwriter = new StreamWriter(LogPath,false);
                        streamwriter.AutoFlush = true;
                    }
                    // Each line is a timestamp to the millisecond, then the managed thread id in
                    // brackets, then the message.
                    var log = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}[{1}] {2}", DateTime.Now, Thread.CurrentThread.ManagedThreadId, message);
                    streamwriter.WriteLine(log);
                    if (null != st)
                    {
                        if (0 < st.FrameCount)
                        {
                            var stackFrame = st.GetFrame(0);

                            streamwriter.WriteLine(st.ToString());
                            streamwriter.Flush();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        internal static void Error(Exception ex)
        {
            Info(ex);
        }

        /// <summary>
        /// LU-100066-支持通过控制台打印安装生命周期日志
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="param1">进度cur_progress：前区间百分比</param>
        /// <param name="param2">进度cur_progress：前区间名称</param>
        /// <param name="param3"></param>
        public static void DebugConsoleWriteLog(string msg, string param1 = null, string param2 = null, string param3 = null)
        {
        }

        /// <summary>
        /// Call this only at shutdown. The closed writer is kept, so later WriteLog calls write
        /// nothing.
        /// </summary>
        public static void Close()
        {
            try
            {
                if (streamwriter != null)
                {
                    streamwriter.Close();
                }
            }
            catch
            {
                
            }
        }
    }
}
