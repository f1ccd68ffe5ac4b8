using System.ComponentModel;

namespace Uninstall
{
    /// <summary>
    /// View model for the uninstall progress bindings (InnerValue and Text in UninstallWindow.xaml).
    /// </summary>
    class ProgressBarModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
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
                    RaisePropertyChanged("InnerValue");
                }
            }
        }

        /// <summary>
        /// 卸载界面文字绑定
        /// </summary>
        string text = "0%";
        public string Text
        {
            get { return this.text; }
            set
            {
                this.text = value;
                RaisePropertyChanged("Text");
            }
        }
    }
}
