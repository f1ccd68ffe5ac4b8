namespace Communication.Model
{
    /// <summary>
    /// A connection request between this PC and a league peer, as the peer described it.
    /// </summary>
    public class ConnectionTask
    {
        public string TaskId { get; set; }

        public int TaskAction { get; set; }

        public string RemoteDeviceName { get; set; }

        public string RemoteModel { get; set; }

        public string RemoteDeviceAddr { get; set; }

        public string RemoteBluetoothDeviceAddr { get; set; }

        public EmDeviceType RemoteDeviceType { get; set; }

        public ShareEndUser EndUser { get; set; }
    }
}
