namespace ZalreFen.League.Wifi
{
    /// <summary>
    /// Outcome of a Wi-Fi Direct connect: the phone's address (HostIP) and this PC's (LocalIP).
    /// </summary>
    public class WifiResult
    {
        public WifiResult(bool successed)
        {
            Successed = successed;
        }

        public bool Successed { get; }

        public string HostIP { get; set; }

        public string LocalIP { get; set; }

        public override string ToString()
        {
            return $"host {HostIP} local {LocalIP}";
        }
    }
}
