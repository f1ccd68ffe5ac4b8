/*
 * Tracks one connection attempt to a device: its ids, timestamps, retry count and state, plus two
 * delayed callbacks driven by state changes. The Set methods move ConnState, and its setter calls
 * onStateChange only when the value actually changes. Entering Connecting schedules a 25 s
 * timeout, and entering Connected schedules a follow-up whose delay comes from the screen setting.
 * Leaving either state cancels the matching callback. Both callbacks report to the main view model
 * by DeviceId.
 */
using System;

namespace PcToPhoneWindow
{
    public class ConnectSession
    {

        public const int CONNECTING_TIMEOUT = 25000;
        public const int CONNECTING_AFTERCONNECED = 15000;

        /// <summary>
        /// Public backing field; assigning it directly bypasses onStateChange, so no callbacks are
        /// scheduled or cancelled.
        /// </summary>
        public EmSessionState _ConnState;

        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private bool _isuiActiveclickbreak;

        /// <summary>
        /// windows 窗口ID
        /// </summary>
        public IntPtr Window { get; set; }
        /// <summary>
        /// 设备ID
        /// </summary>
        public string SessionId { get; set; }

        public string DeviceId { get; set; }
        /// <summary>
        /// 连接方式
        /// </summary>
        public Common.EmDeviceConnWay ConnectWay { get; set; }
        /// <summary>
        /// 是否需要取消会话
        /// 会话标记成取消会话，在断开时会收到回调. 
        /// </summary>
        public bool NeedCancel { get; internal set; }
        /// <summary>
        /// 重连的次数
        /// </summary>
        public int RetryCount { get; internal set; }

        /// <summary>
        /// 对象创建的时间
        /// </summary>
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// 会话日志时间
        /// </summary>
        public DateTime BreakTime { get; set; }

        /// <summary>
        /// Set by SetConnected and never cleared, so it stays true after later disconnects or a
        /// Reset.
        /// </summary>
        private bool _hasConnect;
        /// <summary>
        /// 是否曾连接成功
        /// </summary>
        public bool HasConnected
        {
            get { return _hasConnect; }
        }

        /// <summary>
        /// Cancels a pending connect timeout when the session is finalized.
        /// </summary>
        ~ConnectSession()
        {
            _logger.Info(" ~ConnectSession====>");
            Communication.Common.DelayWorker.CancelInvoke(new Action(SessionTimeout));

        }
        public bool IsUIActiveClickBreak
        {
            get
            {
                return _isuiActiveclickbreak;
            }
        }

        /// <summary>
        /// 连接状态
        /// </summary>
        public EmSessionState ConnState
        {
            get
            {
                return _ConnState;
            }
            private set
            {
                // onStateChange runs before the field changes, so it receives the old state and
                // then the new one. Assigning the current state again does nothing.
                if (_ConnState != value)
                {
                    onStateChange(_ConnState, value);
                    _ConnState = value;
                }
            }
        }

        private void onStateChange(EmSessionState connState, EmSessionState value)
        {
            _logger.Info(string.Format("{0} Session状态====>  {1}", connState, value));
            // Every state other than Connecting cancels the pending timeout, so reaching
            // Connected, a failure or a disconnect within 25 s stops it from firing.
            if (value == EmSessionState.Connecting)//25S超时
            {

                Communication.Common.DelayWorker.DelayInvoke(CONNECTING_TIMEOUT, new Action(SessionTimeout), new object[0]);

            }
            else
            {
                Communication.Common.DelayWorker.CancelInvoke(new Action(SessionTimeout)); 
            }
            if (value == EmSessionState.Connected)
            {
                long screentime = GetSettingTime();
                _logger.Info(string.Format("session screen time = {0}", screentime));
                // A delay of 0, meaning the setting is off or unknown, schedules nothing.
                if (screentime > 0)
                {
                    Communication.Common.DelayWorker.DelayInvoke((int)screentime, new Action(SessionAfterConnect10), new object[0]);
                }
            }
            else
            {
                Communication.Common.DelayWorker.CancelInvoke(new Action(SessionAfterConnect10));
            }
        }

