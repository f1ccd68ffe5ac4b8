using System.Threading;

namespace Install
{
    /// <summary>
    /// 大数据方法
    /// </summary>
    public static class BigDataMethod
    {

        /// <summary>
        /// 应用程序埋点名称
        /// </summary>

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
            // Any exception from the SDK is logged and turned into 0, so setup continues without
            // statistics instead of stopping.
            try
            {
                // 设置AppKey
                Sdk.LM_SetAppKey(_appKey);

                // 初始化
                return Sdk.LM_Init();
            }
            catch (System.Exception ex)
            {

                LogHelper.Info($"{ex.Message}");
                return 0;
            }

        }

        /// <summary>
        /// 商业统计
        /// </summary>
        /// <param name="eventName">事件名</param>
        public static uint businessEvent(string eventName)
        {
            LogHelper.Info(@"-> businessEvent :" + eventName); //记录事件
            // The event name is logged on the calling thread, and the upload runs on a new thread
            // so the caller never waits on it. A new Thread is a foreground thread by default, so
            // a pending upload keeps the process alive. The return value is always 0 and says
            // nothing about delivery.
            Thread thread_biz = new Thread(() =>
            {
                try
                {
                    //无参数上传
                    ParamPair param = new ParamPair();
                    // With a count of 0, the empty ParamPair is there only to fill the ref
                    // argument.
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Business.ToString(), eventName, _dm, 1, 0, ref param); //1表示send ,0表示参数个数
                }
                catch (System.Exception ex)
                {

                    //合作方处理业务相关
                    LogHelper.Info($"{ex.Message}");
                }
            });
            thread_biz.Start();
            return 0;
        }


        /// <summary>
        /// 显示统计
        /// </summary>
        /// <param name="eventName">事件名</param>
        public static uint showEvent(string eventName)
        {
            LogHelper.Info(@"-> showEvent :" + eventName); //记录事件

            Thread thread_show = new Thread(() =>
            {
                try
                {
                    //无参数上传
                    ParamPair param = new ParamPair();
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Show.ToString(), eventName, _dm, 1, 0, ref param); //1表示send ,0表示参数个数
                }
                catch (System.Exception ex)
                {

                    //合作方处理业务相关
                    LogHelper.Info(@"showEvent:" + $"{ex.Message}");
                }
            });
            thread_show.Start();

            return 0;
        }

        /// <summary>
        /// 程序上报统计
        /// </summary>
        /// <param name="eventName">事件名</param>
        public static uint reportEvent(string eventName)
        {
            LogHelper.Info(@"-> reportEvent :" + eventName); //记录事件

            Thread thread_report = new Thread(() =>
            {
                try
                {
                    //无参数上传
                    ParamPair param = new ParamPair();
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Report.ToString(), eventName, _dm, 1, 0, ref param); //1表示send ,0表示参数个数
                }
                catch (System.Exception ex)
                {

                    //合作方处理业务相关
                    LogHelper.Info(@"reportEvent:" + $"{ex.Message}");
                }
            });
            thread_report.Start();

            return 0;
        }


        /// <summary>
        /// 程序上报统计
        /// </summary>
        /// <param name="eventName">事件名</param>
        /// <param name="key">参数key</param>
        /// <param name="value">参数value</param>
        public static uint reportEvent(string eventName, string key, string value)
        {
            // Only the event name goes to the log. The key and value go only to the upload.
            LogHelper.Info(@"-> reportEvent :" + eventName); //记录事件

            Thread thread_report = new Thread(() =>
            {
                try
                {
                    //单个上传
                    ParamPair[] paramList = new ParamPair[1];
                    paramList[0].Key = key;
                    paramList[0].Value = value;
                    // The count argument must equal the number of filled array elements, here 1.
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Report.ToString(), eventName, _dm, 1, 1, paramList);
                }
                catch (System.Exception ex)
                {

                    //合作方处理业务相关
                    LogHelper.Info(@"reportEvent:" + $"{ex.Message}");
                }
            });
            thread_report.Start();

            return 0;
        }

        /// <summary>
        /// 程序上报统计
        /// </summary>
        /// <param name="eventName">事件名</param>
        /// <param name="key">参数key一</param>
        /// <param name="value">参数value一</param>
        /// <param name="key2">参数key二</param>
        /// <param name="value2">参数value二</param>
        public static uint reportEvent(string eventName, string key, string value, string key2, string value2)
        {
            LogHelper.Info(@"-> reportEvent :" + eventName); //记录事件

            Thread thread_report = new Thread(() =>
            {
                try
                {
                    //单个上传
                    ParamPair[] paramList = new ParamPair[2];
                    paramList[0].Key = key;
                    paramList[0].Value = value;
                    paramList[1].Key = key2;
                    paramList[1].Value = value2;
                    // The count argument is 2 to match both filled elements, and changing the
                    // array size requires changing it too.
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Report.ToString(), eventName, _dm, 1, 2, paramList);
                }
                catch (System.Exception ex)
                {

                    //合作方处理业务相关
                    LogHelper.Info(@"reportEvent:" + $"{ex.Message}");
                }
            });
          

            thread_report.Start();

            return 0;
        }


        /// <summary>
        /// 点击统计
        /// </summary>
        /// <param name="eventName">事件名</param>
        public static uint clickEvent(string eventName)
        {
            LogHelper.Info(@"-> clickEvent :" + eventName); //记录事件
            Thread thread_click = new Thread(() =>
            {
                try
                {
                    //无参数上传
                    ParamPair param = new ParamPair();
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Click.ToString(), eventName, _dm, 1, 0, ref param); //1表示send ,0表示参数个数
                }
                catch (System.Exception ex)
                {

                    //合作方处理业务相关
                    LogHelper.Info(@"clickEvent:" + $"{ex.Message}");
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
            LogHelper.Info(@"-> clickEvent :" + eventName); //记录事件
            Thread thread_click = new Thread(() =>
            {
                try
                {
                    //单个上传
                    ParamPair paramList = new ParamPair();
                    paramList.Key = key;
                    paramList.Value = value;
                    // This overload passes its single pair by ref with a count of 1, unlike the
                    // one-pair reportEvent, which passes an array.
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Click.ToString(), eventName, _dm, 1, 1, ref paramList);
                }
                catch (System.Exception ex)
                {

                    //合作方处理业务相关
                    LogHelper.Info(@"clickEvent:" + $"{ex.Message}");
                }
            });
            thread_click.Start();

            return 0;
        }

        /// <summary>
        /// 点击统计
        /// </summary>
        /// <param name="eventName">事件名</param>
        /// <param name="key">参数key一</param>
        /// <param name="value">参数value一</param>
        /// <param name="key2">参数key二</param>
        /// <param name="value2">参数value二</param>
        public static uint clickEvent(string eventName, string key, string value, string key2, string value2)
        {
            LogHelper.Info(@"-> clickEvent :" + eventName); //记录事件

            Thread thread_click = new Thread(() =>
            {
                try
                {
                    //单个上传
                    ParamPair[] paramList = new ParamPair[2];
                    paramList[0].Key = key;
                    paramList[0].Value = value;
                    paramList[1].Key = key2;
                    paramList[1].Value = value2;
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Click.ToString(), eventName, _dm, 1, 2, paramList);
                }
                catch (System.Exception ex)
                {

                    //合作方处理业务相关
                    LogHelper.Info(@"clickEvent:" + $"{ex.Message}");
                }
            });
            thread_click.Start();
            return 0;
        }
    }
}
