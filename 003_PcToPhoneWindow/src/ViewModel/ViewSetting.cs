namespace PcToPhoneWindow.ViewModel
{
    /// <summary>
    /// Sizes of the main window's frame around the phone picture, in WPF units at 100 %:
    /// the title bar above it (TopFrame), the navigation bar below it (BottomFrame), the side bar
    /// on its left (LeftFrame, 0 while folded) and the margins. AToWView adds them to the phone
    /// size to size the window; font sizes follow the screen height.
    /// </summary>
    public class ViewSetting : ViewModelBase
    {
        private const double BaseScreenHeight = 1080;
        private const double BaseUmPontSize = 16;
        private const double BaseHomePageControlFontsize = 14;

        private double _HorizontalMargin = 24;
        private double _UmPontSize = BaseUmPontSize;
        private double _HomePageControlFontsize = BaseHomePageControlFontsize;

        public double TopFrame { get; } = 40;
        public double BottomFrame { get; } = 48;
        public double LeftFrame { get; } = 56;
        public double RightFrame { get; } = 12;
        public double LeftMargin { get; } = 12;
        public double BottomMargin { get; } = 12;
        /// <summary>Gap between the window and the top and bottom of the work area.</summary>
        public double WinMarginTop { get; } = 20;

        /// <summary>Left plus right margin around the phone picture.</summary>
        public double HorizontalMargin
        {
            get { return _HorizontalMargin; }
            set { _HorizontalMargin = value; RaisePropertyChanged(() => HorizontalMargin); }
        }

        public double UmPontSize
        {
            get { return _UmPontSize; }
            set { _UmPontSize = value; RaisePropertyChanged(() => UmPontSize); }
        }

        public double HomePageControlFontsize
        {
            get { return _HomePageControlFontsize; }
            set { _HomePageControlFontsize = value; RaisePropertyChanged(() => HomePageControlFontsize); }
        }

        /// <summary>
        /// Takes the size of the screen the window is on; text grows with screens taller than
        /// 1080 units (a 4K screen at 100 % gives twice the base size).
        /// </summary>
        public void SetNewScreen(double width, double height)
        {
            double scale = height > BaseScreenHeight ? height / BaseScreenHeight : 1.0;
            UmPontSize = BaseUmPontSize * scale;
            HomePageControlFontsize = BaseHomePageControlFontsize * scale;
        }
    }
}
