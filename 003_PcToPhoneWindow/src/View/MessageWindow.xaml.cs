/*
 * Shows a transfer-progress popup next to the main view. The constructor sets the text and
 * position, then after a 50 ms delay re-parents the window's handle under the phone handle from
 * the main view model. Once the window is loaded, a 500 ms timer repositions it and recounts
 * pending and transmitting transfers from TransferInfoList. It pushes that count and the red-dot
 * flag to the main view model, and closes the window after ten idle ticks in a row. A TransferInfo
 * watched through SetCurrentTransferInfo can close it earlier, when the transfer is cancelled or
 * finishes with a one-click gesture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PcToPhoneWindow.Common;
using Communication.Model;
using Communication;
using System.ComponentModel;
using ZalreFen.Multilanguage;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// MessageWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MessageWindow : Window
    {

        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private string computer = GlobalClass.GetString("电脑");
        private string phone = GlobalClass.GetString("手机");
        private string send = GlobalClass.GetString("MessageWindow.Sending");
        private string file = GlobalClass.GetString("MessageWindow.FileTo");
        public MessageWindow(string target = "电脑", bool openFile = false)
        {
            InitializeComponent();
            Loaded -= MessageWindow_Loaded;
            Loaded += MessageWindow_Loaded;
            Closing += MessageWindow_Closing;
            OpenFile = openFile;

            // FileNum is a dependency property defaulting to 1, so this only raises values below
            // 1, for example 0 becomes 1.
            FileNum = FileNum < 1 ? 1 : FileNum;

            tbx_message.Text = string.Format("正在发送文件到{0}...", GlobalClass.GetString(target));

            SetLocation();

            // The delay gives the window time to get a presentation source. If the handle lookup
            // still fails, the exception is only logged, and the window stays unparented with its
            // default Topmost.
            Communication.Common.DelayWorker.DelayInvoke(50, new Action(() =>
            {
                try
                {
                    System.IntPtr handle = ((System.Windows.Interop.HwndSource)System.Windows.PresentationSource.FromVisual(this)).Handle;//当前窗口句柄
                    System.IntPtr parentHandle = AppManager.Instance.MainViewModel.PhoneHandle;//获取主窗口句柄

                    //需要先取消关系，再设置
                    Common.WndHelper.SetParent_GWL(handle, System.IntPtr.Zero);
                    // Topmost is applied while the window is detached, between the two
                    // SetParent_GWL calls, and mirrors the main view model's ViewTopMost.
                    if (AppManager.Instance.MainViewModel.ViewTopMost)
                    {
                        Topmost = true;
                    }
                    else
                    {
                        Topmost = false;
                    }
                    Common.WndHelper.SetParent_GWL(handle, parentHandle);

                    Common.WindowsHelper.BringWindowToTop(handle);
                }
                catch (Exception ex)
                {
                    _logger.Info("Load error" + ex.Message);
                }
            }));
        }

        /// <summary>
        /// Becomes true once the user drags the popup, after which SetLocation stops moving it.
        /// </summary>
        bool isCahangeLocationEd = false;
        private void SetLocation()
        {
            if (isCahangeLocationEd)
            {
                return;
            }
            // Example: main view Top 100 and Height 600 with popup Height 120 gives top = 100 +
            // 600 - 120 - 30 = 550. With main view Left 200 and popup Width 300, left is -125.
            // Because the main view's Left is 0 or more, left becomes 200 + LeftFrame + 25.
            double top = AppManager.Instance.MainView.Top + AppManager.Instance.MainView.Height - Height - 30;
            double left = AppManager.Instance.MainView.Left - Width - 25;
            if (left < 0)
            {
                if (AppManager.Instance.MainView.Left < 0)
                {
                    left = 25;
                }
                else if (AppManager.Instance.MainView.Left >= 0)
                {
                    left = AppManager.Instance.MainView.Left + AppManager.Instance.MainViewModel.ViewSettings.LeftFrame + 25;
                }
            }
            // Keeps the popup's bottom at least 30 above the bottom of the work area.
            if (top > (AppManager.currentScreen.WorkAreaHeight - Height - 30))
            {
                top = AppManager.currentScreen.WorkAreaHeight - Height - 30;
            }
            Top = top;
            Left = left;
        }

        int _fileCount = 0;
        private TransferInfo _CurrentTransferInfo;
        /// <summary>
        /// The previous transfer's handler is detached first. The -= before += keeps a single
        /// subscription even if the same object is passed twice. A null argument throws when it
        /// subscribes.
        /// </summary>
        public void SetCurrentTransferInfo(TransferInfo transferInfo)
        {
            if (_CurrentTransferInfo != null)
            {
                ReleaseEvent(_CurrentTransferInfo);
            }
            _CurrentTransferInfo = transferInfo;
            _CurrentTransferInfo.PropertyChanged -= _CurrentTransferInfo_PropertyChanged;
            _CurrentTransferInfo.PropertyChanged += _CurrentTransferInfo_PropertyChanged;
        }

        private void ReleaseEvent(TransferInfo currentTransferInfo)
        {
            currentTransferInfo.PropertyChanged -= _CurrentTransferInfo_PropertyChanged;
        }

        /// <summary>
        /// Detaching here stops the transfer from calling into a window that has already closed.
        /// </summary>
        private void MessageWindow_Closing(object sender, CancelEventArgs e)
        {
            if (_CurrentTransferInfo != null)
            {
                ReleaseEvent(_CurrentTransferInfo);
            }
        }
        DispatcherTimer timer = null;
        /// <summary>
        /// Events raised off the UI thread are re-queued onto the application dispatcher. Only
        /// TranState changes are handled. A Finished state closes the window only for the OneClick
        /// gesture, and other finished transfers are left for the timer to close. Every TranState
        /// change also queues a reset of TransFileCount and the red dot.
        /// </summary>
        private void _CurrentTransferInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(new Action<object, PropertyChangedEventArgs>(_CurrentTransferInfo_PropertyChanged), sender, e);
                return;
            }
            if (e.PropertyName == "TranState")
            {
                if (_CurrentTransferInfo.TranState == EmTransState.Finished)
                {
                    _logger.Info("_CurrentTransferInfo_PropertyChanged -->传输完成取消显示");
                    if (_CurrentTransferInfo.TransGesture == EmGesture.OneClick)
                    {
                        AppManager.Instance.MainViewModel.TransFileCount = 0;
                        AppManager.Instance.MainViewModel.ShowRedDot = false;
                        timer?.Stop();
                        this.Close();
                        _logger.Info($"拍一拍之后，直接停止timer关闭窗体 {_CurrentTransferInfo.TranState}");
                    }
                }
                else if (_CurrentTransferInfo.TranState == EmTransState.TransferCanceled)
                {
                    // The cancelled text is queued, but the window closes immediately afterwards.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.tbx_message.Text = "文件传输已取消。";
                    }));
                    timer?.Stop();
                    this.Close();
                    _logger.Info("_CurrentTransferInfo_PropertyChanged -->取消传输文件/取消打开文件，直接停止timer关闭窗体");
                }
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    AppManager.Instance.MainViewModel.TransFileCount = 0;
                    AppManager.Instance.MainViewModel.ShowRedDot = false;
                }));
            }
        }

        /// <summary>
        /// The timer is created here rather than in the constructor, so ticks start only after the
        /// window has loaded.
        /// </summary>
        private void MessageWindow_Loaded(object sender, RoutedEventArgs e)
        {
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(500);
            timer.Tick -= Timer_Tick;
            timer.Tick += Timer_Tick;
            timer.Start();
        }

        public void SendBigData(bool topc = true)
        {
            string dir = topc ? "toPC" : "toPhone";
            BigDataMethod.clickEvent("AU8012", "Receiver", dir);
        }

        /// <summary>
        /// Names are only added, never removed, so a failed package stays counted for the window's
        /// lifetime.
        /// </summary>
        private List<string> FailNames = new List<string>();
        //获取传输失败文件个数     
        public int GetFailCount()
        {
            int failCount = 0;
            try
            {
                foreach (TransferInfo temp in AppManager.Instance.MainViewModel.TransferInfoList)
                {
                    string rootName = temp.Package.Name;
                    if (temp.TranState == EmTransState.TransferInterrupted || temp.TranState == EmTransState.TransferFailed
                        || temp.TranState == EmTransState.Stopped || temp.TranState == EmTransState.TransferCanceled
                        || temp.TranState == EmTransState.Canceled)
                    {
                        if (!FailNames.Contains(rootName))
                        {
                            FailNames.Add(rootName);
                        }
                    }
                }
                foreach (string arrName in AppManager.Instance.MainViewModel.CurrentTransferInfoList)
                {
                    foreach (var failName in FailNames)
                    {
                        if (arrName.Equals(failName))
                        {
                            failCount++;
                        }
                        else if (failName.StartsWith(arrName) && failName.Contains("("))
                        {
                            failCount++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return failCount;
        }

        /// <summary>
        /// Counts transfers that are not started or are transmitting, split by direction. The
        /// caption reads as a mixed transfer when both directions are pending, and otherwise names
        /// the direction. For example, FileCount 5 with 2 pending shows completed 3 of 5. The
        /// success and failure line uses GetFailCount, and the space-shortage text is set on every
        /// call.
        /// </summary>
        private int GetTransCountSingleDirection()
        {
            int countPc = 0;
            int countPhone = 0;

            //手机和电脑可能都会传输
            countPhone = AppManager.Instance.MainViewModel.TransferInfoList.Count(s => s.TransDir == EmTransDir.PC2Phone && (s.TranState == EmTransState.Transmitting || s.TranState == EmTransState.NoStart));
            countPc = AppManager.Instance.MainViewModel.TransferInfoList.Count(s => s.TransDir == EmTransDir.Phone2PC && (s.TranState == EmTransState.Transmitting || s.TranState == EmTransState.NoStart));

            string message = "";
            var count = countPc + countPhone;
            if (countPc != 0 && countPhone != 0)
            {
                //电脑发送到手机的数据+电脑接收文件的数据
                message = "正在传输文件...";
            }
            else message = countPc != 0 ? "正在发送文件到电脑..." : "正在发送文件到手机...";
            tbx_message.Text = message;
            tbx_message_auxiliary_ing.Text = string.Format("文件传输完成： {0} /{1}", FileCount - count, FileCount);
            var failCount = GetFailCount();
            tbx_message_auxiliary_success.Text = string.Format("{0}个文件传输成功，{1}个传输失败", FileCount - failCount, failCount);
            tbx_message_auxiliary_fail.Text = "传输空间不足";
            return count;
        }
        /// <summary>
        /// Number of consecutive ticks with nothing pending. It resets to 0 whenever a transfer is
        /// pending or transmitting.
        /// </summary>
        private int index = 0;
        private void Timer_Tick(object sender, EventArgs e)
        {
            SetLocation();
            // The returned count also becomes FileNum, which can drop to 0 here even though the
            // constructor keeps it at least 1.
            var count = GetTransCountSingleDirection();
            AppManager.Instance.MainViewModel.TransFileCount = count;
            FileNum = count;
            if (count > 0)
            {
                AppManager.Instance.MainViewModel.ShowRedDot = true;
                index = 0;
            }
            else if (count == 0)
            {
                AppManager.Instance.MainViewModel.ShowRedDot = false;

                    index++;
                // The tenth idle tick in a row closes the window, about five seconds at the 500 ms
                // interval.
                if (index > 9)
                {
                    _logger.Info("弹窗搜索不到文件发送中和未发送的文件，直接关闭窗口和timer");
                    timer?.Stop();
                    this.Close();
                }
            }
        }

        public static readonly
            DependencyProperty OpenFileProperty = DependencyProperty.Register(
            "OpenFile", typeof(bool), typeof(MessageWindow), new PropertyMetadata(false));
        public bool OpenFile
        {
            get { return (bool)GetValue(OpenFileProperty); }
            set { SetValue(OpenFileProperty, value); }
        }

        public static readonly
            DependencyProperty FileNumProperty = DependencyProperty.Register(
            "FileNum", typeof(int), typeof(MessageWindow), new PropertyMetadata(1));
        public int FileNum
        {
            get { return (int)GetValue(FileNumProperty); }
            set { SetValue(FileNumProperty, value); }
        }

        /// <summary>
        /// Plain backing field, with no change notification. Callers set it as the total used by
        /// the progress and success captions.
        /// </summary>
        public int FileCount
        {
            get { return _fileCount; }
            set { _fileCount = value; }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            PcToPhoneWindow.Common.BigDataMethod.clickEvent("AU8015");
            // Hiding leaves the timer running, so the hidden window can still close itself through
            // Timer_Tick or the property handler.
            this.Hide();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AU8014");
            PcToPhoneWindow.Common.AppManager.Instance.MainViewModel.ShowTransFileControl();
            this.Hide();
        }

        private void CloseMessage()
        {
            Storyboard storyboard = (Storyboard)this.Resources["closeDW"];
            if (storyboard != null)
            {
                storyboard.Completed += (object e, EventArgs i) =>
                {
                    this.Close();
                };
                storyboard.Begin(this);
            }
        }

        /// <summary>
        /// The timer is stopped before Close so no tick runs against a closed window. Any exception
        /// is logged and not rethrown.
        /// </summary>
        public void DoClose()
        {
            try
            {
                if (timer != null)
                {
                    timer.Stop();
                }
                this.Close();
                _logger.Info("==== MessageWindow  do Close ====");
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private void Btn_Cancel_Click(object sender, RoutedEventArgs e)
        {

            _logger.Info("Cancel open file");
            if (_CurrentTransferInfo != null)
            {
                _logger.Info($"Cancel open file = {_CurrentTransferInfo.SaveAsFileName}");
                // The window is only hidden here. If the transfer then reports TransferCanceled,
                // the property handler closes it.
                Communication.CommunicationLayer.Instance.DoCancelTrans(_CurrentTransferInfo);
                this.Hide();

            }
        }


        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Set before DragMove so the next timer tick does not snap the popup back beside
                // the main view.
                isCahangeLocationEd = true;
                this.DragMove();
            }
        }
    }
}
