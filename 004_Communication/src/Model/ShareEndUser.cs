using Communication.BlueTooth;
using Communication.Wifi;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Communication.Model
{
    /// <summary>
    /// A peer (phone or PC) found over Bluetooth, USB or the league link, with its links, its
    /// addresses and the transfers made with it.
    /// </summary>
    public class ShareEndUser : INotifyPropertyChanged
    {
        private readonly List<TransferInfo> _transmissionList = new List<TransferInfo>();
        private EmConnState _conntionState;
        private EmUserUIState _userState;
        private string _userName;
        private bool _isUSBAuth;
        private bool _isVisibaly = true;
        private EmTransIconState _iconState;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The RFCOMM links with the peer: the one this PC opened and the one the peer opened.
        /// </summary>
        public BlueClient BlueClient { get; } = new BlueClient();

        /// <summary>
        /// The Wi-Fi command channel, set once it is connected.
        /// </summary>
        public CommandChannel CmdChannel { get; set; }

        public EquipmentInfo Equipment { get; set; } = new EquipmentInfo();

        public EmConnState ConntionState
        {
            get { return _conntionState; }
            set { _conntionState = value; OnPropertyChanged(nameof(ConntionState)); }
        }

        public EmUserUIState UserState
        {
            get { return _userState; }
            set { _userState = value; OnPropertyChanged(nameof(UserState)); }
        }

        public string UserName
        {
            get { return _userName; }
            set { _userName = value; OnPropertyChanged(nameof(UserName)); }
        }

        public bool IsUSBAuth
        {
            get { return _isUSBAuth; }
            set { _isUSBAuth = value; OnPropertyChanged(nameof(IsUSBAuth)); }
        }

        public bool IsVisibaly
        {
            get { return _isVisibaly; }
            set { _isVisibaly = value; OnPropertyChanged(nameof(IsVisibaly)); }
        }

        public EmTransIconState IconState
        {
            get { return _iconState; }
            private set { _iconState = value; OnPropertyChanged(nameof(IconState)); }
        }

        public ulong BleAddr { get; set; }

        public ulong WifiAddrUInt { get; set; }

        /// <summary>
        /// Classic Bluetooth address of a league peer (BleAddr is its advertising address).
        /// </summary>
        public ulong BluetoothAddr { get; set; }

        public long ActiveAddress { get; set; }

        public sbyte Rssi { get; set; }

        public DateTime LastActiveTime { get; set; }

        public string UserIcon { get; set; }

        public string WifiDirectAddr { get; set; }

        public int ApType { get; set; }

        public string ApAddr { get; set; }

        public string ApPassword { get; set; }

        /// <summary>
        /// adb serial of a USB phone.
        /// </summary>
        public string DeviceId { get; set; } = string.Empty;

        public string SessionId { get; set; }

        public string PhoneTypeName { get; set; }

        public string EndTypeName { get; set; }

        public string ConnectionTaskUUID { get; set; }

        public EmEndType EndType { get; set; }

        public EmChannelType EmChannelType { get; set; }

        public EmWifiWay WifiWay { get; set; }

        public EmTransDir EmTransDirType { get; set; }

        public EmBlueErrorCode BlueErrorCode { get; set; }

        public EmTask NextTask { get; set; }

        /// <summary>
        /// True while a Bluetooth or Wi-Fi link with the peer is up.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return ConntionState == EmConnState.BlueTooth_Connected
                    || ConntionState == EmConnState.Wifi_Connected
                    || ConntionState == EmConnState.Wifi_Connedted_With_BlueErr;
            }
        }

        public IEnumerable<TransferInfo> TransmissionList
        {
            get
            {
                lock (_transmissionList)
                    return _transmissionList.ToList();
            }
        }

        public void AddTrans(TransferInfo trans)
        {
            lock (_transmissionList)
            {
                if (!_transmissionList.Contains(trans))
                    _transmissionList.Add(trans);
            }
            UpdateIconState();
        }

        public void TransFinish(TransferInfo trans)
        {
            OnPropertyChanged(nameof(TransmissionList));
        }

        public void TransCancel(TransferInfo trans)
        {
            UpdateIconState();
            OnPropertyChanged(nameof(TransmissionList));
        }

        public void TransReject(TransferInfo trans)
        {
            UpdateIconState();
            OnPropertyChanged(nameof(TransmissionList));
        }

        /// <summary>
        /// None while a transfer with the peer waits or runs; otherwise Ready when the latest
        /// transfer ended well and Error when it failed.
        /// </summary>
        public void UpdateIconState()
        {
            List<TransferInfo> list;
            lock (_transmissionList)
                list = _transmissionList.ToList();

            if (list.Count == 0 || list.Any(t => t.TranState == EmTransState.WillTransmit || t.TranState == EmTransState.Transmitting))
            {
                IconState = EmTransIconState.None;
                return;
            }
            TransferInfo last = list.OrderBy(t => t.FinishTime).Last();
            IconState = (last.TranState == EmTransState.Finish || last.TranState == EmTransState.Cancel)
                ? EmTransIconState.Ready : EmTransIconState.Error;
        }

        public override string ToString()
        {
            return string.Format("{0}({1})", UserName, BleAddr != 0 ? BleAddr.ToString("X12") : DeviceId);
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
