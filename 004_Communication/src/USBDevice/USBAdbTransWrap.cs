using NLog;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;

namespace Communication.USBDevice
{
    /// <summary>
    /// One adb push or pull to a phone. Progress comes from adb's "[ NN%]" lines; finish or
    /// error is raised once when adb exits, unless the copy was cancelled.
    /// </summary>
    public class USBAdbTransWrap
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly Regex Percent = new Regex(@"\[\s*(\d{1,3})%\]");

        private readonly string _serial;
        private Process _process;
        private volatile bool _cancelled;
        private int _ended;

        public USBAdbTransWrap(string serial, object userData)
        {
            _serial = serial;
            UserData = userData;
        }

        public object UserData { get; }

        /// <summary>
        /// Percent done, 0 to 100.
        /// </summary>
        public event Action<USBAdbTransWrap, double> TransProcessChanged;
        public event Action<USBAdbTransWrap> TransProcessFinish;
        public event Action<USBAdbTransWrap> TransProcessError;

        public void Push(string local, string remote)
        {
            Start("push", local, remote);
        }

        public void Pull(string remote, string local)
        {
            Start("pull", remote, local);
        }

        private void Start(string verb, string source, string target)
        {
            string args = "-s " + Common.USBTransManager.QuoteProcessArgument(_serial) + " " + verb + " "
                + Common.USBTransManager.QuoteProcessArgument(source) + " " + Common.USBTransManager.QuoteProcessArgument(target);
            _logger.Info("adb " + args);
            Process p = new Process();
            p.StartInfo = new ProcessStartInfo("adb", args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            p.EnableRaisingEvents = true;
            p.OutputDataReceived += (s, e) => OnOutput(e.Data);
            p.ErrorDataReceived += (s, e) => OnOutput(e.Data);
            p.Exited += (s, e) => OnExited(p);
            _process = p;
            try
            {
                p.Start();
            }
            catch (Exception ex)
            {
                _logger.Error("adb did not start: " + ex.Message);
                Error();
                return;
            }
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            TransProcessChanged?.Invoke(this, 0);
        }

        private void OnOutput(string line)
        {
            if (string.IsNullOrEmpty(line) || _cancelled)
                return;
            Match m = Percent.Match(line);
            if (m.Success)
                TransProcessChanged?.Invoke(this, Math.Min(100, int.Parse(m.Groups[1].Value)));
            else
                _logger.Info("adb: " + line);
        }

        private void OnExited(Process p)
        {
            int code;
            try
            {
                // Lets the output readers deliver the last lines first.
                p.WaitForExit();
                code = p.ExitCode;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                code = -1;
            }
            if (_cancelled)
                return;
            if (code == 0)
            {
                TransProcessChanged?.Invoke(this, 100);
                CallFinish();
            }
            else
            {
                _logger.Error("adb exited with " + code);
                Error();
            }
        }

        private void Error()
        {
            if (Interlocked.Exchange(ref _ended, 1) == 0)
                TransProcessError?.Invoke(this);
        }

        /// <summary>
        /// Reports the copy as finished (once).
        /// </summary>
        public void CallFinish()
        {
            if (Interlocked.Exchange(ref _ended, 1) == 0)
                TransProcessFinish?.Invoke(this);
        }

        /// <summary>
        /// Stops the copy; no finish or error follows.
        /// </summary>
        public void Cancel()
        {
            _cancelled = true;
            try
            {
                if (_process != null && !_process.HasExited)
                    _process.Kill();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public void Close()
        {
            try
            {
                _process?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
    }
}
