/*
 * Runs a WPF test console for a Bluetooth LE and Wi-Fi Direct file-transfer stack. On load it
 * opens the Bluetooth device singleton, binds two text boxes to the BlueUserManger singleton,
 * subscribes to Wi-Fi link requests and starts a companion server process. A link request leads,
 * after a delay, to a Wi-Fi Direct discovery. A reported connection then opens a secure WebSocket
 * to the peer, and its messages are handled on the UI thread: version negotiation is acknowledged,
 * and a send request becomes a download, a status reply and opening the file. The GATT buttons
 * form a chain (services, then characteristics, then descriptors), each indexing the array filled
 * by the step before through the list's SelectedIndex.
 */
using iCloud_Huanji_WIN.UsbWireless;
using ZalreFen.League.Wifi;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using wclBluetooth;
using wclCommunication;
using System.Net;
using Communication.Model;
using Communication.Common;
using Newtonsoft.Json;
using LOEngineSDK;
using System.IO;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Net.Http;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace ZalreFen.League
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set in Window_Loaded. The scan, broadcast, BLE server and close handlers use it without
        /// a null check.
        /// </summary>
        private BlueToothDevice blueToothDevice = null;
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Points at the most recently constructed window. The constructor sets it.
        /// </summary>
        public static MainWindow instance;
        private BlueUserManger bmanger = null;
        /// <summary>
        /// Base URL for the fileinfo and file endpoints. btnShowFileList_Click overwrites it, so
        /// any later btnDownloadFile_Click uses the overwritten host too.
        /// </summary>
        private string serverurl = "http://127.0.0.1:8080/";

        /// <summary>
        /// Holds the result of the last ReadServices call. lvServices rows are added in the same
        /// order, which is why btGetCharacteristics_Click can index this array with the list's
        /// SelectedIndex.
        /// </summary>
        private wclBluetooth.wclGattService[] FServices;
        /// <summary>
        /// Filled by btGetCharacteristics_Click in lvCharacteristics row order. The descriptor,
        /// set-value and get-value handlers index it by that list's SelectedIndex.
        /// </summary>
        private wclGattCharacteristic[] FCharacteristics;
        /// <summary>
        /// Filled by btGetDesc_Click in lvDescriptors row order, and indexed by
        /// btGetDescvalue_Click.
        /// </summary>
        private wclGattDescriptor[] FDescriptors;


        /// <summary>
        /// Replaced on every btnWebsocket_Click. DealWithProdata sends its replies through
        /// whichever instance is current.
        /// </summary>
        private WebSocketSharp.WebSocket ws = null;

        public MainWindow()
        {

            InitializeComponent();
            // Publishes this window through the static field once the XAML components exist.
            MainWindow.instance = this;

        }

        /// <summary>
        /// Description: Loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
           
          
            // The device is opened before the manager singleton is fetched, and before any button
            // can start scanning or broadcasting.
            this.blueToothDevice = BlueToothDevice.GetInstance();
            this.blueToothDevice.OpenBlueTooth();
            this.bmanger = BlueUserManger.Instance;
          


            // Both boxes take the manager singleton as their DataContext, so their XAML bindings
            // resolve against its properties.
            txtPort.DataContext = BlueUserManger.Instance;
            txtMac.DataContext = BlueUserManger.Instance;
            // Each Wi-Fi link request schedules a Wi-Fi Direct scan through
            // Instance_ReceiveRequest.
            TransManager.Instance.ReceiveWifiRequest += Instance_ReceiveRequest;

            // Starts the companion executable by file name. If the file can't be found,
            // Process.Start throws out of this Loaded handler, after the Bluetooth setup above has
            // already run.
            Process.Start("ZalreFen.WD.Server.exe");
    
        }

        /// <summary>
        /// The request argument is not read. The scan targets TransManager.Instance.G_PhoneMac
        /// instead.
        /// </summary>
        private void Instance_ReceiveRequest(WifiLinkRequest request)
        {
            // Waits 1000 ms, then runs the scan handler with null event args, which that handler
            // never reads.
            DelayWorker.DelayInvoke(1000, new Action(() =>
            {
                btnWifiScan_Click(this, null);
            }));
        }

        /// <summary>
        /// Description: Closed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closed(object sender, EventArgs e)
        {
            // Teardown goes from the GATT server, to the manager singleton, to the device itself.
            this.bmanger.StopGattServer();
            BlueUserManger.Instance.Dispose();
            this.blueToothDevice.CloseAll();
        }

        private void btnInit_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnBroad_Click(object sender, RoutedEventArgs e)
        {
            // Broadcasting starts through the manager, but btnBroadStop_Click stops it on the
            // device object directly.
            this.bmanger.BroadCastStart();
        }

        private void btnBroadStop_Click(object sender, RoutedEventArgs e)
        {
            this.blueToothDevice.BroadCastStop();
        }

        private void btnScan_Stop_Click(object sender, RoutedEventArgs e)
        {
            this.blueToothDevice.ScanStop();
        }    
        private void btnScan_Click(object sender, RoutedEventArgs e)
        {
            this.blueToothDevice.ScanStart();
        }

        private void btnSendFile_Click(object sender, RoutedEventArgs e)
        {
            // Always takes the first list item, whatever is selected. An empty list makes this
            // indexer throw.
            ListBoxItem listBoxItem = (ListBoxItem)this.listBox.Items[0];
            ShareEndUser shareEndUser = listBoxItem.Tag as ShareEndUser;
        }

        private void btnHttpServer_Click(object sender, RoutedEventArgs e)
        {
            BlueUserManger.Instance.HttpServerStart();
        }

        private void btnConnectServer_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Returns the Tag of the first list item, not of the selected one. The result is null when
        /// that Tag is not a ShareEndUser, and the call throws when the list is empty.
        /// </summary>
        private ShareEndUser GetSelectUser()
        {
            ListBoxItem listBoxItem = (ListBoxItem)this.listBox.Items[0];
            ShareEndUser shareEndUser = listBoxItem.Tag as ShareEndUser;
            return shareEndUser;

        }

        private void btnDownloadFile_Click(object sender, RoutedEventArgs e)
        {
            // Fetches the file list synchronously on the UI thread. There is no try block, so
            // network or JSON errors escape the click handler.
            string url = serverurl + "api/1.0/fileinfo";
            string str = GetWeb(url, "utf-8");

            JObject jsonRoot = JObject.Parse(str);
            List<DownloadFile> downlist = ParseFile(jsonRoot);
            for (int i = 0; i < downlist.Count; i++)
            {
                DownloadFile file = downlist[i];
                var downurl = serverurl + "api/1.0/file";
                // Each file URL carries the manager's SelfShortId, its TaskId and the file id. For
                // id "7" the query ends in "&id=7". None of the values are URL-escaped.
                downurl += $"?shorid={bmanger.SelfShortId}&taskid={bmanger.TaskId}&id={file.Id}";

                // The "download_" prefix is added before resolving. A null result means the name
                // escaped the working directory: "a/../../x" becomes "download_a/../../x", which
                // climbs above the base and is skipped.
                string name = ResolveLocalPath("download_" + file.Name);
                if (name == null)
                {
                    _logger.Error("file name outside download folder: " + file.Name);
                    continue;
                }
                // Downloads run one after another, each blocking until it completes.
                this.DownloadFile(downurl, name);
            }


        }

        /// <summary>
        /// Joins name onto the current working directory and normalizes the result with
        /// GetFullPath. It returns that full path only when the path still lies under the
        /// directory, and otherwise returns null.
        /// </summary>
        private static string ResolveLocalPath(string name)
        {
            string baseDir = Path.GetFullPath(Directory.GetCurrentDirectory());
            // The trailing separator keeps a sibling such as "C:\work2\f" from passing the prefix
            // test against a base of "C:\work".
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseDir += Path.DirectorySeparatorChar;
            // Path.Combine returns a rooted name unchanged, so an absolute name is judged only by
            // the prefix test below.
            string full = Path.GetFullPath(Path.Combine(baseDir, name));
            // The comparison ignores case, matching Windows path rules. With base "C:\work\",
            // "C:\work\download_f" passes, while "C:\x" returns null.
            if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                return null;
            return full;
        }

        private void DownloadFile(string url, string loadfile)
        {
            // Blocks until the whole response is written to loadfile. HTTP failures surface as
            // WebException.
            WebClient client = new WebClient();
            client.DownloadFile(url, loadfile);
        }

        /// <summary>
        /// Expects a root object whose "data" member is an array. If "data" is missing or not an
        /// array, dataArray is null and the loop condition throws.
        /// </summary>
        private List<DownloadFile> ParseFile(JObject jroot)
        {
            JArray dataArray = jroot["data"] as JArray;
            List<DownloadFile> list = new List<DownloadFile>();
            for (int i = 0; i < dataArray.Count; i++)
            {
                JToken token = dataArray[i];
                DownloadFile file = new DownloadFile();

                // name, md5, id, type and size are required on every element. A missing one
                // throws, which aborts the whole parse.
                file.Name = token["name"].Value<string>();
                file.Md5 = token["md5"].Value<string>();
                file.Id = token["id"].Value<string>();
                // Only the capitalized "Path" key is read, and it is optional. JObject lookups are
                // case-sensitive, so a lowercase "path" is ignored.
                if (token["Path"] != null) file.Path = token["Path"].Value<string>();
                // type and size are converted to int, so non-integer JSON values throw here.
                file.Type = token["type"].Value<int>();
                file.Size = token["size"].Value<int>();
                list.Add(file);
            }
            return list;
        }


        /// <summary>
        /// Performs a blocking GET and decodes the entire body with the named charset.
        /// Encoding.GetEncoding throws for an unknown charset name.
        /// </summary>
        public string GetWeb(string webUrl, string charset)
        {
            //创建webrequest对像，参数就是我们要访问的网址，这里用到了System下的uri类。
            System.Net.WebRequest request = System.Net.WebRequest.Create(webUrl);
            //执行这个请求，响应之后返回一个webresponse对像。
            System.Net.WebResponse response = request.GetResponse();

            #region 下面的是获取流，转换为字符串的东东，不看了，用就是了，不过想仔细了解的也可以看看。
            // The stream is read fully into one string before any parsing happens.
            System.IO.Stream resStream = response.GetResponseStream();
            System.IO.StreamReader sr = new System.IO.StreamReader(resStream, Encoding.GetEncoding(charset));
            string rs = sr.ReadToEnd();
            sr.Dispose();
            sr.Close();

            resStream.Dispose();
            resStream.Close();
            #endregion

            return rs;



        }

        private void btnSoftApStart_Click(object sender, RoutedEventArgs e)
        {
        }
        private void btnSoftApStop_Click(object sender, RoutedEventArgs e)
        {

            // Round-trips a fixed sample string through EncryptHelper's AES encrypt and decrypt,
            // using fixed IV and key strings, and shows both results.
            string src = "中国中国中国";
            string vi = "lxf0000";
            string key = "1234567890123456";
            string encryptdata = EncryptHelper.AESEncrypt(src, vi, key) ;
            string desdata = EncryptHelper.AESDecrypt(encryptdata, vi, key);

            MessageBox.Show(desdata + " " + encryptdata);

            // MessageBox.Show is modal, so the soft AP is stopped only after the dialog is
            // dismissed.
            WiFiSoftAP.Instance.WiFiSoftAP_Stop();
        }

        private void btnShowFileList_Click(object sender, RoutedEventArgs e)
        {
            // Overwrites the shared base URL for the rest of the session, not just for this call.
            serverurl = "http://192.168.137.1:8080/";
            try
            {
                string url = serverurl + "api/1.0/fileinfo";
                string str = GetWeb(url, "utf-8");

                JObject jsonRoot = JObject.Parse(str);
                List<DownloadFile> downlist = ParseFile(jsonRoot);

                // The parsed list becomes the list box source. On any fetch or parse failure the
                // previous ItemsSource stays, and the error is logged and shown instead.
                listboxFiles.ItemsSource = downlist;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                MessageBox.Show(ex.Message);
            }



        }

        private void btnBLEServer_Click(object sender, RoutedEventArgs e)
        {
            // All device activity is closed first. The GATT server is then toggled according to
            // the manager's Started flag, and the caption names the new state.
            this.blueToothDevice.CloseAll();
            Button button = (sender as Button);
            if (this.bmanger.Started)
            {
                this.bmanger.StopGattServer();
                button.Content = "BLE OFF";
            }
            else
            {
                this.bmanger.StartGattServer();
                button.Content = "BLE ON";
            }
        }
        private void btnBLEScan_Click(object sender, RoutedEventArgs e)
        {
            var src = sender as Button;
            // The caption doubles as the scan state: "BLEScan" means idle, "scanning" means
            // active. btnBLEStop_Click tests for the other caption, so both strings must stay in
            // step with the XAML.
            if (src.Content.ToString() == "BLEScan")
            {
                src.Content = "scanning";
                this.bmanger.BLEScan();
            }
            
        }
        private void btnBLEStop_Click(object sender, RoutedEventArgs e)
        {
            var src = sender as Button;
            // Stops only when this caption reads "scanning". Any other caption makes the click do
            // nothing.
            if (src.Content.ToString() == "scanning")
            {
                this.bmanger.BLEScanstop();
                src.Content = "BLEScan";
            }
           
        }
        private void btnDisconn_Click(object sender, RoutedEventArgs e)
        {
            // A nonzero result is an error code shown as eight hex digits; 5 would display as
            // "0x00000005".
            int res = Client.Disconnect();
            if (res != 0)
                MessageBox.Show("Error: 0x" + res.ToString("X8"), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void btnBLEConnTo_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently when no device is selected.
            if (lvDevices.SelectedIndex == -1)
                return;
            DeviceItem it = (DeviceItem)this.lvDevices.SelectedItems[0];
            // The item's address string is parsed as hexadecimal: "A1B2C3D4E5F6" becomes
            // 0xA1B2C3D4E5F6.
            BlueUserManger.Instance.Client.Address = Convert.ToInt64(it.Address, 16);
            // Removes any pairing for this address on the radio before connecting.
            it.Radio.RemoteUnpair(BlueUserManger.Instance.Client.Address); // may be need remote unpair
            UInt16 mtuSize;

            // Connects through the item's own radio. On failure the error dialog appears, and the
            // raw-result dialog below appears as well.
            int res = BlueUserManger.Instance.Client.Connect(it.Radio);
            if (res != 0)
                MessageBox.Show("Error: 0x" + res.ToString("X8"), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            MessageBox.Show("test return result:"+ res);
        }

        /// <summary>
        /// Shortcut to the manager's GATT client, used by the disconnect, characteristic,
        /// descriptor and value handlers.
        /// </summary>
        private wclGattClient Client {
            get {
                return BlueUserManger.Instance.Client;
            }
        }

        private void btnBLEservice_Click(object sender, RoutedEventArgs e)
        {
            // The list and the array are cleared together, so a failed read leaves both empty and
            // the indices stay aligned.
            this.lvServices.Items.Clear();
            FServices = null;
            var res = BlueUserManger.Instance.Client.ReadServices(wclGattOperationFlag.goReadFromDevice, out FServices);
            if (res != 0)
            {
                MessageBox.Show("Error: 0x" + res.ToString("X8"), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (FServices == null)
                return;
            foreach (var service in FServices)
            {
                string uuid;
                // Short UUIDs are shown as four hex digits (0x1234 gives "1234"). Long UUIDs are
                // shown in Guid string form.
                if (service.Uuid.IsShortUuid
                    )
                {
                    uuid = service.Uuid.ShortUuid.ToString("X4");
                }
                else
                {

                    uuid = service.Uuid.LongUuid.ToString();
                }
                this.lvServices.Items.Add(new ServiceItem()
                {
                    Uuid = uuid,
                    Short = service.Uuid.IsShortUuid.ToString(),
                    Handle = service.Handle.ToString("X4")
                });
            }
        }
        private void btGetCharacteristics_Click(object sender, RoutedEventArgs e)
        {
            FCharacteristics = null;
            this.lvCharacteristics.Items.Clear();
            // Needs a service row selected, and FServices filled by btnBLEservice_Click in the
            // same order.
            if (this.lvServices.SelectedItems.Count == 0)
            {
                MessageBox.Show("Select service", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            wclGattService s = FServices[this.lvServices.SelectedIndex];
            // goReadFromDevice requests the characteristics from the device for the chosen
            // service.
            var res = Client.ReadCharacteristics(s, wclGattOperationFlag.goReadFromDevice, out FCharacteristics);
            if (res != 0)
            {
                MessageBox.Show("Error: 0x" + res.ToString("X8"), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (FCharacteristics == null)
                return;
            foreach (var ch in FCharacteristics)
            {
                string uuid;
                if (ch.Uuid.IsShortUuid)
                {
                    uuid = ch.Uuid.ShortUuid.ToString("X4");
                }
                else
                {
                    uuid = ch.Uuid.LongUuid.ToString();
                }
                this.lvCharacteristics.Items.Add(new CharItem()
                {
                    Uuid = uuid,
                    Short = ch.Uuid.IsShortUuid.ToString(),
                    ServiceHandle = ch.ServiceHandle.ToString("X4"),
                    Handle = ch.Handle.ToString("X4"),
                    ValueHandle = ch.ValueHandle.ToString("X4"),
                    IsBroadcastable = ch.IsBroadcastable.ToString(),
                    IsReadable = ch.IsReadable.ToString(),
                    IsWritable = ch.IsWritable.ToString(),
                    IsWritableWithoutResponse = ch.IsWritableWithoutResponse.ToString(),
                    IsSignedWritable = ch.IsSignedWritable.ToString(),
                    IsNotifiable = ch.IsNotifiable.ToString(),
                    IsIndicatable = ch.IsIndicatable.ToString(),
                    HasExtendedProperties = ch.HasExtendedProperties.ToString()
                });
            }
        }


        private void btGetDesc_Click(object sender, RoutedEventArgs e)
        {
            FDescriptors = null;
            this.lvDescriptors.Items.Clear();
            // Both the list and the array are cleared before the selection check, so a warning
            // also leaves them empty.
            if (lvCharacteristics.SelectedItems.Count == 0)
            {
                MessageBox.Show("Select characteristic", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            wclGattCharacteristic ch = FCharacteristics[lvCharacteristics.SelectedIndex];
            // OpFlag returns goReadFromDevice, the same flag the other reads pass literally.
            var res = Client.ReadDescriptors(ch, OpFlag(), out FDescriptors);
            if (res != 0)
            {
                MessageBox.Show("Error: 0x" + res.ToString("X8"), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (FDescriptors == null)
                return;
            foreach (var d in FDescriptors)
            {
                string uuid;
                if (d.Uuid.IsShortUuid)
                {
                    uuid = d.Uuid.ShortUuid.ToString("X4");
                }
                else
                {
                    uuid = d.Uuid.LongUuid.ToString();
                }
                string type;
                // Maps the six known descriptor types to their names. Any other type is listed as
                // a custom descriptor.
                switch (d.DescriptorType)
                {
                    case wclGattDescriptorType.dtCharacteristicExtendedProperties:
                        type = "dtCharacteristicExtendedProperties"; break;
                    case wclGattDescriptorType.dtCharacteristicUserDescription:
                        type = "dtCharacteristicUserDescription"; break;
                    case wclGattDescriptorType.dtClientCharacteristicConfiguration:
                        type = "dtClientCharacteristicConfiguration"; break;
                    case wclGattDescriptorType.dtServerCharacteristicConfiguration:
                        type = "dtServerCharacteristicConfiguration"; break;
                    case wclGattDescriptorType.dtCharacteristicFormat:
                        type = "dtCharacteristicFormat"; break;
                    case wclGattDescriptorType.dtCharacteristicAggregateFormat:
                        type = "dtCharacteristicAggregateFormat"; break;
                    default:
                        type = "dtCustomDescriptor"; break;
                }
                this.lvDescriptors.Items.Add(new DescItem()
                {
                    Uuid = uuid,
                    Short = d.Uuid.IsShortUuid.ToString(),
                    ServiceHandle = d.ServiceHandle.ToString("X4"),
                    CharHandle = d.CharacteristicHandle.ToString("X4"),
                    Handle = d.Handle.ToString("X4"),
                    Type = type
                });
            }
        }
        /// <summary>
        /// One name/value row in lvDescriptorValue, added through ListProp.
        /// </summary>
        internal class DescValItem
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }
        private void btGetDescvalue_Click(object sender, RoutedEventArgs e)
        {
            this.lvDescriptorValue.Items.Clear();
            if (this.lvDescriptors.SelectedItems.Count == 0)
            {
                MessageBox.Show("Select descriptor", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            wclGattDescriptor d = FDescriptors[this.lvDescriptors.SelectedIndex];
            wclGattDescriptorValue value;
            // Reads the selected descriptor's value from the device with plain protection.
            // FDescriptors must come from btGetDesc_Click in list order.
            var res = Client.ReadDescriptorValue(d, wclGattOperationFlag.goReadFromDevice, out value, wclGattProtectionLevel.plPlain);
            if (res != 0)
            {
                MessageBox.Show("Error: 0x" + res.ToString("X8"), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            try
            {
                // Lists the fields that belong to the value's type. Every branch first adds a
                // "Type" row.
                switch (value.AType)
                {
                    case wclGattDescriptorType.dtCharacteristicExtendedProperties:
                        ListProp("Type", "dtCharacteristicExtendedProperties");
                        ListProp("IsReliableWriteEnabled", value.CharacteristicExtendedProperties.IsReliableWriteEnabled.ToString());
                        ListProp("IsAuxiliariesWritable", value.CharacteristicExtendedProperties.IsAuxiliariesWritable.ToString());
                        break;
                    case wclGattDescriptorType.dtCharacteristicUserDescription:
                        ListProp("Type", "dtCharacteristicUserDescription");
                        break;
                    case wclGattDescriptorType.dtClientCharacteristicConfiguration:
                        ListProp("Type", "dtClientCharacteristicConfiguration");
                        ListProp("IsSubscribeToNotification", value.ClientCharacteristicConfiguration.IsSubscribeToNotification.ToString());
                        ListProp("IsSubscribeToIndication", value.ClientCharacteristicConfiguration.IsSubscribeToIndication.ToString());
                        break;
                    case wclGattDescriptorType.dtServerCharacteristicConfiguration:
                        ListProp("Type", "dtServerCharacteristicConfiguration");
                        ListProp("IsBroadcast", value.ServerCharacteristicConfiguration.IsBroadcast.ToString());
                        break;
                    case wclGattDescriptorType.dtCharacteristicFormat:
                    case wclGattDescriptorType.dtCharacteristicAggregateFormat:
                        // Format and aggregate-format values share this branch and differ only in
                        // their "Type" label.
                        if (value.AType == wclGattDescriptorType.dtCharacteristicFormat)
                            ListProp("Type", "dtCharacteristicFormat");
                        else
                            ListProp("Type", "dtCharacteristicAggregateFormat");
                        ListProp("Format", value.CharacteristicFormat.Format.ToString("X2"));
                        ListProp("Exponent", value.CharacteristicFormat.Exponent.ToString("X2"));
                        // Unit and Description are UUIDs, shown short or long as in the service
                        // list.
                        if (value.CharacteristicFormat.AUnit.IsShortUuid)
                            ListProp("Unit", value.CharacteristicFormat.AUnit.ShortUuid.ToString("X4"));
                        else
                            ListProp("Unit", value.CharacteristicFormat.AUnit.LongUuid.ToString());
                        ListProp("NameSpace", value.CharacteristicFormat.NameSpace.ToString("X2"));
                        if (value.CharacteristicFormat.Description.IsShortUuid)
                            ListProp("Description", value.CharacteristicFormat.Description.ShortUuid.ToString("X4"));
                        else
                            ListProp("Description", value.CharacteristicFormat.Description.LongUuid.ToString());
                        break;
                    default:
                        ListProp("Type", "UNKNOWN");
                        break;
                }
                // Data is shown as concatenated hex: bytes 0x01, 0x00 give "0100". Null or empty
                // data gives an empty row.
                string data = "";
                if (value.Data != null)
                {
                    for (int i = 0; i < value.Data.Length; i++)
                        data += value.Data[i].ToString("X2");
                }
                ListProp("Data", data);
            }
            finally
            {
                // Runs whether or not listing the fields threw.
                if (value.Data != null)
                    value.Data = null;
            }
        }

        private void btSetValue_Click(object sender, RoutedEventArgs e)
        {
            if (this.lvCharacteristics.SelectedItems.Count == 0)
            {
                MessageBox.Show("Select characteristic", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Needs a characteristic selected, with FCharacteristics filled in the same list
            // order.
            wclGattCharacteristic ch = FCharacteristics[this.lvCharacteristics.SelectedIndex];
            string value = this.edCharVal.Text;
            // An odd-length hex string is left-padded with one "0": "ABC" becomes "0ABC", which is
            // written as the bytes 0x0A, 0xBC.
            if (value.Length % 2 != 0)
                value = "0" + value;
            // Empty text yields a zero-length array, and the write is still attempted.
            byte[] data = new byte[value.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                string x = value.Substring(i * 2, 2);
                try
                {
                    data[i] = Convert.ToByte(x, 16);
                }
                catch (FormatException)
                {
                    MessageBox.Show("Invalid hex value", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            var res = Client.WriteCharacteristicValue(ch, data, Protection());
            if (res != 0)
                MessageBox.Show("Error: 0x" + res.ToString("X8"), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        /// <summary>
        /// Central place for the read flag used by the descriptor and characteristic-value reads.
        /// </summary>
        wclGattOperationFlag OpFlag() {
            return wclGattOperationFlag.goReadFromDevice;
        }
        /// <summary>
        /// Central place for the protection level used by the characteristic write and read.
        /// </summary>
        wclGattProtectionLevel Protection() {
                return wclGattProtectionLevel.plPlain;
        }

        private void btGetValue_Click(object sender, RoutedEventArgs e)
        {
            if (this.lvCharacteristics.SelectedItems.Count == 0)
            {
                MessageBox.Show("Select characteristic", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            wclGattCharacteristic ch = FCharacteristics[this.lvCharacteristics.SelectedIndex];
            byte[] value;
            var res = Client.ReadCharacteristicValue(ch, OpFlag(), out value, Protection());
            if (res != 0)
            {
                MessageBox.Show("Error: 0x" + res.ToString("X8"), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // A null value returns with no message. A zero-length value is reported as empty.
            if (value == null)
                return;
            try
            {
                if (value.Length == 0)
                    MessageBox.Show("Value is empty", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                {
                    string data = "";
                    // Shown as concatenated hex, two digits per byte.
                    for (int i = 0; i < value.Length; i++) data += value[i].ToString("X2");
                    MessageBox.Show("Value: " + data, "Characterist value", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            finally
            {
                value = null;
            }
        }

        /// <summary>
        /// Adds a row to lvDescriptorValue. btGetDescvalue_Click clears the list first, so rows
        /// never pile up across reads.
        /// </summary>
        private void ListProp(string name, string value)
        {
            this.lvDescriptorValue.Items.Add(new DescValItem() { Name = name, Value = value });
        }

        private void btnWifiScan_Click(object sender, RoutedEventArgs e)
        {
            // Detaching before attaching keeps repeated scans from stacking handlers. Detaching a
            // handler that was never attached does nothing.
            DiscoveryWrapper.GetInstance().ConnectedServer -= MainWindow_ConnectedServer;
            DiscoveryWrapper.GetInstance().ConnectedServer += MainWindow_ConnectedServer;

            // Discovery is aimed at the phone MAC that TransManager holds, and watches association
            // endpoints.
            DiscoveryWrapper.GetInstance().setTargetWifiAddr(TransManager.Instance.G_PhoneMac);
            DiscoveryWrapper.GetInstance().StartWatcher(Windows.Devices.WiFiDirect.WiFiDirectDeviceSelectorType.AssociationEndpoint);

        }

        private void MainWindow_ConnectedServer(WifiResult ret)
        {
            // The socket is opened on the UI dispatcher. The WifiResult is not read, so any
            // reported result opens a socket.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                btnWebsocket_Click(this, null);
            }));
        }


        private async void btnWebsocket_Click(object sender, RoutedEventArgs e)
        {
            ClientWebSocket client=new ClientWebSocket();
            try
            {
                string host = "192.168.49.1";
                 IPAddress ip = IPAddress.Parse(host);
                int port = TransManager.Instance.PhonePort;
                IPEndPoint ipe = new IPEndPoint(ip, port);

                bool state = false;

                // Builds a secure WebSocket to the fixed peer host on G_PhonePort, at path
                // /websocket.
                ws = new WebSocketSharp.WebSocket($"wss://192.168.49.1:{TransManager.Instance.G_PhonePort}/websocket");
                // Handlers are attached before Connect, so open, error and close events raised
                // while connecting are delivered.
                ws.OnMessage += ws_OnMsg;
                ws.OnOpen += Ws_OnOpen;
                ws.OnError += Ws_OnError;
                ws.OnClose += Ws_OnClose;


                // Connect blocks the UI thread until it finishes. Its exceptions land in the catch
                // below.
                ws.Connect();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                MessageBox.Show(ex.Message);
            }
        }

        private void Ws_OnClose(object sender, WebSocketSharp.CloseEventArgs e)
        {
            // Logs the close code, reason and whether the close was clean.
            _logger.Info($"ws_onclose ....{e.Code} {e.Reason} {e.WasClean}");
        }

        private void Ws_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            _logger.Error("Ws_OnError    "+e.Message+" ");
        }

        private void Ws_OnOpen(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Runs off the UI thread. Messages that fail to parse are logged and dropped. Parsed ones
        /// are queued to the dispatcher in arrival order.
        /// </summary>
        private void ws_OnMsg(object sender, WebSocketSharp.MessageEventArgs arg)
        {
            _logger.Info("ws_OnMsg:   " + arg.Data);
            var pro = MiProtocalData.ParseString(arg.Data);
            if (pro == null)
            {
                _logger.Error("解析失败");
                return;
            }
            Application.Current.Dispatcher.BeginInvoke(new Action<MiProtocalData>(DealWithProdata), new object[] {pro});
        }

        private void DealWithProdata(MiProtocalData pro)
        {
            // Only versionNegotiation and sendRequest are acted on; other actions are ignored. Any
            // exception is logged by message only and never reaches the peer.
            try
            {
                if (pro.ActionName == EMActionName.versionNegotiation)
                {
                    // The doubled braces in the interpolated string emit literal braces, giving
                    // the JSON {"version":1} after "ack:0:versionNegotiation?".
                    var str = $"ack:0:versionNegotiation?{{\"version\":1}}";
                    _logger.Info($"send:   " + str);

                    var content = Encoding.UTF8.GetBytes(str);
                    ws.Send(str);

                }
                else if(pro.ActionName == EMActionName.sendRequest)
                {
                    // The task id from the request selects the file to download from the peer.
                    var downUrl = $"https://192.168.49.1:{TransManager.Instance.G_PhonePort}/download?taskId={pro.Extra.taskId}";
                    // The file name from the message gets ".zip" and must resolve under the
                    // working directory. Otherwise the request is dropped without any status
                    // reply.
                    var localFile = ResolveLocalPath($"{pro.Extra.fileName}.zip");
                    if (localFile == null)
                    {
                        _logger.Error($"file name outside download folder: {pro.Extra.fileName}");
                        return;
                    }
                    _logger.Info($"开始下载 "+downUrl);

                    // Installs a process-wide callback. It stays in effect for every later HTTPS
                    // request made through ServicePointManager-based clients, not just this
                    // download.
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                    System.Net.WebClient webClient = new WebClient();
                    // Blocks the UI thread until the download finishes. A failure skips the status
                    // reply and opening the file.
                    webClient.DownloadFile(downUrl, localFile);
                    _logger.Info($"开始完成 {pro.Extra.fileName}.zip");
                    // Sent only after a successful download. For task id "t1" it reads
                    // action:1:status?{"taskId":"t1", "type":1}.
                    var str = $"action:1:status?{{\"taskId\":\"{pro.Extra.taskId}\", \"type\":1}}";
                    ws.Send(str);
                    _logger.Info("file receive over, send: " + str);
                    // Opens the zip with its shell association. A failure here is logged after the
                    // status has already gone out.
                    Process.Start(localFile);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("DealWithProdata failed:" + ex.Message);
            }
        }



        private static bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert,
            System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts when the certificate has no policy errors. Otherwise it accepts only when
            // the sender is an HttpWebRequest addressed to the fixed peer host used by the socket
            // and downloads, and rejects every other sender.
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;
            HttpWebRequest request = sender as HttpWebRequest;
            return request != null && request.RequestUri.Host == "192.168.49.1";
        }
    }
}
