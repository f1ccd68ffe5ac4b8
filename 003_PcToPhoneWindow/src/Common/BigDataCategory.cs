namespace ZalreFen.Workbench
{
    /// <summary>
    /// Event categories of the analytics library (LM_TrackEvent's category, sent as the name).
    /// </summary>
    public enum BigDataEvritraDriverMgrCategory
    {
        /// <summary>点击流</summary>
        Click = 0,
        /// <summary>UI显示流</summary>
        Show = 1,
        /// <summary>内部业务日志</summary>
        Business = 2,
        /// <summary>外部业务日志</summary>
        Report = 3
    }
}
