/*
 * Polls an Android device over adb on a timer to track whether it is locked and whether its screen
 * is lit, and tells the main view model when either changes. Start stores the device serial,
 * creates a fresh AndroidSnap and arms a one-shot timer. Each tick checks the app's connection
 * state, refreshes the snapshot through RefreshIsLockForce and re-arms the timer. A single
 * AndroidSnap is mutated in place under a lock, and the refresh methods assume Start has already
 * created it. Power state comes from parsing dumpsys output, and every other successful poll also
 * sends a key event to the device.
 */
using NLog;
using PcToPhoneWindow.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace PcToPhoneWindow
{
    /// <summary>
    /// Mutable snapshot of device state. IsScreenLight starts true and IsLock false, so a snapshot
    /// that has not been refreshed reads as unlocked with the screen on.
    /// </summary>
    public class AndroidSnap { 
        public string PackageName{ get; set; }
        public bool IsLock{ get; set; }
        public bool IsScreenLight { get; set; } = true;
        /// <summary>
        /// True only when the device is locked and its screen is off; a locked device with its
        /// screen lit yields false.
        /// </summary>
        public bool RequestIsLockScreen()
        {
            return IsLock && !IsScreenLight;
        }
    }
    public class AndroidWatcher
    {
        /// <summary>
        /// One-shot timer: it is created with a period of -1 and re-armed at the end of each
        /// callback, so the next tick is counted from the end of the previous poll rather than from
        /// its start.
        /// </summary>
        private Timer detectedimer;
        public const int TIME_INTER = 5000;
        public event System.Action<AndroidSnap> AppSwitched;
        private AndroidSnap currSnap;

        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        public string DeviceId { get; set; }
        private static AndroidWatcher _instance;

        /// <summary>
        /// Guards the updates of currSnap in the two Refresh methods.
        /// </summary>
        object ooo_lock = new object();
        /// <summary>
        /// Counts calls to DoScreenInput; its parity decides whether a key event is sent.
        /// </summary>
        private int inputCount;

        private AndroidWatcher()
        {

        }
        /// <summary>
        /// Creates the single watcher on first call and returns the same one afterwards.
        /// </summary>
        internal static AndroidWatcher GetInstance()
        {
            if (_instance == null)
            {
                _instance = new AndroidWatcher();
            }
            return _instance;

        }
        /// <summary>
        /// Returns the shared snapshot, creating a default one and logging a warning if Start has
        /// not run yet.
        /// </summary>
        public AndroidSnap GetCurrentSnap()
        {
            if(currSnap == null)
            {
                currSnap = new AndroidSnap();
                _logger.Warn("没有启动时非法查询状态");
            }
            return currSnap;
        }
        /// <summary>
        /// Updates only PackageName. currSnap must already exist, that is Start must have run, or
        /// the property access fails.
        /// </summary>
        public AndroidSnap RefreshAppForce()
        {
            lock (ooo_lock)
            {
                currSnap.PackageName = getCurrentPackageName();
            }
            return currSnap;
        }
        public AndroidSnap RefreshIsLockForce()
        {
            try
            {
                lock (ooo_lock)
                {
                    // Defaults that stand when the dumpsys output lacks either line: screen on,
                    // not locked.
                    bool screenlight = true;
                    bool isLock = false;
                    getCurrentPowerState(ref screenlight, ref isLock);
                    currSnap.IsLock = isLock;
                    currSnap.IsScreenLight = screenlight;

                    // When the device is unlocked, the screen-lit flag comes from the app's scrcpy
                    // screen-shift state instead, overriding the value just parsed from dumpsys.
                    if ( !currSnap.IsLock)
                    {
                        currSnap.IsScreenLight = PcToPhoneWindow.Common.AppManager.Instance.GetScrcpyScreenShiftState();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return currSnap;
        }

        private static bool IsSafeSerial(string serial)
        {
            // Accepts only letters, digits, dot, underscore, colon and hyphen, so a serial such as
            // an IP:port pair passes while spaces and shell metacharacters do not.
            return serial != null && Regex.IsMatch(serial, "^[A-Za-z0-9._:\\-]+$");
        }

        private static string AdbCommand(string serial, string args)
        {
            // Adds -s serial only for a non-empty serial that passes IsSafeSerial; otherwise the
            // command is plain adb and adb picks the device. For serial emulator-5554 and args "
            // shell x" the result is "adb   -s emulator-5554 shell x".
            return "adb  " + ((!"".Equals(serial) && IsSafeSerial(serial)) ? " -s " + serial : "") + args;
        }

        private bool getCurrentPowerState(ref bool isScreenLight, ref bool isLocked)
        {
            try
            {
                string deviceSerial = DeviceId;

                // findstr runs on the PC side and keeps only lines containing either screenState
                // or mIsShowing, since a quoted list of space-separated words matches any of them.
                StringReader mReader = new StringReader(Communication.USBDevice.USBEquipment.RunResult(AdbCommand(deviceSerial, " shell dumpsys window policy|findstr \"screenState mIsShowing\"")));
                // Each pass reads two lines: the first is tested for screenState and the next for
                // mIsShowing, so the parse expects the two lines in that order.
                while (mReader.Peek() != -1)
                {
                    string line = mReader.ReadLine();

                    if (line.Contains("screenState"))
                    {
                        // A screenState value ending in OFF means the screen is dark; any other
                        // ending counts as lit.
                        if (line.Trim().EndsWith("OFF"))
                        {
                            isScreenLight = false;
                        }
                        else
                        {
                            isScreenLight = true;
                        }

                    }
                    if (mReader.Peek() != -1)
                    {
                        line = mReader.ReadLine();

                        if (line.Contains("mIsShowing"))
                        {
                            // An mIsShowing value ending in true is read as locked; anything else
                            // as unlocked.
                            if (line.Trim().EndsWith("true"))
                            {
                                isLocked = true;
                            }
                            else
                            {
                                isLocked = false;
                            }
                        }
                    }

                }

                // Reached only when the command and parse succeed; an exception skips the key
                // event and returns false.
                DoScreenInput(deviceSerial);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format(" getCurrentPackageName {0}", ex));
                return false;
            }
        }
        /// <summary>
        /// 要去保持屏幕亮
        /// </summary>
        /// <param name="serial"></param>
        private void DoScreenInput(string serial)
        {
            // Sends keycode 1 on calls 0, 2, 4 and so on, so with the 5 s poll it goes out roughly
            // on every second tick.
            if (inputCount % 2 == 0)
            {
                Communication.USBDevice.USBEquipment.RunResult(AdbCommand(serial, " shell input keyevent 1 ")).Trim('\n').Trim('\r');
            }
            inputCount++;
        }

        public void Start(string deviceid)
        {
            _logger.Info("start app watch on connect");
            this.DeviceId = deviceid;
            // A new snapshot on each Start discards state left from an earlier device.
            currSnap = new AndroidSnap();
            timer_start();
        }

        public void Stop()
        {
            timer_stop();
        }


        /// <summary>
        /// Later starts reuse the existing timer rather than creating another.
        /// </summary>
        private void timer_start()
        {
            if (detectedimer == null)
            {
                detectedimer = new Timer(timerCall, this, TIME_INTER, -1);
            }
            else
            {
                detectedimer.Change(TIME_INTER, -1);
            }

        }

        private void timer_stop()
        {
            if (detectedimer != null)
            {
                // Disables the timer without disposing it, so timer_start can re-arm it.
                detectedimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }
        private void timerCall(object state)
        {

            try
            {
                // Skips the poll while the view model or the current session is not connected. The
                // finally block still re-arms the timer, so polling resumes once the connection
                // returns.
                if (!AppManager.Instance.MainViewModel.IsConnect)
                {
                    _logger.Error("error conn state isconn = false;");
                    return;
                }

                if (AppManager.Instance.CurrentSession.ConnState != EmSessionState.Connected)
                {
                    _logger.Error(string.Format("CurrentSession  state error {0};", AppManager.Instance.CurrentSession.ConnState));
                    return;
                }
                string program = string.Empty;

                // Captures the state before the refresh so a change can be detected afterwards.
                bool oldIsLock = false;
                bool oldScreenLight = true;
                if (currSnap != null)
                {
                    program = currSnap.PackageName;
                    oldIsLock = currSnap.IsLock;
                    oldScreenLight = currSnap.IsScreenLight;
                }
                else
                {
                    _logger.Debug("currSnap is null");
                }

                RefreshIsLockForce();


                // Only a change in lock or screen-lit state is reported. The call goes through the
                // WPF dispatcher because timer callbacks run on a thread-pool thread.
                if ( oldIsLock != currSnap.IsLock ||  oldScreenLight != currSnap.IsScreenLight)
                {


                    Application.Current.Dispatcher.BeginInvoke(new Action(delegate
                    {

                        PcToPhoneWindow.Common.AppManager.Instance.MainViewModel.OnAppWatchSwitch(currSnap);
                    }));
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                // Re-arms the one-shot timer after early returns and exceptions as well.
                detectedimer.Change(TIME_INTER, -1);
            }
        }
        /// <summary>
        /// Takes the package of the focused window from dumpsys. For a line such as
        /// mCurrentFocus=Window{... com.example.app/com.example.app.Main}, i points at the first
        /// "com." and y at the first slash, and the substring of length y - i is com.example.app.
        /// Output without "com." gives an empty string, as does a missing slash or one before
        /// "com.", because n is then negative.
        /// </summary>
        public string getCurrentPackageName()
        {
            try
            {
                string result = "";
                // An empty serial makes AdbCommand leave out -s.
                string deviceSerial = "";

                string aa = Communication.USBDevice.USBEquipment.RunResult(AdbCommand(deviceSerial, " shell dumpsys window | findstr mCurrentFocus"));
                aa = aa.Trim('\n').Trim('\r');


                if (aa.Contains("com."))
                {
                    int i = 0, y = 0;
                    y = aa.IndexOf("/");
                    i = aa.IndexOf("com.");
                    int n = y - i;
                    if (n < 0)
                    {
                        return "";
                    }
                    aa = aa.Substring(aa.IndexOf("com."), n); //取出前n位字符
                    result = aa;
                }

                return result ;
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format(" getCurrentPackageName {0}", ex));
                return "";
            }
        }


    }
}
