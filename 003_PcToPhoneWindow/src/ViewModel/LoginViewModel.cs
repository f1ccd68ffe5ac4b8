/*
 * View model for the phone search and home screen. It holds the bindable flags the view uses to
 * switch between scanning, not-found, found and retest layouts, and the ObservableCollection of
 * discovered devices. A refresh or retest click clears the list and sets the checking state, then
 * schedules a device refresh at 300 ms and Retest_Complete at 1500 ms, which picks the layout and
 * starts Device_CheckAuth. OnFirstTest_Complete marks the first load done; only after that does
 * OnDeviceListChanged react to devices being added or removed, possibly popping a prompt or
 * auto-connecting. A separate 4-second DispatcherTimer checks the foreground package while a phone
 * is connected.
 */
using GalaSoft.MvvmLight;
using Communication.Common;
using Communication.Model;
using Communication.USBDevice;
using PcToPhoneWindow.Common;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows;

namespace PcToPhoneWindow.ViewModel
{
	public class LoginViewModel : ViewModelBase
	{
		/// <summary>
		/// Starts true, so the search control is shown until something turns it off.
		/// </summary>
		private bool m_ShowSearchControl = true;
		public event UpdateSource UpdateSourceEvent;
		public event DoAnimationAgain DoAnimationAgainEvent;
        public void DoAnimationAgain(bool end)
        {
	        // Raises DoAnimationAgainEvent only if there is a subscriber; with none the call does
	        // nothing.
	        DoAnimationAgainEvent?.Invoke(end);
        }
		public ViewSetting ViewSettings
		{
			// Passes through to MainViewModel's settings; this class keeps no copy of its own.
			get { return AppManager.Instance.MainViewModel.ViewSettings; }
		}

		/// <summary>
		/// 发现的设备
		/// </summary>
		private ObservableCollection<ShareEndUser> _ShareEndUsers;
        // 是否是初始化装填
        private bool IsDevicesInit = false;
		/// <summary>
		/// The setter replaces the whole collection and raises a change for the property; the
		/// collection raises its own item add and remove notifications. Most methods below count or
		/// enumerate it without a null check, so it must be assigned before they run.
		/// </summary>
		public ObservableCollection<ShareEndUser> ShareEndUsers
		{
			get
			{ return _ShareEndUsers; }
			set
			{
				_ShareEndUsers = value;
				RaisePropertyChanged(() => ShareEndUsers);
			}
		}

		/// <summary>
		/// 页面3.0
		/// BlueToothStart  BluetoothSee  HasPhone  NoFoundEquipment
		/// </summary>
		private bool _BlueToothStart = false;
		/// <summary>
		/// 是否打开蓝牙，没有打开则显示搜索的小控件
		/// </summary>
		public bool BlueToothStart
		{
			get { return _BlueToothStart; }
			set
			{
				_BlueToothStart = value;
				RaisePropertyChanged(() => BlueToothStart);
			}
		}

		public  bool ShowSearchControl
		{
			get { return m_ShowSearchControl; }
			set
			{
				m_ShowSearchControl = value;
				RaisePropertyChanged(() => ShowSearchControl);
			}
		}
		/// <summary>
		/// 版本错误
		/// </summary>
		private bool m_VersionError = false;
		public bool VersionError
		{
			get { return m_VersionError; }
			set
			{
				m_VersionError = value;
				RaisePropertyChanged(() => VersionError);
			}
		}

		/// <summary>
		/// 跨网络连接
		/// </summary>
		private bool _DiffNetTips = false;
		public bool DiffNetTips
		{
			get { return _DiffNetTips; }
			set
			{
				_DiffNetTips = value;
				RaisePropertyChanged(() => DiffNetTips);
			}
		}

