/*
 * Sends usage-tracking events through the ZalreFen Sdk calls and holds the event-code strings that
 * callers pass in. Init hands the app key to LM_SetAppKey and then calls LM_Init. Every event
 * method follows one pattern. It drops any name that starts with filterstring, logs the name, and
 * starts a new thread that calls LM_TrackEvent. That call carries the category name, the event
 * name, _dm and zero to two key/value pairs. The methods return 0 at once, whether or not the send
 * later works. The nested constant classes group the event codes by screen or feature.
 */
using ZalreFen.Workbench;
using System;
using System.Threading;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// 通过system 进行大数据的发送,滤除AW开头的
    /// </summary>
    public static class BigDataMethod
    {
        /// <summary>
        /// Passed unchanged as the third argument of every LM_TrackEvent call in this class.
        /// </summary>
        private const string _dm = "ZalreFen_BigData";
        /// <summary>
        /// Handed to Sdk.LM_SetAppKey by Init, before LM_Init runs.
        /// </summary>
        private const string _appKey = "YOUR_APP_KEY";
        /// <summary>
        /// Prefix checked first by every event method. A name starting with it makes the method
        /// return 0 with no log line and no thread. For example, "AW1007" is dropped and "AU1012"
        /// is sent. The IsNullOrEmpty guard means an empty value here turns the filter off.
        /// </summary>
        private const string filterstring = "AW";
        /// <summary>
        /// Shared by every method, including the lambdas running on the worker threads.
        /// </summary>
        static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Returns whatever LM_Init returns. LM_SetAppKey's result is only logged, and LM_Init runs
        /// whatever that result was. If either call throws, the message is logged at Info level and
        /// 0 is returned. So a 0 from here cannot be told apart from LM_Init itself returning 0.
        /// </summary>
        public static int Init()
        {
            try
            {
                int retval = Sdk.LM_SetAppKey(_appKey);
                _logger.Info(string.Format("LM_SetAppKey = {0}", retval));
                return Sdk.LM_Init();
            }
            catch (Exception ex)
            {
                _logger.Info(string.Format("{0}", ex.Message));
            }
            return 0;
        }
        /// <summary>
        /// Sends eventName under the Business category with no key/value pairs. A null eventName
        /// throws a NullReferenceException at StartsWith on the caller's thread, before any thread
        /// is created. Anything thrown inside the worker is caught there and logged.
        /// </summary>
        public static uint businessEvent(string eventName)
        {
            if (!string.IsNullOrEmpty(filterstring) && eventName.StartsWith(filterstring))
            {
                return 0;
            }
            // Written before the send is attempted, so the log shows requested events, not
            // delivered ones.
            _logger.Info("BigData-> businessEvent :"+eventName);
            // A fresh thread per call keeps the SDK call off the caller's thread. The method does
            // not wait for it, and LM_TrackEvent's return value is never read.
            Thread temp = new Thread(() =>
            {
                try
                {
                    // The ref form of LM_TrackEvent takes a pair even when none is sent. An empty
                    // pair goes with a count of 0 as the fifth argument.
                    ParamPair pair = new ParamPair();
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Business.ToString(),
                               eventName,
                               _dm,
                               1,
                               0,
                               ref pair);
                }
                catch (Exception ex)
                {
                    _logger.Info(string.Format("{0}", ex.Message));
                }
            });
            temp.Start();
            return 0;
        }
        /// <summary>
        /// Same flow as businessEvent, but under the Show category; failures are logged with a
        /// "showEvent:" prefix.
        /// </summary>
        public static uint showEvent(string eventName)
        {
            if (!string.IsNullOrEmpty(filterstring) && eventName.StartsWith(filterstring))
            {
                return 0;
            }
            _logger.Info("BigData-> showEvent :" + eventName);
            Thread temp = new Thread(() =>
            {
                try
                {
                    ParamPair pair = new ParamPair();
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Show.ToString(),
                               eventName,
                               _dm,
                               1,
                               0,
                               ref pair);
                }
                catch (Exception ex)
                {
                    _logger.Info(string.Format("showEvent:{0}", ex.Message));
                }
            });
            temp.Start();
            return 0;
        }
        /// <summary>
        /// Report category with no pairs; the two overloads below add one or two key/value pairs to
        /// the same category.
        /// </summary>
        public static uint reportEvent(string eventName)
        {
            if (!string.IsNullOrEmpty(filterstring) && eventName.StartsWith(filterstring))
            {
                return 0;
            }
            _logger.Info("BigData-> reportEvent :" + eventName);
            Thread temp = new Thread(() =>
            {
                try
                {
                    ParamPair pair = new ParamPair();
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Report.ToString(),
                               eventName,
                               _dm,
                               1,
                               0,
                               ref pair);
                }
                catch (Exception ex)
                {
                    _logger.Info(string.Format("reportEvent:{0}", ex.Message));
                }
            });
            temp.Start();
            return 0;
        }
        /// <summary>
        /// Sends one key/value pair as a one-element array with a count of 1. The one-pair
        /// clickEvent instead passes a single pair by ref.
        /// </summary>
        public static uint reportEvent(string eventName, string key, string value)
        {
            if (!string.IsNullOrEmpty(filterstring) && eventName.StartsWith(filterstring))
            {
                return 0;
            }
            _logger.Info("BigData-> reportEvent :" + eventName);
            Thread temp = new Thread(() =>
            {
                try
                {
                    // Setting fields on pairs[0] in place works because ParamPair is a value type.
                    // The array elements already exist as default values and need no new.
                    ParamPair[] pairs = new ParamPair[1];
                    pairs[0].Key = key;
                    pairs[0].Value = value;
                    // The fifth argument equals the number of entries in pairs (1 here); the array
                    // overload is used instead of the ref overload.
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Report.ToString(),
                               eventName,
                               _dm,
                               1,
                               1,
                               pairs);
                }
                catch (Exception ex)
                {
                    _logger.Info(string.Format("reportEvent:{0}", ex.Message));
                }
            });
            temp.Start();
            return 0;
        }
        /// <summary>
        /// Two pairs, sent in argument order: key/value first, then key2/value2, with a count of 2.
        /// </summary>
        public static uint reportEvent(string eventName, string key, string value,string key2,string value2)
        {
            if (!string.IsNullOrEmpty(filterstring) && eventName.StartsWith(filterstring))
            {
                return 0;
            }
            _logger.Info("BigData-> reportEvent :" + eventName);
            Thread temp = new Thread(() =>
            {
                try
                {
                    // The array length and the count argument below must stay equal; this overload
                    // sets both to 2.
                    ParamPair[] pairs = new ParamPair[2];
                    pairs[0].Key = key;
                    pairs[0].Value = value;
                    pairs[1].Key = key2;
                    pairs[1].Value = value2;
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Report.ToString(),
                               eventName,
                               _dm,
                               1,
                               2,
                               pairs);
                }
                catch (Exception ex)
                {
                    _logger.Info(string.Format("reportEvent:{0}", ex.Message));
                }
            });
            temp.Start();
            return 0;
        }

        /// <summary>
        /// Click category with no pairs. Exceptions in the worker are logged at Error level, while
        /// the other categories log theirs at Info.
        /// </summary>
        public static uint clickEvent(string eventName)
        {
            if (!string.IsNullOrEmpty(filterstring) && eventName.StartsWith(filterstring))
            {
                return 0;
            }
            _logger.Info("BigData-> clickEvent :" + eventName);
            Thread temp = new Thread(() =>
            {
                try
                {
                    ParamPair pair = new ParamPair();
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Click.ToString(),
                              eventName,
                              _dm,
                              1,
                              0,
                              ref pair);
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("clickEvent:{0}",ex.Message));
                }
            });
            temp.Start();
            return 0;
        }


        /// <summary>
        /// One pair filled from key and value and passed by ref with a count of 1, unlike the array
        /// used by the one-pair reportEvent.
        /// </summary>
        public static uint clickEvent(string eventName, string key, string value)
        {
            if (!string.IsNullOrEmpty(filterstring) && eventName.StartsWith(filterstring))
            {
                return 0;
            }

            _logger.Info("BigData-> clickEvent :" + eventName);
            Thread temp = new Thread(() =>
            {
                try
                {
                    ParamPair pair = new ParamPair();
                    pair.Key = key;
                    pair.Value = value;
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Click.ToString(),
                             eventName,
                             _dm,
                             1,
                             1,
                             ref pair);
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("clickEvent:{0}",ex.Message));
                }
            });
            temp.Start();
            return 0;
        }
        /// <summary>
        /// 带两个键值对的clickEvent
        /// </summary>
        public static uint clickEvent(string eventName, string key, string value, string key2, string value2)
        {
            if (!string.IsNullOrEmpty(filterstring) && eventName.StartsWith(filterstring))
            {
                return 0;
            }
            _logger.Info("BigData-> clickEvent :" + eventName);
            Thread temp = new Thread(() =>
            {
                try
                {
                    // Same two-element layout as the two-pair reportEvent; only the category
                    // string differs.
                    ParamPair[] pairs = new ParamPair[2];
                    pairs[0].Key = key;
                    pairs[0].Value = value;
                    pairs[1].Key = key2;
                    pairs[1].Value = value2;
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Click.ToString(),
                              eventName,
                              _dm,
                              1,
                              2,
                              pairs);
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("clickEvent:{0}", ex.Message));
                }
            });
            temp.Start();
            return 0;
        }

        /// <summary>
        /// Each member's ToString() result is sent as the category string, for example Click
        /// becomes "Click". Renaming a member therefore changes the text that reaches
        /// LM_TrackEvent.
        /// </summary>
        public enum BigDataEvritraDriverMgrCategory
        {
            Click,
            Show,
            Business,
            Report
        }
        /// <summary>
        /// Event codes grouped by screen or feature, for passing to the methods above. Every value
        /// here starts with either "AU" or "AW". Each "AW" code is dropped by the filterstring
        /// check, so only the "AU" codes ever reach LM_TrackEvent.
        /// </summary>
        public class AToWBigDataEvent
        {
            /// <summary>
            /// Codes for the main window: connecting, rescanning, window buttons, touch buttons and
            /// the side menu.
            /// </summary>
            public class MainViewBigData
            {
                public const string ShowHomeView = "AU1001";
                public const string ClickTaskIconLeft = "AU4011";
                public const string ClickConnect = "AU1012";
                /// <summary>
                /// Starts with "AW", so passing it to any event method returns 0 without logging or
                /// sending.
                /// </summary>
                public const string ReportConnected = "AW1007";
                public const string ClickCancelOnConnecting = "AW1008";
                /// <summary>
                /// Holds the same value as ClickConnect, so events recorded under either name
                /// arrive as the same code.
                /// </summary>
                public const string ClickConnectTo = "AU1012";
                public const string ReportConnectedTo = "AW1010";
                public const string ClickTouchButton_back = "AU3001";
                public const string ClickTouchButton_home = "AU3002";
                public const string ClickTouchButton_menu = "AU3003";
                public const string ClickWinCloseBtn = "AU2006";
                public const string ClickMinBtn = "AU2004";
                public const string ClickMaxBtn = "AU2005";
                public const string ClickLockBtn = "AU2003";
                public const string Report_Break_USBLine = "AU2007";
                public const string Report_Break_USBSetting = "AU2008";
                public const string ClickRescanBtn = "AU1003";
                public const string ClickRescanResult = "AU1004";
                public const string ClickRefreshBtn = "AU1011";
                public const string ClickRescanCancel = "AU1005";
                public const string ClickConnectBreak = "AU3004";
                public const string ClickDragOver = "AU4015";
                public const string ClickHomeHowToOpenUsb_NoConn = "AU1002";
                public const string ClickHomeHowToOpenUsb = "AU5010";
                public const string ClickCheckTheUpdate = "AU5011";
                public const string ClickLicense = "AU5013";
                public const string ClickPrivacyStatement = "AU5014";
                public const string ClickNoFindMyDevice = "AU1006";
                public const string ClickNoFindMyDevice_HowtoOpen = "AU1007";
                public const string ClickNoFindMyDevice_IKNOW = "AU1008";
                public const string ClickNoFindMyDevice_Rescan = "AU1009";
                public const string Show_MyPhone = "AU1010";
                public const string ShowConnectView = "AU2001";
                public const string ShowLockScreenTip = "AU3008";
                /// <summary>
                /// Starts with "AW" and is filtered out, while the neighbouring Show and Click
                /// lock-screen codes are sent.
                /// </summary>
                public const string HiddenLockScreenTip = "AW1032";
                public const string ClickHiddenLockScreenTip = "AU3009";
                public const string ShowLeftSideMenuPackUp = "AU2012";
                public const string ClickLeftSideMenuPackUp = "AU2013";
                public const string ShowkLeftSideMenuUnfold = "AU2014";
                public const string ClickLeftSideMenuUnfold = "AU2015";

            }
            /// <summary>
            /// Codes for pop-up dialogs. Every Distinct code starts with "AW", so none of that
            /// group is sent, and ClickRestartClose is also dropped.
            /// </summary>
            public class PhonePluginBigData
            {
                public const string ShowPopWindows = "AW1100";
                public const string ClickPopWindows = "AU4004";
                public const string ClickConnect = "AU4005";
                public const string ClickCancel = "AU4006";
                public const string ClickUSBDebug = "AU4002";
                public const string ClickCancelUSBDebug = "AU4003";
                public const string ClickNoMind = "AU4001";
                public const string ShowExitPopWindows = "AU4007";
                public const string ClickExitCancel = "AU4009";
                public const string ClickExitSureQuit = "AU4008";
                public const string ClickExitClose = "AU4010";
                public const string ShowRestartPopWindows = "AU5007";
                public const string ClickRestartCancel = "AU5009";
                public const string ClickRestartSureQuit = "AU5008";
                public const string ClickRestartClose = "AW1123";
                public const string ShowDistinctPopWindows = "AW1130";
                public const string ClickDistinctCancel = "AW1131";
                public const string ClickDistinctSureQuit = "AW1132";
                public const string ClickDistinctClose = "AW1133";
                public const string ShowPopupShowChange = "AU2009";
                public const string ClickShowPopupShowChangeQuit = "AU2010";
                public const string ClickShowPopupShowChangeCancel = "AU2011";
            }
            /// <summary>
            /// Codes for the settings view and the in-session controls: volume, input method, key
            /// map, resolution and frame rate.
            /// </summary>
            public class SettingBigData
            {
                public const string ClickSettingButton = "AU2002";
                public const string ShowSettingView = "AU5001";
                public const string ClickSettingShowTips = "AW2003";
                public const string ClickSettingStartUp = "AU5015";
                public const string ClickSettingMedia = "AW2005";
                public const string ClickSettingOffice = "AW2006";
                /// <summary>
                /// Shares "AW2006" with ClickSettingOffice; both are filtered, so neither is sent.
                /// </summary>
                public const string ClickAutoLockScreen = "AW2006";
                public const string ClickSettingChangeDir = "AU5016";
                public const string ClickShowPopup = "AU5002";
                public const string ClickAutoConnect = "AW2011";
                public const string ClickVirialKey = "AU5003";
                public const string ClickAutoTrunOffScreen = "AW2013";
                public const string ClickGameKeyBoard = "AU5004";
                public const string ClickMouseSpeedCheck = "AW2015";
                public const string ClickVolumeChange_high = "AU3005";
                public const string ClickVolumeChange_lower = "AU3006";
                public const string ClickPhoneSwitchScreenOff = "AU3007";
                /// <summary>
                /// Same value as MainViewBigData.ShowLockScreenTip. Likewise, ClickKeyMapTipBtn
                /// matches MainViewBigData.ClickHiddenLockScreenTip.
                /// </summary>
                public const string ClickIMEBtn = "AU3008";
                public const string ClickKeyMapTipBtn = "AU3009";
                public const string ShowIMEBtnStatus = "AU3010";
                public const string ShowKeyMapBtnStatus = "AU3011";
                public const string ClickScreenPixel = "AU5005";
                public const string ClickFrameRate = "AU5006";
                public const string ClickIPhoneLanConn = "AW2019";
                public const string ClickIPhoneConnView_Close = "AW2020";
            }
            /// <summary>
            /// Every code in this group starts with "AW", so none of them passes the filter.
            /// </summary>
            public class TransFileBigData
            {
                public const string ClickTransFileButton = "AW3001";
                public const string ShowTransFileView = "AW3002";
                public const string ClickTransFileToPc = "AW3003";
                public const string ClickTransFileToPhone = "AW3004";
                public const string ClickSettingOrTransFileCancel = "AW3005";
                public const string ClickClear = "AW3006";
                public const string ClickDetails = "AW3007";
            }
            /// <summary>
            /// All "AW" codes; calls made with them return 0 without sending.
            /// </summary>
            public class TransMsgBigData
            {
                public const string ShowTransFileTips = "AW4001";
                public const string ClickTransFileDetails = "AW4002";
                public const string ClickTransFileClose = "AW4003";
            }
            /// <summary>
            /// All "AW" codes, so notification events are filtered before logging.
            /// </summary>
            public class NotificationBigData
            {
                public const string ClickNotification = "AW5001";
                public const string ShowNotification = "AW5002";
            }
            /// <summary>
            /// Key-map codes, all starting with "AU", so each one is sent.
            /// </summary>
            public class KeyMapBigData
            {
                public const string ShowToastFirstView = "AU7001";
                public const string ShowToastHasJoinView = "AU7007";
                public const string ShowKeyMapF8 = "AU7008";
                public const string ShowKeyMapEdit = "AU7011";

                public const string ClickKeyMapEditBtn = "AU7009";
                public const string ClickKeyMapHideBtn = "AU7010";
                public const string ClickKeyMap_NewBtn = "AU7012";
                public const string ClickKeyMap_MouseSpeed = "AU7017";
                public const string ClickKeyMap_SaveBtn = "AU7020";
                public const string ClickKeyMap_ResetBtn = "AU7019";
                public const string ClickKeyMap_ExitBtn = "AU7018";
                public const string ClickKeyMap_FirstToast_Cancle = "AU7003";
                public const string ClickKeyMap_FirstToast_Into = "AU7002";
                public const string ClickKeyMap_FirstToast_NotTips = "AU7005";
                public const string ShowToast_MainUITips = "AU7006";
                public const string ClickKeyMap_ShowOrHideMouse = "AU7021";
                public const string ClickIME_Switch = "AU7022";
                public const string ClickKeyMap_Delete = "AU7023";
            }
            /// <summary>
            /// Mixed group: the "AU" task-icon codes are sent, while ShowTrayIcon,
            /// ClickTrayBreakLink and ClickTrayQuit are filtered.
            /// </summary>
            public class TrayBigData
            {
                public const string ClickTaskIconRight = "AU4012";
                /// <summary>
                /// 托盘图片显示次数
                /// </summary>
                public const string ShowTrayIcon = "AW6002";
                public const string ClickTrayBreakLink = "AW6003";
                public const string ClickTrayTaskIconBreakLink = "AU4013";
                public const string ClickTrayTaskIconQuit = "AU4014";
                /// <summary>
                /// 托盘退出应用
                /// </summary>
                public const string ClickTrayQuit = "AW6005";
            }
            /// <summary>
            /// All four codes start with "AW", so durations reported under these names are dropped
            /// before any log line or thread.
            /// </summary>
            public class DurationBigData
            {
                /// <summary>
                /// 连接耗时
                /// </summary>
                public const string ReportConnectTime = "AW7001";
                /// <summary>
                /// 后台运行时间
                /// </summary>
                public const string ReportControlTime = "AW7002";
                /// <summary>
                /// 程序启动时间
                /// </summary>
                public const string ReportAppStartTest = "AW7003";
                public const string ReportSlideNegativeScreen = "AW7004";
            }
            /// <summary>
            /// Transfer-record and file-manager codes, all "AU", so all are sent.
            /// </summary>
            public class TransFilesBigData
            {
                public const string ClickOpenTransRecod = "AU8001";
                public const string ClickCloseTransRecod = "AU8002";
                public const string ClickTransRecordDelete = "AU8003";
                public const string ClickTransRecordShow = "AU8004";
                public const string ClickFileManagerOpen = "AU8005";
                public const string ClickFileManagerClose = "AU8006";
                public const string ClickSortList = "AU8007";
                public const string ShowRightMenu = "AU8008";
                public const string ClickRightSendFiles = "AU8009";
                public const string ClickRightReturn = "AU8010";
                public const string ReportDragFiles = "AU8011";
                public const string ShowTransmitting = "AU8012";
                public const string ShowTransFinish = "AU8013";
                public const string ClickPopShow = "AU8014";
                public const string ClickPopClose = "AU8015";
            }
            /// <summary>
            /// Both codes start with "AW" and are filtered.
            /// </summary>
            public class ShowOrHideFrameBigData
            {
                public const string ClickHideFrame = "AW8001";
                public const string ClickShowFrame = "AW8002";
            }
        }
    }
}
