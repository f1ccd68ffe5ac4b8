/*
 * Keeps one shared list of nearby peers that UI code can bind to, plus a map from Bluetooth and
 * Wi-Fi address to each peer. Peers enter through RegisterRemoteClient and RegisterLocateClient,
 * which attach an incoming or outgoing RFCOMM connection and raise OnSearchedEndPoint.
 * Unregistering only detaches the connection and moves ConntionState to a failed or Wi-Fi state.
 * CheckExistBeacon refreshes LastActiveTime and RSSI from received beacons. The timer started by
 * TrimIdleStart drops failed or disconnected peers not seen for 14 seconds, and CollectionPartName
 * rebuilds names that arrive split over several broadcast packets.
 */
using Communication.Common;
using Communication.Model;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Communication.BlueTooth
{
    public class BlueToothQueue
    {
        private static BlueToothQueue _instance;
        private System.Windows.Threading.DispatcherTimer timerclear;
        /// <summary>
        /// Tick period of the idle timer, in seconds.
        /// </summary>
        private const int IntenalTimeSecond = 5;
        /// <summary>
        /// Seconds without activity after which the timer drops a failed or disconnected peer.
        /// </summary>
        private const int NoSignleSecond = 14;
        private DistanceDetect _distancedetect;

        public ObservableCollection<ShareEndUser> UIDeviceList { get; set; }
        public event Action<ShareEndUser, bool> OnSearchedEndPoint;
        public event Action<ShareEndUser> OnLongDistanced;

        public static BlueToothQueue GetInstance()
        {
            if (_instance == null) _instance = new BlueToothQueue();
            return _instance;
        }

        /// <summary>
        /// Beacon lookup table. List_Add stores each peer under its BleAddr and its WifiAddrUInt,
        /// but only when these are non-zero, so zero is never a key.
        /// </summary>
        Dictionary<ulong, ShareEndUser> DicMap = new Dictionary<ulong, ShareEndUser>();


        /// <summary>
        /// Last connected peer passed to the distance detector; it is reported again when the
        /// detector signals lost signal.
        /// </summary>
        ShareEndUser curuser = null;

        /// <summary>
        /// Partially received name broadcasts, keyed by Wi-Fi address until all their parts arrive.
        /// </summary>
        Dictionary<ulong, CollName> dicColl = new Dictionary<ulong, CollName>();
        private BlueToothQueue()
        {
            UIDeviceList = new ObservableCollection<ShareEndUser>();
        }

        public int Count
        {
            get { return UIDeviceList.Count; }
        }

        public ShareEndUser this[int x]
        {
            get { return UIDeviceList[x]; }
        }

        public ShareEndUser Find(ulong address)
        {
            // Linear search by BleAddr only; the Wi-Fi address is not consulted.
            return UIDeviceList.FirstOrDefault(t => t.BleAddr == address);
        }

        public void RegisterRemoteClient(wclBluetooth.wclRfCommServerClientConnection Client, string remoteName)
        {
            ulong Address = (ulong)Client.Address;
            ShareEndUser bluetoothObj = Find(Address);
            // A new peer is announced and added to the list. A known peer only gets its
            // server-side connection replaced and its activity time refreshed, and
            // OnSearchedEndPoint is not raised.
            if (bluetoothObj == null)
            {
                bluetoothObj = new ShareEndUser();
                bluetoothObj.BleAddr = (ulong)Client.Address;
                if (string.IsNullOrEmpty(bluetoothObj.UserName))
                    bluetoothObj.UserName = remoteName;
                bluetoothObj.BlueClient.ClientRemote = Client;
                bluetoothObj.LastActiveTime = DateTime.Now;
                _logger.Info(string.Format("RegisterRemoteClient Add 一个连接.. {0}", bluetoothObj));
                DealWithSearchedEndPoint(bluetoothObj, true);
            }
            else
            {
                if (bluetoothObj.BlueClient.ClientRemote != null)
                {
                    _logger.Info(string.Format("ClientRemote 替换 {0}", bluetoothObj.BlueClient.ClientRemote.Server.State));
                }
                bluetoothObj.BlueClient.ClientRemote = Client;
                bluetoothObj.LastActiveTime = DateTime.Now;
                _logger.Info(string.Format("RegisterRemoteClient 更新存在一个连接.. {0}", bluetoothObj));
            }
        }

        public void UnRegisterRemoteClient(wclBluetooth.wclRfCommServerClientConnection Client)
        {
            ShareEndUser bluetoothObj = Find((ulong)Client.Address);
            if (bluetoothObj != null)
            {
                _logger.Info(string.Format("蓝牙移除对端.. {0}", bluetoothObj));
                // The peer stays in the list. DealWithSearchedEndPoint with false only updates its
                // ConntionState, and the idle timer removes the peer later.
                bluetoothObj.BlueClient.ClientRemote = null;
                CheckIdleConn();
                DealWithSearchedEndPoint(bluetoothObj, false);
            }
        }

        public void RegisterLocateClient(wclBluetooth.wclRfCommClient Client, ulong BlueAddress, Int64 ActiveAddress, UInt64 WifiAddress, string remotename, string ssidname, EmEndType endtype)
        {
            ShareEndUser blueObj = null;
            // A peer without a Bluetooth address is accepted only when it has an active address
            // and an SSID. It gets a random non-negative BleAddr and is matched to an existing
            // peer whose UserName equals the SSID.
            if (BlueAddress == 0)
            {
                if (ActiveAddress != 0 && !string.IsNullOrEmpty(ssidname))
                {
                    BlueAddress = (ulong)(new Random().Next());
                    blueObj = UIDeviceList.FirstOrDefault(t => t.UserName == ssidname);
                }
                else 
                    return;
            }
            else
            {
                blueObj = Find(BlueAddress);
            }
            if (blueObj == null)
            {
                blueObj = new ShareEndUser();
                blueObj.BleAddr = BlueAddress;
                blueObj.ActiveAddress = ActiveAddress;
                blueObj.WifiAddrUInt = WifiAddress;
                // The name falls back from remotename to ssidname.
                if (string.IsNullOrEmpty(blueObj.UserName))
                    blueObj.UserName = remotename;
                if (string.IsNullOrEmpty(blueObj.UserName))
                    blueObj.UserName = ssidname;
                blueObj.BlueClient.ClientSelf = Client;
                blueObj.EndType = endtype;
                blueObj.LastActiveTime = DateTime.Now;
                DealWithSearchedEndPoint(blueObj, true);
            }
            else
            {
                if (blueObj.BlueClient.ClientSelf != null)
                {
                    _logger.Info(string.Format("ClientSelf 替换 {0}", blueObj.BlueClient.ClientSelf.State));
                }
                // For a known peer the new client replaces the old one, which is only logged, not
                // disconnected. WifiAddrUInt and EndType keep their earlier values.
                blueObj.BlueClient.ClientSelf = Client;
                blueObj.ActiveAddress = ActiveAddress;
                if (string.IsNullOrEmpty(blueObj.UserName))
                    blueObj.UserName = remotename;
                blueObj.LastActiveTime = DateTime.Now;
                _logger.Info(string.Format("RegisterLocateClient 已经存在一个连接.. {0}", blueObj));
            }
        }
        /// <summary>
        /// Peer is looked up by the client's address, then by the attached client, so an entry
        /// created with a random BleAddr is also found here.
        /// </summary>
        public void UnRegisterLocateClient(wclBluetooth.wclRfCommClient Client)
        {
            ShareEndUser bluetoothObj = Find((ulong)Client.Address)
                ?? UIDeviceList.FirstOrDefault(t => t.BlueClient != null && t.BlueClient.ClientSelf == Client);
            if (bluetoothObj != null)
            {
                _logger.Info(string.Format("蓝牙断开本端.. {0}", bluetoothObj));
                if (bluetoothObj.BlueClient != null && bluetoothObj.BlueClient.ClientSelf != null)
                {
                    try
                    {
                        // ClientSelf is cleared only after Disconnect returns. If Disconnect
                        // throws, the client stays attached and the error is logged.
                        bluetoothObj.BlueClient.ClientSelf.Disconnect();
                        bluetoothObj.BlueClient.ClientSelf = null;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }
                }
                else
                {
                    _logger.Error(string.Format( "btep BlueClient is null {0}",bluetoothObj));
                }
                // Even when no client was attached, the peer's state is still updated below.
                CheckIdleConn();
                DealWithSearchedEndPoint(bluetoothObj, false);
            }
        }

        public void TrimIdleStart()
        {
            // The timer is built once and later calls only restart it. As a DispatcherTimer, its
            // ticks run on the dispatcher thread that created it.
            if (timerclear == null)
            {
                timerclear = new System.Windows.Threading.DispatcherTimer();
                timerclear.Interval = TimeSpan.FromSeconds(IntenalTimeSecond);
                timerclear.Tick += new EventHandler(Timerclear_Tick);
            }
            timerclear.Start();
        }
        private void Timerclear_Tick(object sender, EventArgs e)
        {
            TrimIdleConnect(NoSignleSecond);
        }
        public void TrimIdleStop()
        {
            if (timerclear != null) timerclear.Stop();
        }

        public void TrimIdleConnect(double idleSecond)
        {
            // Walks backwards by index. Removal from UIDeviceList is only queued on the
            // dispatcher, so the list does not shrink while this loop runs.
            for (int i = UIDeviceList.Count - 1; i >= 0; i--)
            {
                ShareEndUser item = UIDeviceList[i];
                if (item.LastActiveTime == DateTime.MinValue)   //系统负载过高，可能会导致这栽情况
                    continue;
                TimeSpan ts = DateTime.Now - item.LastActiveTime;
                if (ts.TotalSeconds >= idleSecond)
                {
                    // A peer that is neither DisConnected nor BlueTooth_ConnectFailed, or whose UI
                    // is Connecting, is kept and its idle clock restarted. E.g. a peer in
                    // BlueTooth_ConnectFailed that has been silent for 15 s against a 14 s limit
                    // is announced as removed and queued for removal.
                    if (!(item.ConntionState == EmConnState.DisConnected 
                        || item.ConntionState == EmConnState.BlueTooth_ConnectFailed) 
                        || item.UserState == EmUserUIState.Connecting) 
                    {
                        item.LastActiveTime = DateTime.Now;
                        continue;
                    }
                    _logger.Info(string.Format("Long time no see {0} {1} {2} ",item.ConntionState,item.UserState,item) + item.LastActiveTime.ToString("HH:mm:ss") + " " + string.Format("{0}", ts));
                    // Listeners get the removal with false before the list entry goes.
                    OnSearchedEndPoint?.Invoke(item,false);
                    List_Remove(i);
                }
            }
        }
        private void CheckIdleConn()
        {

        }

        /// <summary>
        /// A duplicate address key, including when BleAddr equals WifiAddrUInt, maps to the user added last.
        /// </summary>
        private void List_Add(ShareEndUser user)
        {
            if (user.BleAddr != 0)
                DicMap[user.BleAddr] = user;
            if (user.WifiAddrUInt != 0)
            {
                DicMap[user.WifiAddrUInt] = user;
            }
            UIDeviceList.Add(user);
        }

        public void ClearBlueList()
        {
                // Enumerating while removing works here because List_Remove only queues the
                // collection change on the dispatcher.
                foreach (var u in UIDeviceList)
                {
                _logger.Info("清理蓝牙信息 " + u.ToString());
                    List_Remove(u);
                }
        }
        private void List_Remove(ShareEndUser user)
        {
            if (user == null)
                return;
            // Removing a missing key does nothing, so zero or absent addresses need no check.
            DicMap.Remove(user.WifiAddrUInt);
            DicMap.Remove(user.BleAddr);
            // Application.Current must exist. DicMap changes at once, while the bound collection
            // changes later on the UI thread.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                UIDeviceList.Remove(user);
            }));
        }
        private void List_Remove(int index)
        {
            ShareEndUser user = UIDeviceList[index];
            List_Remove(user);
        }
        private void DealWithSearchedEndPoint(ShareEndUser bluetoothobj, bool addorremove)
        {
            if (addorremove)
            {
                // The event fires before the list is checked, so it is raised even when a peer
                // with the same BleAddr is already listed; only a missing peer is added.
                OnSearchedEndPoint?.Invoke(bluetoothobj, true);
                ShareEndUser existuser = UIDeviceList.FirstOrDefault(t => t.BleAddr == bluetoothobj.BleAddr);
                if (existuser == null)
                {
                    existuser = bluetoothobj;
                    List_Add(existuser);
                }
                existuser.BleAddr = bluetoothobj.BleAddr;
            }
            else
            {
                // Removal never touches the list. A peer being disconnected keeps its state, and
                // one without Wi-Fi becomes BlueTooth_ConnectFailed, which makes it eligible for
                // idle trimming. One on Wi-Fi becomes Wifi_Connedted_With_BlueErr.
                if (bluetoothobj.ConntionState == EmConnState.DisConnecting) //自己决定断开,手动断开
                {
                    _logger.Info("蓝牙事先断开");
                }
                else
                     if (bluetoothobj.ConntionState != EmConnState.Wifi_Connected && bluetoothobj.ConntionState != EmConnState.Wifi_Connedted_With_BlueErr)
                {
                    _logger.Info(string.Format("如果wifi已经连接不进行断开 {0}.", bluetoothobj.ConntionState));
                    bluetoothobj.ConntionState = EmConnState.BlueTooth_ConnectFailed;
                }
                else   // 针对蓝牙意外断开(已经传输中WIFI连接可用)，改变UI状态
                {
                    _logger.Info(string.Format("wifi连接过程中蓝牙突然断开. {0}",bluetoothobj.ConntionState));
                    bluetoothobj.ConntionState = EmConnState.Wifi_Connedted_With_BlueErr;
                }
            }
        }

        internal EmBlueState CheckExistBeacon(ulong realaddr, Int64 address, ulong wifiAddr, sbyte rssi)
        {
            // The Wi-Fi key is tried first, and only that path runs distance checking. A
            // Bluetooth-only match just refreshes RSSI and activity time. Either match returns
            // Connecting and no match returns None.
            if (DicMap.ContainsKey(wifiAddr))    //这里当两个端连接断开时，并不能对当前已经连接过的表项进行移除
            {
                ShareEndUser user = DicMap[wifiAddr];
                user.Rssi = rssi;
                user.LastActiveTime = DateTime.Now;
                CheckDistinct(user);
                return EmBlueState.Connecting;
            }
            else if(DicMap.ContainsKey(realaddr))
            {
                ShareEndUser user = DicMap[realaddr];
                user.Rssi = rssi;
                user.LastActiveTime = DateTime.Now;
                return EmBlueState.Connecting;
            }
            return EmBlueState.None;
        }

        private void CheckDistinct(ShareEndUser user)
        {
            // One DistanceDetect serves all connected peers and is created on the first beacon
            // from a connected peer; curuser follows the most recent one.
            if (user.IsConnected)
            {
                if (_distancedetect == null)
                {
                    _distancedetect = new DistanceDetect();
                    _distancedetect.LongTimeNoLowSingle += _distancedetect_LongTimeNoLowSingle;
                }
                curuser = user;
                if (_distancedetect.Watch(user.Rssi))
                {
                    _logger.Info("检测到距离超长...");
                    OnLongDistanced?.Invoke(user);
                }
            }
        }

        private void _distancedetect_LongTimeNoLowSingle()
        {
            _logger.Debug("超距后无信号");
            if (curuser != null)
                OnLongDistanced?.Invoke(curuser);
        }

        internal CollName CollectionPartName(ulong wifiaddr, ulong blueaddr, int count, int index, byte[] data, int offset)
        {
            // Part counts outside 1..255 are rejected before any state is touched.
            if (count < 1 || count > byte.MaxValue)
            {
                _logger.Error("广播包有毒");
                return null;
            }
            int LEN = data.GetZeroByteLength( offset);
            // A negative length from GetZeroByteLength also rejects the packet before any state is
            // touched.
            if (LEN < 0) return null;
            CollName cn = null;
            // The first packet for an address fixes the expected part count. A later packet with a
            // different count discards everything collected for that address.
            if (!dicColl.TryGetValue(wifiaddr, out cn))
            {
                cn = new CollName(count);
                dicColl.Add(wifiaddr, cn);
            }
            if (blueaddr != 0)
            {
                cn.blueaddr = blueaddr;
            }

            if (count != cn.count)
            {
                _logger.Error("广播包有毒");
                dicColl.Remove(wifiaddr);
                return null;
            }

            // Example: with count 3 and parts arriving as 2, 1, 3, the calls return null, null and
            // then the completed collector. That collector is removed from dicColl, so the next
            // broadcast starts fresh.
            bool isfull = cn.SetData(index, data, offset, LEN);
            if (isfull)
            {
                dicColl.Remove(wifiaddr);
                return cn;
            }
            return null;
        }


        static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds the parts of one split name. seps has one slot per part, and a slot stays null
        /// until its part arrives.
        /// </summary>
        internal class CollName
        {
            public ulong blueaddr
            {
                get;
                set;
            }
            public int count = 0;
            List<byte>[] seps;
            string remotename = string.Empty;
            public CollName(int count)
            {
                this.count = count;
                this.seps = new List<byte>[count];
            }
            private bool isfull()
            {
                return seps != null && !seps.Any(t => t == null);
            }
            public bool SetData(int INDEX, byte[] data, int offset, int length)
            {
                // INDEX is 1-based, and out-of-range parts are ignored.
                if (INDEX < 1 || INDEX > count)
                    return false;
                int intindex = INDEX - 1;
                // A repeated part keeps its first contents and only reports whether the set is
                // complete.
                if (seps[intindex] != null)
                    return isfull();
                List<byte> each = seps[intindex] = new List<byte>();

                // Copies at most length bytes and stops early at a zero byte.
                for (int i = offset; i < offset + length; i++)
                {
                    if (data[i] == 0)
                    {
                        break;
                    }
                    else
                    {
                        each.Add(data[i]);
                    }
                }

                // Parts are joined as bytes in index order before UTF-8 decoding, so a character
                // split across two parts still decodes; e.g. parts "Ab" and "cd" give "Abcd".
                if (isfull())
                {
                    List<byte> ls = new List<byte>();
                    for (int i = 0; i < seps.Length; i++)
                    {
                        ls.AddRange(seps[i]);
                    }
                    remotename = System.Text.Encoding.UTF8.GetString(ls.ToArray());
                    return true;
                }
                else
                {
                        return false;
                }
            }

            public string RemoteName
            {
                get { return remotename; }
            }

            static Logger _logger = LogManager.GetCurrentClassLogger();
        }
        
    }
}
