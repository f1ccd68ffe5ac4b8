/*
 * Test panel that drives IPhoneWraper directly. It starts the iPhone LAN server with the same
 * sequence the settings panel uses, sends numbered actions through scr_do_action, and stops the
 * server. Each action call passes IntPtr.Zero and an empty reply buffer by reference.
 */
using NLog;
using PcToPhoneWindow.Common;

using System;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// IPhoneControl.xaml 的交互逻辑
    /// </summary>
    public partial class IPhoneControl : UserControl
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        public IPhoneControl()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
      
        private void btnStartIphone_Click(object sender, RoutedEventArgs e)
        {
            // The connection way is set before callbacks are registered, then the server is
            // started.
            AppManager.Instance.DeviceConnWay = EmDeviceConnWay.IPhonebyLan;
            AppManager.Instance.MainViewModel.Device_RegistCallback();
            IPhoneWraper.Instance.StartServer();
        }



        private void btnSendWH_Click(object sender, RoutedEventArgs e)
        {
            ReBuildSDL(10, 10, 500, 500);
        }

        private void ReBuildSDL(int x, int y, int width, int height)
        {
            // For the button's call (10, 10, 500, 500), the compact JSON is
            // {"x":10,"y":10,"width":500,"height":500}, which is passed with action 60.
            JObject jo = new JObject
            {
                ["x"] = x,
                ["y"] = y,
                ["width"] = width,
                ["height"] = height
            };
            string json = jo.ToString(Newtonsoft.Json.Formatting.None);
            // Passed by reference, so the call can write a reply string into it. That reply is not
            // read afterwards.
            string cBuff = "";
            IPhoneWraper.Instance.scr_do_action(IntPtr.Zero, 60, json, ref cBuff);

        }

        private void btnbtnShow_Click(object sender, RoutedEventArgs e)
        {
            string cBuff = "";
            // Actions 65 and 66 pass null instead of a JSON argument.
            IPhoneWraper.Instance.scr_do_action(IntPtr.Zero, 65, null, ref cBuff);
        }

        private void btnHide_Click(object sender, RoutedEventArgs e)
        {
            string cBuff = "";
            IPhoneWraper.Instance.scr_do_action(IntPtr.Zero, 66, null, ref cBuff);            
        }

        private void btnStopIphone_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from StopServer is swallowed, so the button never raises an error,
            // even when no server is running.
            try
            {
                IPhoneWraper.Instance.StopServer();
            }
            catch (Exception)
            {
            }
        }
    }
}
