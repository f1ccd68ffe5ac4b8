using System.ComponentModel;

namespace Install
{
    /// <summary>
    /// View model for the install page bindings. Properties raise PropertyChanged by literal name,
    /// so renaming a property means updating its string too.
    /// </summary>
    class ProgressBarModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        #region 绑定进度条
        /// <summary>
        /// 绑定进度条
        /// </summary>
        /// <param name="propertyName"></param>
        void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// 进度条最大值
        /// </summary>
        double maxValue;
        double MaxValue
        {
            get { return this.maxValue; }
            set
            {
                // The min, max and inner values notify only when they change, so setting the same
                // progress again causes no redraw.
                if (value != this.maxValue)
                {
                    this.maxValue = value;
                    RaisePropertyChanged("MaxValue"); // 引发PropertyChanged事件
                }
            }
        }

        /// <summary>
        /// 进度条最小值
        /// </summary>
        double minValue = 100;
        double MinValue
        {
            get { return this.minValue; }
            set
            {
                if (value != this.minValue)
                {
                    this.minValue = value;
                    RaisePropertyChanged("MinValue"); // 引发PropertyChanged事件
                }
            }
        }

        /// <summary>
        /// 滚动值
        /// </summary>
        double innerValue;
        public double InnerValue
        {
            get { return this.innerValue; }
            set
            {
                if (value != this.innerValue)
                {
                    this.innerValue = value;
                    RaisePropertyChanged("InnerValue"); // 引发PropertyChanged事件
                }
            }
        }
        #endregion

        #region 绑定文字
        /// <summary>
        /// 安装界面文字绑定
        /// </summary>
        string text = "0%";
        /// <summary>
        /// Starts at "0%" so the label shows something before the first progress update.
        /// </summary>
        public string Text
        {
            get { return this.text; }
            set
            {
                // Text and the flags below notify on every set, even when the value is unchanged.
                this.text = value;
                RaisePropertyChanged("Text"); // 引发PropertyChanged事件
            }
        }
        #endregion

        #region 根据文字选择不通的旋转图标展示效果
        /// <summary>
        /// 选择图标展示
        /// </summary>
        bool installProtocol { get; set; }
        public bool InstallProtocol
        {
            get { return this.installProtocol; }
            set
            {
                installProtocol = value;
                RaisePropertyChanged("InstallProtocol"); // 引发PropertyChanged事件
            }
        }
        bool wannaCustomInstall = false;
        public bool WannaCustomInstall
        {
            get { return this.wannaCustomInstall; }
            set
            {
                wannaCustomInstall = value;
                RaisePropertyChanged("WannaCustomInstall"); // 引发PropertyChanged事件
            }
        }
        #endregion

        #region 是否允许安装
        /// <summary>
        /// 允许安装标记
        /// </summary>
        bool canInstall = true;    //by default,install is enabled.
        /// <summary>
        /// Install is allowed until something sets this to false.
        /// </summary>
        public bool CanInstall
        {
            get { return this.canInstall; }
            set
            {
                canInstall = value;
                RaisePropertyChanged("CanInstall"); // 引发PropertyChanged事件
            }
        }
        #endregion
    }
}