		/// <summary>
		/// 网络错误
		/// </summary>
		private bool _NetErrorTips = false;
		public bool NetErrorTips
		{
			get { return _NetErrorTips; }
			set
			{
				// Unlike the other flags, this raises PropertyChanged only when the value actually
				// changes.
				if (_NetErrorTips != value)
				{
					_NetErrorTips = value;
					RaisePropertyChanged(() => NetErrorTips);
				}
			}
		}
		/// <summary>
		/// 是否打开Wifi
		/// </summary>
		private bool _IsWiFiStart = false;
		public bool IsWiFiStart
		{
			get { return _IsWiFiStart; }
			set
			{
				_IsWiFiStart = value;
				RaisePropertyChanged(() => IsWiFiStart);
			}
		}
		/// <summary>
		/// 按键映射检测定时器
		/// </summary>
		public System.Windows.Threading.DispatcherTimer timer;
		/// <summary>
		/// 取消按钮
		/// </summary>
		public bool IsCancel;
		/// <summary>
		/// 是否点了刷新
		/// </summary>
		public bool IsClickRefresh;

		public void InitKeyMapTimer()
        {
            // Each call builds a brand-new timer with a 4-second interval. The -= before += keeps
            // Timer_Tick from being attached twice to this timer.
            timer = new DispatcherTimer();
            timer.Interval = new TimeSpan(0, 0, 4);
            timer.Tick -= Timer_Tick;
            timer.Tick += Timer_Tick;
		}

        private void Timer_Tick(object sender, EventArgs e)
        {
	        // A tick does nothing while a window drag is in progress or while no phone is
	        // connected.
	        if (AppManager.Instance.IsDragging)
	        {
		        return;
	        }
			if (AppManager.Instance.MainViewModel.IsConnect)
			{
				if (AppManager.Instance.LayoutMode == EmLayoutMode.FullScreen)
				{
					// In full-screen mode the package check runs only when the full-screen key map
					// is not already shown; in other modes it runs only while the mirror window is
					// showing.
					if (!AppManager.Instance.MainViewModel.IsFullScreenKeyMapShow())
					{
						AppManager.Instance.checkPackageName();
					}
				}
				else
				{
					if (AppManager.Instance.IsScrcpyShowing())
					{
						AppManager.Instance.checkPackageName();
					}
				}
			}
		}
        public void StartKeyMapTimer()
        {
	        // The timer is created lazily on first start, so StartKeyMapTimer works without an
	        // earlier InitKeyMapTimer call. Later starts reuse the same timer.
	        if (timer == null)
	        {
		        InitKeyMapTimer();
	        }

	        timer.Start();
	        _logger.Info("StartKeyMapTimer > timer.Start");
        }
        public void StopKeyMapTimer()
        {
	        try
	        {
		        // Does nothing if the timer was never created; any exception from stopping is
		        // logged, not rethrown.
		        if (timer != null)
		        {
			        timer.Stop();
			        _logger.Info("StopKeyMapTimer > timer.Stop");
		        }
	        }
	        catch (Exception e)
	        {
		        _logger.Error(e);
	        }
        }

		/// <summary>
		/// 页面3.0
		/// HomeScaning HomeCanConnect HomeNotFound HomeOnlyConnected HomeMutilAvailable HomeMutilCanAndConnected
		/// </summary>
		private bool _IsHomePage = true;
        // 是否展示首页内容
		public bool IsHomePage
		{
			get { return _IsHomePage; }
			set
			{
				_IsHomePage = value;
				RaisePropertyChanged(() => IsHomePage);
			}
		}

        private bool _IsRetestUI = false;
        /// <summary>
        /// 是否展示重新检测UI
        /// </summary>
        public bool IsRetestUI
        {
            get { return _IsRetestUI; }
            set
            {
                _IsRetestUI = value;
                RaisePropertyChanged(() => IsRetestUI);
            }
        }

        private bool _IsMainUI = false;
        /// <summary>
        /// 是否展示主要UI
        /// </summary>
        public bool IsMainUI
        {
            get { return _IsMainUI; }
            set
            {
                _IsMainUI = value;
                RaisePropertyChanged(() => IsMainUI);
            }
        }