        /// <summary>
        /// Maps the settings index to a delay in milliseconds: 0 gives none, 1 gives 15000, 2 gives
        /// 30000, 3 gives 60000, and any other value gives none. For example, index 2 makes the
        /// follow-up fire 30 s after Connected unless the state changes first.
        /// </summary>
        private int GetSettingTime()
        {
            int index = PcToPhoneWindow.Common.AppManager.Instance.MainViewModel.SettingVM.RatesScreenControl;
            _logger.Info(string.Format("setting screen index = {0}", index));
            if (index == 0)
            {
                return 0;
            }
            if (index == 1)
            {
                return ConnectSession.CONNECTING_AFTERCONNECED; 
            }
            if (index == 2)
            {
                return 30000;
            }
            if (index == 3)
            {
                return 60000;
            }
            return 0;
        }

        /// <summary>
        /// Fires 25 s after entering Connecting if no other state was set in the meantime.
        /// </summary>
        private void SessionTimeout()
        {
            PcToPhoneWindow.Common.AppManager.Instance.MainViewModel.OnSessionConnectTimeOut(this.DeviceId);
        }

        private void SessionAfterConnect10()
        {
            PcToPhoneWindow.Common.AppManager.Instance.MainViewModel.OnSessionAfterConned10(this.DeviceId);
        }

        public override string ToString()
        {
            return string.Format("会话:{0} {1} sid:{2} time:{3} 重连次数:{4}"
                , this.DeviceId, this.ConnState, this.SessionId, this.CreateTime, this.RetryCount);
        }
        /// <summary>
        /// 创建一个会话
        /// </summary>
        /// <param name="deviceId">设备ID</param>
        public static ConnectSession CreateSession(String deviceId)
        {
            ConnectSession Session = new ConnectSession();
            Session.DeviceId = deviceId;
            // CreateTime is the starting point for RunTime.
            Session.SessionId = Communication.Common.EvritraBusiness.GenerateShortUuid();
            Session.CreateTime = DateTime.Now;
            _logger.Debug(string.Format("create session id = {0}", Session.SessionId));
            return Session;
        }
        /// <summary>
        /// 修改会话ID,会话的ID变化了，将对调用者产生影响
        /// </summary>
        internal void Reset()
        {
            // Callers holding the old SessionId will no longer match this session, and RunTime
            // restarts from now.
            string oldid = this.SessionId;
            this.SessionId = Communication.Common.EvritraBusiness.GenerateShortUuid();
            this.CreateTime = DateTime.Now;
            _logger.Debug(string.Format("session update id [ {0}]=> {1}", oldid, SessionId));
        }
        /// <summary>
        /// 会话运行的时间
        /// </summary>
        /// <returns></returns>
        public TimeSpan RunTime()
        {
            return DateTime.Now - this.CreateTime;
        }
        /// <summary>
        /// 当成功链接后，设置会话的状态
        /// </summary>
        internal void SetConnected()
        {
            this.ConnState = EmSessionState.Connected;
            _hasConnect = true;
        }
        /// <summary>
        /// 当认证失败后，设置会话的状态
        /// </summary>
        internal void SetAuthFailed()
        {
            this.ConnState = EmSessionState.AuthFailed;
        }
        /// <summary>
        /// 当连接失败后，设置会话的状态
        /// </summary>
        internal void SetConnectFailed()
        {
            this.ConnState = EmSessionState.ConnectFailed;
            // Connect failures and ends stamp BreakTime; SetAuthFailed does not.
            this.BreakTime = DateTime.Now;
        }
        /// <summary>
        /// 当连接关闭后，设置会话的状态
        /// </summary>
        internal void SetEnd()
        {
            this.ConnState = EmSessionState.Disconnected;
            this.BreakTime = DateTime.Now;
        }

        public void SetUIActiveClickBreak(bool flag)
        {
            // Marks the break as started from the UI and moves to Disconnecting, which cancels
            // both pending callbacks.
            _isuiActiveclickbreak = true;
            this.ConnState = EmSessionState.Disconnecting;
        }

        internal void SetConnecting()
        {
            this.ConnState = EmSessionState.Connecting;
        }
    }
}
