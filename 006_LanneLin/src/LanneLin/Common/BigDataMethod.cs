/*
 * Sends analytics events through the Sdk tracking calls and holds the event codes used by the
 * upgrade window. Init sets the app key and then calls Sdk.LM_Init; MainWindow's Loaded handler
 * calls it. Every tracking method logs the event name on the caller's thread. It then starts a new
 * thread that builds zero, one or two key/value pairs and calls Sdk.LM_TrackEvent with a category
 * name, the event name and the fixed _dm value. Exceptions inside that thread are logged at Info
 * level, and each method returns 0 at once without waiting for the thread.
 */
using System;
using System.Threading;
using NLog;

namespace LanneLin.Common
{
    public static class BigDataMethod
    {
        /// <summary>
        /// Fixed third argument of every LM_TrackEvent call in this class.
        /// </summary>
        private const string _dm = "ZalreFen_BigData";
        private const string _appKey = "YOUR_APP_KEY";

        /// <summary>
        /// BigData 埋点初始化设定
        /// </summary>
        public static int Init()
        {
            // Both SDK calls sit inside the try, so any exception is logged and reported as 0
            // instead of reaching the window's Loaded handler.
            try
            {
                // The key is set before LM_Init runs; its result is only logged and does not stop
                // initialisation.
                int ret = Sdk.LM_SetAppKey(_appKey);
                _logger.Info($"LM_SetAppKey = {ret}; appKey={_appKey}");
                return Sdk.LM_Init();
            }
            catch (Exception e)
            {
                _logger.Info($"{e.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Returns 0 as soon as the thread starts, whatever the tracking call later does; failures
        /// show up only in the log.
        /// </summary>
        public static uint businessEvent(string eventName)
        {
            _logger.Info("BigData-> businessEvent :" +eventName);
            // A new Thread is a foreground thread by default, so a report still in progress keeps
            // the process alive after the window shuts down.
            Thread BigDataThread = new Thread(delegate ()
            {
                try
                {
                    ParamPair param = new ParamPair();
                    // The fifth argument is the number of filled key/value pairs: 0 here with an
                    // empty ParamPair passed by ref, 1 or 2 in the overloads below.
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Business.ToString(),
                        eventName, _dm, 1, 0, ref param);
                }
                catch (Exception e)
                {
                    _logger.Info($"{e.Message}");
                }
            });
            BigDataThread.Start();
            return 0;
        }

        
        public static uint showEvent(string eventName)
        {
            _logger.Info("BigData-> showEvent :" + eventName);
            Thread BigDataThread = new Thread(delegate ()
            {
                try
                {
                    ParamPair param = new ParamPair();
                    // Same pattern as businessEvent, under the Show category.
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Show.ToString(), eventName, _dm, 1, 0, ref param);
                }
                catch (Exception e)
                {
                    _logger.Info($"showEvent:{e.Message}");
                }
                
            });
            BigDataThread.Start();
            return 0;
        }


        public static uint reportEvent(string eventName )
        {
            _logger.Info("BigData-> reportEvent :" + eventName);
            Thread BigDataThread = new Thread(delegate ()
            {
                try
                {
                ParamPair param = new ParamPair();
                // Report category with no key/value pairs.
                Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Report.ToString(),
                             eventName, _dm, 1, 0, ref param);
                }
                catch (Exception e)
                {
                    _logger.Info($"reportEvent:{e.Message}");
                }
            });
            BigDataThread.Start();
            return 0;
        }

        
        public static uint reportEvent(string eventName, string key, string value)
        {
            _logger.Info("BigData-> reportEvent :" + eventName);
            Thread BigDataThread = new Thread(delegate ()
            {
                try
                {
                    // One pair travels in a one-element array, and the count argument 1 matches
                    // its length.
                    ParamPair [] param = new ParamPair [] { new ParamPair() };
                    param[0].Key = key;
                    param[0].Value = value;
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Report.ToString(),
                                    eventName, _dm, 1, 1, param);
                }
                catch (Exception e)
                {
                    _logger.Info($"reportEvent:{e.Message}");
                }
            });
            BigDataThread.Start();
            return 0;
        }

        
        public static uint reportEvent(string eventName, string key, string value,string key2, string value2 )
        {
            _logger.Info("BigData-> reportEvent :" + eventName);
            Thread BigDataThread = new Thread(delegate ()
            {
                try
                {
                    // Two pairs in a two-element array with count 2; the pairs keep the order of
                    // the parameters, key first and then key2.
                    ParamPair[] param = new ParamPair[] { new ParamPair() ,new ParamPair()};
                    param[0].Key = key;
                    param[0].Value = value;
                    param[1].Key = key2;
                    param[1].Value = value2;
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Report.ToString(),
                                      eventName, _dm, 1, 2, param);
                }
                catch (Exception e)
                {
                    _logger.Info($"reportEvent:{e.Message}");
                }
            });
            BigDataThread.Start();
            return 0;
        }

        /// <summary>
        /// Click category with no pairs; UpgradeViewModel.CancelClick reaches here with
        /// BigDataValue.ClickCheckTheUpdate_close.
        /// </summary>
        public static uint clickEvent(string eventName)
        {
            _logger.Info("BigData-> clickEvent :" + eventName);
            Thread BigDataThread = new Thread(delegate ()
            {
                try
                {
                    ParamPair param = new ParamPair();
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Click.ToString(),
                                      eventName, _dm, 1,0 ,ref param);
                }
                catch (Exception e)
                {
                    _logger.Info($"clickEvent:{e.Message}");
                }
            });
            BigDataThread.Start();
            return 0;
        }

        
        public static uint clickEvent(string eventName, string key, string value)
        {
            _logger.Info("BigData-> clickEvent :" + eventName);
            Thread BigDataThread = new Thread(delegate ()
            {
                try
                {
                    // Unlike the one-pair reportEvent overload, the single pair is passed by ref
                    // rather than inside an array, still with count 1.
                    ParamPair param = new ParamPair();
                    param.Key = key;
                    param.Value = value;
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Click.ToString(),
                                      eventName, _dm, 1, 1, ref param);
                }
                catch (Exception e)
                {
                    _logger.Info($"clickEvent:{e.Message}");
                }
            });
            BigDataThread.Start();
            return 0;
        }

        
        public static uint clickEvent(string eventName, string key, string value, string key2, string value2)
        {
            _logger.Info("BigData-> clickEvent :" + eventName);
            Thread BigDataThread = new Thread(delegate ()
            {
                try
                {
                    // Same two-pair layout as the two-pair reportEvent overload, under the Click
                    // category.
                    ParamPair[] param = new ParamPair[2] { new ParamPair() ,new ParamPair()};
                    param[0].Key = key;
                    param[0].Value = value;
                    param[1].Key = key2;
                    param[1].Value = value2;
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Click.ToString(),
                                      eventName, _dm, 1, 2, param);
                }
                catch (Exception e)
                {
                    _logger.Info($"clickEvent:{e.Message}");
                }
            });
            BigDataThread.Start();
            return 0;
        }

        #region helper Method

        /// <summary>
        /// The static initializer runs before the class is first used, so every method above can
        /// log, including Init's catch block.
        /// </summary>
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion
    }

    /// <summary>
    /// BigData 事件常量管理 AU(区分大小写)开头标识
    /// </summary>
    public class BigDataValue
    {
        public const string ShowPage = "AU9101"; //升级弹窗

        public const string RemainUse = "AU9102"; //用户稍后使用

        public const string Page_Close = "AU9103"; //升级窗口关闭

        public const string UninstallReason = "AU9104"; //卸载原因

        public const string RecallBack = "AU9105"; //卸载后窗口弹出

        public const string ShowFinishPage = "AU9106"; //反馈页面弹出

        public const string ShowFinishUrl = "AU9107"; //反馈页面问卷星地址

        public const string ShowFinishOk = "AU9108"; //反馈页面确认按钮

        public const string ShowFinishClose = "AU9109"; //反馈页面关闭按钮

        /// <summary>
        /// Passed by UpgradeViewModel.CancelClick to clickEvent when the user cancels or closes the
        /// window.
        /// </summary>
        public const string ClickCheckTheUpdate_close = "AU5012";//不升级
    }
}
