/*
 * Drives the uninstall window: one Uninstaller's State selects the visible panel, and a
 * ProgressBarModel bound as DataContext feeds the progress bar. On confirm, the checked reasons
 * are reported and the state switches to Uninstalling. A background thread then walks the bar
 * toward a random 60–79 percent while a separate thread runs the uninstall. When NsisState becomes
 * finish, the progress thread runs the bar on to 100 and sets Finish through the Dispatcher, which
 * shows the final panel. Most button and link handlers report a tracking event through
 * BigDataMethod before exiting or opening a link.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Uninstall.Properties;

namespace Uninstall
{
    /// <summary>
    /// UninstallWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The one uninstaller whose State drives the panels and whose NsisState the progress
        /// thread polls; progressBarModel is the binding source, written from that thread.
        /// </summary>
        Uninstaller uninstaller = new Uninstaller();
        ProgressBarModel progressBarModel = new ProgressBarModel();

        public MainWindow()
        {
            InitializeComponent();
            Init();
        }

        private void Init()
        {
            this.DataContext = progressBarModel;
            // The handler is attached before State is first set, so a StateChangedEvent raised by
            // that assignment already updates the panels.
            uninstaller.StateChangedEvent += Uninstaller_StateChangedEvent;
            uninstaller.State = UninstallState.BeforeUninstall;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {    //大数据初始化
                // Tracking start-up and the show event are wrapped so that a failure there is only
                // logged and the window still opens.
                BigDataMethod.Init();
                BigDataMethod.showEvent("AU9101");
            }
            catch (Exception exception)
            {
                MyLog.Error(exception);
            }
        }

        private void Uninstaller_StateChangedEvent(UninstallState obj)
        {
            // One of the three panels is visible per state, none for Init; the close button is
            // hidden only while Uninstalling.
            switch (obj)
            {
                case UninstallState.Init:
                    beforeUninstall.Visibility = Visibility.Hidden;
                    Uninstalling.Visibility = Visibility.Hidden;
                    afterUninstall.Visibility = Visibility.Hidden;
                    closer.Visibility = Visibility.Visible;
                    break;
                case UninstallState.BeforeUninstall:
                    beforeUninstall.Visibility = Visibility.Visible;
                    Uninstalling.Visibility = Visibility.Hidden;
                    afterUninstall.Visibility = Visibility.Hidden;
                    closer.Visibility = Visibility.Visible;
                    break;
                case UninstallState.Uninstalling:
                    beforeUninstall.Visibility = Visibility.Hidden;
                    Uninstalling.Visibility = Visibility.Visible;
                    afterUninstall.Visibility = Visibility.Hidden;
                    closer.Visibility = Visibility.Hidden;
                    break;
                case UninstallState.Finish:
                    beforeUninstall.Visibility = Visibility.Hidden;
                    Uninstalling.Visibility = Visibility.Hidden;
                    afterUninstall.Visibility = Visibility.Visible;
                    closer.Visibility = Visibility.Visible;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 模拟实现卸载程序，即NSIS进度比较慢，造一个快速进度的假象给用户看
        /// </summary>
        /// <param name="stageValue"></param>
        void ProgressBarMoveStageOne(int stageValue, int ratio = 250, int ratioTwo = 50, int style = 0)
        {
            // A background thread keeps the UI responsive and does not keep the process alive
            // after shutdown.
            Thread th = new Thread(delegate ()
            {
                int i;
                // The first pass walks the bar from 1 to stageValue, sleeping ratio ms per step,
                // so stageValue 70 with ratio 250 takes about 17.5 s. After that the inner loop
                // breaks at once because InnerValue equals stageValue, so the outer loop only
                // repeats until NsisState leaves undone.
                while (uninstaller.NsisState == RunNsisState.undone)
                {
                    for (i = 1; i <= stageValue; i++)
                    {
                        if (uninstaller.NsisState != RunNsisState.undone)
                            break;  //如果此时卸载已经完成，则直接退出
                        if (progressBarModel.InnerValue == stageValue) //如果此时已经超过Stage1所规定的进度，则直接退出
                            break;
                        progressBarModel.InnerValue = i;
                        progressBarModel.Text = string.Format("{0}%", i.ToString());
                        Thread.Sleep(ratio);
                    }
                }

                // Only a finished NSIS run moves the bar on to 100; ProgressBarMoveStageTwo runs
                // on this same background thread.
                if (uninstaller.NsisState == RunNsisState.finish)
                {
                    ProgressBarMoveStageTwo(ratioTwo);
                }

            });

            th.IsBackground = true;
            th.Start();
        }
        /// <summary>
        /// NSIS卸载程序完成后，将进度条快进至100%
        /// </summary>
        void ProgressBarMoveStageTwo(int ratio)
        {
            int i;
            // The loop continues from one past the current value: from 70 with ratio 50 it takes
            // 30 steps, about 1.5 s, and from 100 it does nothing.
            for (i = (int)progressBarModel.InnerValue + 1; i <= 100; i++)
            {
                progressBarModel.InnerValue = i;
                progressBarModel.Text = string.Format("{0}%", i.ToString());
                Thread.Sleep(ratio);
            }
            // State is set through the Dispatcher because its change handler sets Visibility on
            // window elements, which must happen on the UI thread.
            this.Dispatcher.Invoke(delegate ()
            {
                uninstaller.State = UninstallState.Finish;
            });

        }
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
        private void Button_Click_Close(object sender, RoutedEventArgs e)
        {
            if (uninstaller.State == UninstallState.Finish)
            {    //点击关闭按钮（大数据自定义事件）
                BigDataMethod.clickEvent("AU9109");
            }
            else
            {    //卸载完成前点击关闭（大数据自定义事件）
                BigDataMethod.clickEvent("AU9103");
            }
            ExitApp();
        }

        private void ExitApp()
        {
            this.Close();
            Application.Current.Shutdown();
        }

        private string ReportData()
        {
            StringBuilder sb = new StringBuilder();
            // Each child of checkGrid is treated as a CheckBox, and every checked one appends its
            // content plus a comma, so checked reasons A and B give "A,B,".
            foreach (var item in checkGrid.Children)
            {
                if (item != null)
                {
                    if ((item as CheckBox).IsChecked.Value)
                    {
                        sb.Append((item as CheckBox).Content.ToString());
                        sb.Append(',');
                    }
                }

            }
            return sb.ToString();
        }

        private void Button_Click_Uninstall(object sender, RoutedEventArgs e)
        {
            // If the NSIS uninstaller file is missing, nothing is reported: the user sees a
            // message and the app exits.
            if (!File.Exists(uninstaller.NsisUninstallPath))
            {
                MessageBox.Show("Uninstaller is not exist.");
                ExitApp();
                return;
            }

            string types = ReportData();
            #region 大数据
            {    //点击继续卸载按钮（大数据自定义事件）
                BigDataMethod.clickEvent("AU9104", "reason", types);
            }
            #endregion

            // The state switches first, so the closer is hidden and the progress panel is shown
            // before any work starts.
            uninstaller.State = UninstallState.Uninstalling;    //将状态切换至正在卸载中

            //由于卸载时间过短，这个模拟实现卸载程序，即NSIS进度比较慢，造一个快速进度的假象给用户看
            var initPro = new Random().Next(60, 80);
            // initPro lies between 60 and 79 because Next excludes its upper bound; the bar climbs
            // to it at 250 ms per percent and later finishes at 50 ms per step.
            ProgressBarMoveStageOne(initPro, 250, 50, 0);

            // The uninstall runs on a foreground thread, since IsBackground is left false, so the
            // process stays alive until it ends. The progress thread reaches 100 only after
            // NsisState becomes finish, which this window never sets itself.
            Thread thread_Uninstall = new Thread(delegate () { uninstaller.StartUninstall(); });
            thread_Uninstall.Start();
        }

        private void ProgressBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

        }

        private void Button_Click_ContinueUse(object sender, RoutedEventArgs e)
        {
            #region 大数据
            {    //点击取消卸载（大数据自定义事件）
                BigDataMethod.clickEvent("AU9102");
            }
            #endregion
            ExitApp();
        }

        private void Button_Click_Finish(object sender, RoutedEventArgs e)
        {
            #region 大数据
            {    //点击完成按钮（大数据自定义事件）
                BigDataMethod.clickEvent("AU9108");
            }
            #endregion
            ExitApp();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            /*意见反馈*/
            #region 大数据
            {    //点击论坛反馈按钮（大数据自定义事件）
                BigDataMethod.clickEvent("AU9105");
            }
            #endregion
            // The feedback page opens in the default browser; a failed launch is only logged by
            // the helper.
            CommonHelper.OpenUrlWithDefaultBrowser("https://club.example/forum-1567-1.html?search=1&modid=41");
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            #region 大数据
            {    //驱动管家下载（大数据自定义事件）
                BigDataMethod.clickEvent("AU9107");
            }
            #endregion
            // Opens the link's absolute URI through the same shell helper after reporting the
            // click.
            CommonHelper.OpenUrlWithDefaultBrowser(e.Uri.AbsoluteUri);
        }

    }
}