		/// <summary>
		/// 是否展示重试等按钮
		/// </summary>
		private bool _IsBottomBtn = true;
		public bool IsBottomBtn
		{
			get { return _IsBottomBtn; }
			set
			{
				_IsBottomBtn = value;
				RaisePropertyChanged(() => IsBottomBtn);
			}
		}


        private bool _IsHomePageOrSearch = true;
        /// <summary>
        /// 是否展示首页TextBlock和手机搜索框
        /// </summary>
        public bool IsHomePageOrSearch
        {
	        get
	        {
		        return _IsHomePageOrSearch;
	        }
	        set
	        {
		        _IsHomePageOrSearch = value;
				RaisePropertyChanged(() => IsHomePageOrSearch);
			}
        }



		/// <summary>
		/// 全部授权成功，无可用设备
		/// </summary>
		private bool _IsNotFoundEquipment = false;
		public bool IsNotFoundEquipment
		{
			get { return _IsNotFoundEquipment; }
			set
			{
				_IsNotFoundEquipment = value;
				RaisePropertyChanged(() => IsNotFoundEquipment);
			}
		}

		/// <summary>
		/// 正在检测
		/// </summary>
		private bool _IsChecking = false;
		
		public bool IsChecking
		{
			get { return _IsChecking; }
			set
			{
				_IsChecking = value;
				RaisePropertyChanged(() => IsChecking);
			}
		}
		/// <summary>
		/// 已找到设备
		/// </summary>
		private bool _IsFind = false;
		public bool IsFind
		{
			get { return _IsFind; }
			set
			{
				_IsFind = value;
				RaisePropertyChanged(() => IsFind);
			}
		}

		
		public bool IsConnect
		{
			// Read-only pass-through to MainViewModel; no PropertyChanged is raised here when the
			// connection state changes.
			get { return AppManager.Instance.MainViewModel.IsConnect; }
		}


		private bool _IsSupport5G = false;

		public bool IsSupport5G
		{
			get
			{
				// Changed only through SetIsSupport5G, which raises no PropertyChanged, so
				// bindings do not see the new value until something else refreshes them.
				return _IsSupport5G;
			}
		}

		public void SetIsSupport5G(bool isSupport5G)
		{
			_IsSupport5G = isSupport5G;
		}


		#region Command
		/// <summary>
		/// 刷新点击指令
		/// </summary>
		public ICommand RefreshBtnCommand
		{
			get
			{
				// A new command object is built on every read of the property; the same pattern is
				// used by the two commands below.
				return new Common.CommandBase(
					() =>
					{
						RefreshClick();
					}, null);
			}
		}
		/// <summary>
		/// 取消刷新指令
		/// </summary>
		public ICommand CancelRefreshBtnCommand
		{
			get
			{
				return new Common.CommandBase(
					() =>
					{
						CancelRefreshClick();
					}, null);
			}
		}
		/// <summary>
		/// 重新检测点击指令
		/// </summary>
		public ICommand RetestBtnCommand
		{
			get
			{
				return new Common.CommandBase(
					() =>
					{
						RetestCheckClick();
					}, null);
			}
		}
		#endregion
		private bool _Reconnection = false;
		public bool Reconnection
		{
			get { return _Reconnection; }
			set
			{
				// Logs the old and new value before assigning, so the log shows each transition of
				// the reconnect screen.
				_logger.Debug($"重连界面: reconn: {_Reconnection}->{value}");
				_Reconnection = value;
				RaisePropertyChanged(() => Reconnection);
			}
		}
		private bool _EnableRefresh = true;
		public bool EnableRefresh
		{
			get
			{ return _EnableRefresh; }
			set
			{
				_EnableRefresh = value;
				RaisePropertyChanged(() => EnableRefresh);
			}
		}

		#region 手机选择、刷新逻辑

