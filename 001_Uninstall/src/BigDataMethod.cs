using System.Threading;

namespace Uninstall
{
    /// <summary>
    /// 大数据方法
    /// </summary>
    public static class BigDataMethod
    {
        private const string _dm = "ZalreFen_BigData"; // app name
        /// <summary>
        /// Passed to Sdk.LM_SetAppKey, which must be called before Sdk.LM_Init.
        /// </summary>
        private const string _appKey = "YOUR_APP_KEY";

        /// <summary>
        /// 初始化大数据
        /// </summary>
        public static int Init()
        {
            // A missing DataPlugin.dll or any SDK failure is logged and turned into 0.
            try
            {
                Sdk.LM_SetAppKey(_appKey);
                return Sdk.LM_Init();
            }
            catch (System.Exception ex)
            {
                MyLog.Info($"{ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// 显示统计
        /// </summary>
        public static uint showEvent(string eventName)
        {
            MyLog.Info(@"-> showEvent :" + eventName);
            // The upload runs on its own thread; the return value says nothing about delivery.
            Thread thread_show = new Thread(() =>
            {
                try
                {
                    ParamPair param = new ParamPair();
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Show.ToString(), eventName, _dm, 1, 0, ref param); //1表示send ,0表示参数个数
                }
                catch (System.Exception ex)
                {
                    MyLog.Info(@"showEvent:" + $"{ex.Message}");
                }
            });
            thread_show.Start();
            return 0;
        }

        /// <summary>
        /// 点击统计
        /// </summary>
        public static uint clickEvent(string eventName)
        {
            MyLog.Info(@"-> clickEvent :" + eventName);
            Thread thread_click = new Thread(() =>
            {
                try
                {
                    ParamPair param = new ParamPair();
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Click.ToString(), eventName, _dm, 1, 0, ref param); //1表示send ,0表示参数个数
                }
                catch (System.Exception ex)
                {
                    MyLog.Info(@"clickEvent:" + $"{ex.Message}");
                }
            });
            thread_click.Start();
            return 0;
        }

        /// <summary>
        /// 点击统计
        /// </summary>
        /// <param name="eventName">事件名</param>
        /// <param name="key">参数key</param>
        /// <param name="value">参数value</param>
        public static uint clickEvent(string eventName, string key, string value)
        {
            MyLog.Info(@"-> clickEvent :" + eventName);
            Thread thread_click = new Thread(() =>
            {
                try
                {
                    //单个上传
                    ParamPair paramList = new ParamPair();
                    paramList.Key = key;
                    paramList.Value = value;
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Click.ToString(), eventName, _dm, 1, 1, ref paramList);
                }
                catch (System.Exception ex)
                {
                    MyLog.Info(@"clickEvent:" + $"{ex.Message}");
                }
            });
            thread_click.Start();
            return 0;
        }
    }
}
