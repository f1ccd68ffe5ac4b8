namespace Communication.Model
{
    /// <summary>
    /// ZalreFen1_0 is 0, so an unset channel reads as the Wi-Fi channel.
    /// </summary>
    public enum EmChannelType
    {
        ZalreFen1_0,//Android/win WIfi通道
        Bluetooth = ZalreFen1_0,
        USB,//有线通道
        IPhone//苹果通道
    }
}
