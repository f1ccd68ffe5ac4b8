namespace Install
{
    /// <summary>
    /// Event ids passed as eventName to BigDataMethod. The code string is what gets uploaded, so
    /// changing a value changes what is reported for that event.
    /// </summary>
    public class BigDataValue
    {
        
        /// <summary>
        ///安装页面显示
        /// </summary>
        public const string Setup_Start_Show = "AU9001";

        /// <summary>
        ///立即安装按钮点击
        /// </summary>
        public const string Setup_Btn_Click = "AU9002";
        
        /// <summary>
        ///关闭安装页面按钮点击
        /// </summary>
        public const string Setup_Close_Btn_Click = "AU9003";
        
        /// <summary>
        ///误触-不覆盖之前安装克隆程序
        /// </summary>
        public const string NotOverride = "AU9004";
        
        /// <summary>
        ///误触-覆盖之前安装克隆程序
        /// </summary>
        public const string Override = "AU9005";
        
        /// <summary>
        ///安装完成-立即使用
        /// </summary>
        public const string RightNowUse = "AU9006";
        
        /// <summary>
        ///安装完成-关闭
        /// </summary>
        public const string FinishClose = "AU9007";
    }
}