		/// <summary>
		/// 从搜到的设备里面选出一个最好的设备。尽量选择上一次连接的设备
		/// </summary>
		/// <returns></returns>
		private ShareEndUser Phone_SelectBest()
		{
			// Picks a device: empty list gives null, no remembered name gives the first device,
			// and a single device is returned whatever its name. With several devices, the first
			// whose UserName equals the remembered name wins, or null if none match. Example: list
			// [A, B] with remembered name "B" returns B; with remembered name "C" it returns null.
			ShareEndUser temp = null;
			if (ShareEndUsers.Count == 0)
			{
				//没有发现的可连接的设备
				return temp;
			}
			else
			{
				if (string.IsNullOrEmpty(AppManager.Instance.MainViewModel.AToWLastBlue))
				{
					return ShareEndUsers[0];
				}
				else
				{
					if (ShareEndUsers.Count == 1)
					{
						return ShareEndUsers[0];
					}
					else
					{
						foreach (var item in ShareEndUsers)
						{
							if (item.UserName.Equals(AppManager.Instance.MainViewModel.AToWLastBlue))
							{
								temp = item;
								break;
							}
						}
					}
				}
			}
			return temp;
		}

        public void UpdateDevices()
        {
            _logger.Info("UpdateDevices");
            //普通刷新
            AppManager.Instance.RefreshDevcies();
            UpdateMainUI();
        }

        /// <summary>
        /// 安卓X从UpdatePhones中剥离用作刷新UI
        /// </summary>
        public void UpdateMainUI()
        {
            // Chooses the layout from the device count. An empty list shows the home page with the
            // retest UI; a non-empty list shows the found state and re-enables refresh. The flags
            // are set on the LoginVM held by MainViewModel.
            if (AppManager.Instance.MainViewModel.LoginVM.ShareEndUsers.Count == 0)
            {
                AppManager.Instance.MainViewModel.LoginVM.NetErrorTips = false;
                AppManager.Instance.MainViewModel.LoginVM.IsFind = false;
                AppManager.Instance.MainViewModel.LoginVM.IsRetestUI = true;
                AppManager.Instance.MainViewModel.LoginVM.IsMainUI = false;

                AppManager.Instance.MainViewModel.LoginVM.IsHomePage = true;
                AppManager.Instance.MainViewModel.LoginVM.IsHomePageOrSearch = true;
                AppManager.Instance.MainViewModel.LoginVM.IsBottomBtn = true;

            }
            else
            {
                AppManager.Instance.MainViewModel.LoginVM.NetErrorTips = false;
                AppManager.Instance.MainViewModel.LoginVM.IsFind = true;
                AppManager.Instance.MainViewModel.LoginVM.IsHomePage = false;
                AppManager.Instance.MainViewModel.LoginVM.IsHomePageOrSearch = false;
                AppManager.Instance.MainViewModel.LoginVM.IsBottomBtn = true;
                // EnableRefresh is set only in the found branch; the empty branch leaves it as it
                // was.
                AppManager.Instance.MainViewModel.LoginVM.EnableRefresh = true;
            }
        }
		/// <summary>
		/// 刷新，监听手机的蓝牙信号
		/// </summary>
		public void RefreshClick()
		{
			BigDataMethod.clickEvent("AU1011");
			_logger.Info("刷新按钮，清理蓝牙列表的数据");
			// Switches to the scanning page before the list is cleared, so the view shows scanning
			// while there are no entries.
			AppManager.Instance.MainViewModel.NavigatePage(EmBusinessPage.HomeScaning, true);
			AppManager.Instance.ClearBlueList();

			//开始刷新
			AppManager.Instance.MainViewModel.LoginVM.NetErrorTips = false;
			AppManager.Instance.MainViewModel.LoginVM.IsCancel = false;
			AppManager.Instance.MainViewModel.LoginVM.IsChecking = true;
			AppManager.Instance.MainViewModel.LoginVM.IsHomePage = false;
			AppManager.Instance.MainViewModel.LoginVM.IsBottomBtn = false;
			AppManager.Instance.MainViewModel.LoginVM.IsFind = false;
			// The device refresh runs 300 ms later and Retest_Complete at 1500 ms. Retest_Complete
			// reads whatever the list holds at that moment, so devices found after 1500 ms are not
			// reflected in the result.
			DelayWorker.DelayInvoke(300, new Action(AppManager.Instance.RefreshDevcies));
			DelayWorker.DelayInvoke(1500, new Action(Retest_Complete));
		}

