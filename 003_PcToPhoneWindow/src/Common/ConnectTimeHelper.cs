/*
 * Keeps one shared timer that measures how long a connection has lasted and how long the window
 * was last hidden. Both are reported as minute counts in strings. SaveTime records the moments and
 * the getters read them.
 */
using System;

namespace PcToPhoneWindow.Common
{
    public class ConnectTimeHelper
    {
        /// <summary>
        /// Created lazily on the first Instance access and reused afterwards.
        /// </summary>
        private static ConnectTimeHelper _instance;
        //记录开始时间
        private DateTime _StartTime;
        //窗口隐藏开始时间
        private DateTime _HideStartTime;
        //窗口隐藏时间
        private TimeSpan _HideTime;

        private ConnectTimeHelper()
        {

        }
        /// <summary>
        /// 单例
        /// </summary>
        public static ConnectTimeHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ConnectTimeHelper();
                }
                return _instance;
            }
        }
        /// <summary>
        /// 保存时间
        /// </summary>
        public void SaveTime(ConnectType connectType)
        {
            switch (connectType)
            {
                case ConnectType.CreateTime:
                    _StartTime = DateTime.Now;
                    break;
                case ConnectType.HideTime:
                    _HideStartTime = DateTime.Now;
                    break;
                case ConnectType.ShowTime:
                    // Overwrites rather than adds, so only the latest hide-to-show span is kept.
                    // For example, showing the window 90 seconds after HideTime gives 1.5 minutes.
                    _HideTime = DateTime.Now.Subtract(this._HideStartTime);
                    break;
            }
        }

        /// <summary>
        /// 获取连接时间
        /// </summary>
        public string GetConnectTime()
        {
            // Before SaveTime(CreateTime), _StartTime is DateTime's default value, which gives a
            // very large count. ToString uses the current culture, so the decimal separator may be
            // a comma.
            return DateTime.Now.Subtract(this._StartTime).TotalMinutes.ToString();
        }
        /// <summary>
        /// 获取控制时间
        /// </summary>
        public string GetControlTime()
        {
            // Reads zero until SaveTime(ShowTime) has run.
            return this._HideTime.TotalMinutes.ToString();
        }
    }
}
