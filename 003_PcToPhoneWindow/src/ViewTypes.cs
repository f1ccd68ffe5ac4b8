namespace PcToPhoneWindow
{
    /// <summary>
    /// Value 19 is the accent policy attribute used together with AccentPolicy.
    /// </summary>
    internal enum WindowCompositionAttribute
    {
        WCA_ACCENT_POLICY = 19
    }

    interface IViewCommand
    {
        void DealWithViewCommand(ViewCommand command);
    }

    interface IViewChanged
    {
         bool PreviewVideoChanged(bool isVertical);
    }
    interface IProgressChanged
    {
         bool FileProgressPreChange(int mProgress);
    }
    public enum EmSortRule
    {
        NAME_SORT = 0,
        DATE_SORT,
        SIZE_SORT
    }

    public enum EmSessionState
    {
        /// <summary>
        /// 普通状态
        /// </summary>
        Normal = 0,
        /// <summary>
        /// 连接中
        /// </summary>
        Connecting,
        /// <summary>
        /// 服务器端授权失败
        /// </summary>
        AuthFailed ,
        
        /// <summary>
        /// 已连接
        /// </summary>
        Connected ,
        /// <summary>
        /// 连接失败连接失败
        /// </summary>
        ConnectFailed ,

        /// <summary>
        /// 断开中
        /// </summary>
        Disconnecting ,

        /// <summary>
        /// 已断开
        /// </summary>
        Disconnected ,
    };
}