        /// <summary>
        /// 重试，重新检测
        /// </summary>
        public void RetestCheckClick()
        {
            BigDataMethod.clickEvent("AU1003");
            AppManager.Instance.MainViewModel.NavigatePage(EmBusinessPage.HomeScaning, true);
            AppManager.Instance.MainViewModel.LoginVM.NetErrorTips = false;
            AppManager.Instance.ClearBlueList();
            // Unlike RefreshClick, this also sets IsClickRefresh and clears NetErrorTips before
            // clearing the list; the delayed steps are the same.
            IsClickRefresh = true;
            AppManager.Instance.MainViewModel.LoginVM.IsCancel = false;
            AppManager.Instance.MainViewModel.LoginVM.IsChecking = true;
            AppManager.Instance.MainViewModel.LoginVM.IsHomePage = false;
            AppManager.Instance.MainViewModel.LoginVM.IsBottomBtn = false;
            AppManager.Instance.MainViewModel.LoginVM.IsFind = false;
            DelayWorker.DelayInvoke(300, new Action(AppManager.Instance.RefreshDevcies));
            DelayWorker.DelayInvoke(1500, new Action(Retest_Complete));
        }

		private void Retest_Complete()
		{
			// Leaves the scanning page first, even if the scan was cancelled. CancelRefreshClick
			// already set the cancelled layout, so a cancelled scan stops here without overwriting
			// it.
			AppManager.Instance.MainViewModel.NavigatePage(EmBusinessPage.HomeScaning, false);
			if (AppManager.Instance.MainViewModel.LoginVM.IsCancel)
			{
				return;
			}
			AppManager.Instance.MainViewModel.LoginVM.NetErrorTips = false;
			if (AppManager.Instance.MainViewModel.LoginVM.ShareEndUsers.Count == 0)
            {
                AppManager.Instance.MainViewModel.LoginVM.IsChecking = false;
                AppManager.Instance.MainViewModel.LoginVM.IsRetestUI = true;
                AppManager.Instance.MainViewModel.LoginVM.IsMainUI = false;
                AppManager.Instance.MainViewModel.LoginVM.IsHomePage = true;
                AppManager.Instance.MainViewModel.LoginVM.IsHomePageOrSearch = true;
                AppManager.Instance.MainViewModel.LoginVM.IsBottomBtn = true;
                // Reports the not-found result; the found branch below instead reports the current
                // phone name and starts the USB authorisation check.
                BigDataMethod.reportEvent("AU1004", "state", "未检测到可连接的手机");

            }
            else
			{
				AppManager.Instance.MainViewModel.LoginVM.IsFind = true;
				AppManager.Instance.MainViewModel.LoginVM.IsBottomBtn = true;
                AppManager.Instance.MainViewModel.LoginVM.IsHomePageOrSearch = false;
                AppManager.Instance.MainViewModel.LoginVM.IsChecking = false;

                BigDataMethod.reportEvent("AU2001", "phone", AppManager.Instance.BigData_PhoneCurrentName());
				Device_CheckAuth();
			}
		}
		public void OnFirstTest_Complete()
		{
			// Set first, so that OnDeviceListChanged starts handling device changes from here on.
			IsDevicesInit = true;

			_logger.Debug($"on device ready at first time {ShareEndUsers.Count}");
            // Tries the preferred device; if none qualifies, no prompt or connection is attempted.
            ShareEndUser user = Phone_SelectBest();
            if (user != null)
            {
	            TryPopOrConnectUser(user);
            }


            if (ShareEndUsers.Count > 0)
            {
                BigDataMethod.reportEvent("AU1010", "phone", AppManager.Instance.BigData_PhoneSummy());
            }

			// While a manual scan is running, the layout is left to Retest_Complete so this does
			// not override the scanning state.
			if (!IsInSearching())
			{
				UpdateMainUI();
			}

			// Runs even when the list is empty; with no devices it finds nothing unauthorised and
			// returns at once.
			Device_CheckAuth();
		}

		private  bool IsInSearching()
		{
			return AppManager.Instance.MainViewModel.LoginVM.IsChecking;
		}

		/// <summary>
		/// 取消刷新
		/// </summary>
		public void CancelRefreshClick()
		{
			BigDataMethod.clickEvent("AU1005");
			AppManager.Instance.MainViewModel.NavigatePage(EmBusinessPage.HomeScaning, false);
			_logger.Info("取消检测设备按钮");
			// Setting IsCancel makes the pending Retest_Complete return early; the current
			// session, if any, is also flagged to cancel.
			IsCancel = true; 
			if (AppManager.Instance.CurrentSession != null)
				AppManager.Instance.CurrentSession.NeedCancel = true;
			AppManager.Instance.MainViewModel.LoginVM.IsHomePage = true;
			AppManager.Instance.MainViewModel.LoginVM.IsHomePageOrSearch = true;
			AppManager.Instance.MainViewModel.LoginVM.IsChecking = false;
			AppManager.Instance.MainViewModel.LoginVM.IsBottomBtn = true;
			AppManager.Instance.MainViewModel.LoginVM.NetErrorTips = false;
            // Ends on the home page with the retest UI, the same layout as an empty result.
            AppManager.Instance.MainViewModel.LoginVM.IsRetestUI = true;
            AppManager.Instance.MainViewModel.LoginVM.IsMainUI = false;
		}

		#endregion

        /// <summary>
        /// 更新一下窗体
        /// </summary>
        public void UpdateWindow()
        {
            // Raises UpdateSourceEvent only when it has a subscriber.
            if (UpdateSourceEvent != null)
            {
                UpdateSourceEvent();
            }

        }
       
		public void UpdateUserState(string serial, bool isReset)
		{
			// Every entry whose DeviceId equals serial is updated; there is no break. Reset
			// returns an entry to UsbAuthorized or NoAuthorize depending on IsUSBAuth; otherwise
			// it is marked UserIsOn.
			foreach (var item in ShareEndUsers)
			{
				if (serial.Equals(item.DeviceId))
				{
					if (isReset)
					{
						if (item.IsUSBAuth)
						{
							item.UserState = EmUserUIState.UsbAuthorized;
						}
						else
						{
							item.UserState = EmUserUIState.NoAuthorize;
						}
					}
					else
					{
						item.UserState = EmUserUIState.UserIsOn;
					}
				}
			}
		}

		public void ResetUserState()
		{
			// Returns every entry to its resting state, UsbAuthorized or NoAuthorize, by
			// IsUSBAuth; no entry is left as UserIsOn.
			foreach (var item in ShareEndUsers)
			{
				if (item.IsUSBAuth)
				{
					item.UserState = EmUserUIState.UsbAuthorized;
				}
				else
				{
					item.UserState = EmUserUIState.NoAuthorize;
				}
			}
		}

		internal void OnDeviceListChanged(ShareEndUser user, bool isAdd)
		{
			// Changes are ignored until OnFirstTest_Complete has run.
			if (!IsDevicesInit)
			{
				return;
			}

			if (!isAdd)
			{
				_logger.Info($"设备移除 {AppManager.Instance.MainViewModel.LoginVM.ShareEndUsers.Count}");
                //设备被移除了，关闭弹窗并刷新界面
				View.UMessageBox.GetInstance().ForceClose();
                UpdateMainUI();

				return;
			}
			// Additions during a manual scan are ignored here; Retest_Complete settles the layout
			// when the scan ends.
			if (AppManager.Instance.MainViewModel.CurrentPage == EmBusinessPage.HomeScaning)
			{
				return;
			}
            _logger.Debug($"设备增加 {user}");
            UpdateMainUI();

			TryPopOrConnectUser(user);
            BigDataMethod.reportEvent("AU1010", "phone", AppManager.Instance.BigData_PhoneSummy());
			Device_CheckAuth();
		}

		private void TryPopOrConnectUser(ShareEndUser user)
		{
			// Nothing happens when a device is already selected and connected.
			if (AppManager.Instance.MainViewModel.SelectEndUser != null && AppManager.Instance.MainViewModel.IsConnect)
			{
				//already connected
				return;
			}
			View.PhonePluginWindow.EmPopUpType type = View.PhonePluginWindow.EmPopUpType.POPUP_NORMAL;
			string lastConnectSerial = AppManager.Instance.getAutoConnectSerial();
			_logger.Info($"on device currentSerial {lastConnectSerial} {AppManager.Instance.isSurePopup()}");

			bool  isPopup = AppManager.Instance.isSurePopup();
			bool TrayBoolean = AppManager.Instance.IsInHidden();
			bool isConned = user.IsUSBAuth;
			bool isRecorded = AppManager.Instance.IsUserHasConnect(user);
			// Auto-connect needs the device to be USB-authorised and previously connected, and the
			// AutoConn setting to be on. Example: authorised, recorded and AutoConn true gives
			// true; AutoConn false forces it to false.
			bool isAutoConnect = isConned && isRecorded;

			if (!AppManager.Instance.MainViewModel.TestStatus.AutoConn)
			{
				// 自动连接关闭
				isAutoConnect = false;
			}

            // When the app is hidden it never connects directly; it only shows the prompt, and
            // only if prompting is enabled. When visible, it connects only if isAutoConnect holds.
            if (TrayBoolean)
            {
	            if (isPopup)
	            {
		            if (!isConned)
		            {
			            type = View.PhonePluginWindow.EmPopUpType.POPUP_NORMAL;
		            }
		            else
		            {
			            // An authorised device gets the auto-connect prompt; an unauthorised one
			            // gets the normal prompt.
			            type = View.PhonePluginWindow.EmPopUpType.POPUP_AUTO_CONNECT;
		            }
		            View.PhonePluginWindow SearchPhone = View.PhonePluginWindow.GetInstance();
                    SearchPhone.User = user;
		            // The prompt shows the model and type of the remembered auto-connect serial,
		            // not of the new user; a null model becomes an empty string.
		            SearchPhone.updatePopUp(AppManager.Instance.getPhoneModel(lastConnectSerial)??"", AppManager.Instance.getPhoneTypeName(lastConnectSerial), type, 0);
		            // The prompt is shown for 30000 ms, that is 30 seconds.
		            SearchPhone.PopShow(30000, null);
	            }
            }
            else
            {
	            if (isAutoConnect)
	            {
		            AppManager.Instance.Connect(user, false);
	            }
            }

		}
		private void Device_CheckAuth()
		{
			try
			{
				// 有未授权用户，重新刷新机型
				bool toRefresh = false;
				// The scan stops at the first device that is not USB-authorised. Entries before it
				// that are marked NoAuthorize are promoted to UsbAuthorized.
				foreach (var item in ShareEndUsers)
				{
					if (!item.IsUSBAuth)
					{
						toRefresh = true;
						break;
					}

					if (item.UserState == EmUserUIState.NoAuthorize)
					{
						item.UserState = EmUserUIState.UsbAuthorized;
					}
				}

				if (!toRefresh)
				{
					// When every device is authorised, all stale NoAuthorize marks have been
					// promoted and polling stops.
					return;
				}


				USBEquipment.RefreshAuthorizingWholeGroup();
				// Otherwise it asks for USB authorisation again and reschedules itself after 4000
				// ms, polling until all devices are authorised. An exception before this line is
				// logged and ends the polling.
				DelayWorker.DelayInvoke(4000, new Action(Device_CheckAuth));
			}
			catch (Exception e)
			{
				_logger.Error(e);
			}
		}

		/// <summary>
		/// Static, so one logger is shared by all instances of this class.
		/// </summary>
		private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
	}
}
