/*
 * A WPF view model for a paged help panel, holding nine mutually exclusive type-selection flags
 * and six PageIndex flags that mark which page is showing. Type commands go to CheckBoxChange,
 * which jumps back to page 1, sets page_count to 5 or 6 for the chosen type and selects that
 * type's flag. Clicking the same type twice in a row clears every flag instead. A DispatcherTimer
 * steps through the pages every 5 seconds and wraps after page_count. Page-button commands jump to
 * a page and restart that timer, and StartOrStopTimer, called from outside, starts the cycle at
 * page 1 or stops it.
 */
using NLog;
using PcToPhoneWindow.Common;
using System;
using System.Windows.Input;
using System.Windows.Threading;
using System.Linq.Expressions;

namespace PcToPhoneWindow.ViewModel
{

    public class DebugHelpViewModel : ViewModelBase, IViewCommand
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Writes the backing fields directly, so no PropertyChanged is raised; only Universal
        /// starts true, which matches the initial lastType. The timer is set up here but does not
        /// run until StartOrStopTimer(true) or a page button starts it.
        /// </summary>
        public DebugHelpViewModel()
        {
            _Universal = true;
            _EVRITRA = false;
            _HUAWEI = false;
            _VIVO = false;
            _OPPO = false;
            _XIAOMI = false;
            _SAMSUNG = false;
            _YIJIA = false;
            _MEIZU = false;
            _logger.Debug("AToWAutoOpen1");
            page_timer.Interval = TimeSpan.FromMilliseconds(5000);
            page_timer.Tick += new EventHandler(TimeScreen_Tick);
        }

        /// <summary>
        /// Becomes true once the same type is clicked twice in a row and every type flag is
        /// cleared; the next click of any type selects that type again and resets this to false.
        /// </summary>
        private bool isAllFull = false;
        /// <summary>
        /// Starts as "Universal" to match the initial flag, so the first Universal click takes the
        /// clearing branch in CheckBoxChange rather than reselecting.
        /// </summary>
        private string lastType = "Universal";

        private bool _Universal;
        /// <summary>
        /// Like every flag property here, the setter raises PropertyChanged on each assignment,
        /// even when the value does not change.
        /// </summary>
        public bool Universal
        {
            get { return _Universal; }
            set
            {
                _Universal = value;
                this.RaisePropertyChanged<bool>(() => this.Universal);
            }
        }
        private bool _EVRITRA;
        public bool EVRITRA
        {
            get { return _EVRITRA; }
            set
            {
                _EVRITRA = value;
                this.RaisePropertyChanged<bool>(() => this.EVRITRA);
            }
        }
        private bool _HUAWEI;
        public bool HUAWEI
        {
            get { return _HUAWEI; }
            set
            {
                _HUAWEI = value;
                this.RaisePropertyChanged<bool>(() => this.HUAWEI);
            }
        }
        private bool _VIVO;
        public bool VIVO
        {
            get { return _VIVO; }
            set
            {
                _VIVO = value;
                this.RaisePropertyChanged<bool>(() => this.VIVO);
            }
        }
        private bool _OPPO;
        public bool OPPO
        {
            get { return _OPPO; }
            set
            {
                _OPPO = value;
                this.RaisePropertyChanged<bool>(() => this.OPPO);
            }
        }
        private bool _XIAOMI;
        public bool XIAOMI
        {
            get { return _XIAOMI; }
            set
            {
                _XIAOMI = value;
                this.RaisePropertyChanged<bool>(() => this.XIAOMI);
            }
        }
        private bool _SAMSUNG;
        public bool SAMSUNG
        {
            get { return _SAMSUNG; }
            set
            {
                _SAMSUNG = value;
                this.RaisePropertyChanged<bool>(() => this.SAMSUNG);
            }
        }
        private bool _YIJIA;
        public bool YIJIA
        {
            get { return _YIJIA; }
            set
            {
                _YIJIA = value;
                this.RaisePropertyChanged<bool>(() => this.YIJIA);
            }
        }
        private bool _MEIZU;
        public bool MEIZU
        {
            get { return _MEIZU; }
            set
            {
                _MEIZU = value;
                this.RaisePropertyChanged<bool>(() => this.MEIZU);
            }
        }
        private bool _PageIndex1;
        /// <summary>
        /// After ChangeImageAndTextBlock(n) runs, the PageIndex flag whose number equals n is the
        /// only one that is true; if n falls outside 1 to 6, all six are false.
        /// </summary>
        public bool PageIndex1
        {
            get { return _PageIndex1; }
            set
            {
                _PageIndex1 = value;
                this.RaisePropertyChanged<bool>(() => this.PageIndex1);
            }
        }
        private bool _PageIndex2;
        public bool PageIndex2
        {
            get { return _PageIndex2; }
            set
            {
                _PageIndex2 = value;
                this.RaisePropertyChanged<bool>(() => this.PageIndex2);
            }
        }
        private bool _PageIndex3;
        public bool PageIndex3
        {
            get { return _PageIndex3; }
            set
            {
                _PageIndex3 = value;
                this.RaisePropertyChanged<bool>(() => this.PageIndex3);
            }
        }
        private bool _PageIndex4;
        public bool PageIndex4
        {
            get { return _PageIndex4; }
            set
            {
                _PageIndex4 = value;
                this.RaisePropertyChanged<bool>(() => this.PageIndex4);
            }
        }
        private bool _PageIndex5;
        public bool PageIndex5
        {
            get { return _PageIndex5; }
            set
            {
                _PageIndex5 = value;
                this.RaisePropertyChanged<bool>(() => this.PageIndex5);
            }
        }
        private bool _PageIndex6;
        public bool PageIndex6
        {
            get { return _PageIndex6; }
            set
            {
                _PageIndex6 = value;
                this.RaisePropertyChanged<bool>(() => this.PageIndex6);
            }
        }

        /// <summary>
        /// Created with the view model, so its Tick handler runs on the Dispatcher of the thread
        /// that constructed this object.
        /// </summary>
        private DispatcherTimer page_timer = new DispatcherTimer();

        /// <summary>
        /// One-based page number. It is normally 1 to page_count, but ShowhBtn6 can set it to 6
        /// while page_count is 5.
        /// </summary>
        int currentPage = 1;

        /// <summary>
        /// The number of pages the timer cycles through before wrapping to 1, set by
        /// CheckBoxChange.
        /// </summary>
        int page_count = 5;

        /// <summary>
        /// Each read builds a new CommandBase around the handler, so the view gets a fresh command
        /// object on every binding lookup.
        /// </summary>
        public ICommand CloseCommand
        {
            get
            {
                return new CommandBase(CloseClick);
            }
        }
        public ICommand UniversalCommand
        {
            get
            {
                return new CommandBase(UniversalClick);
            }
        }
        public ICommand EVRITRACommand
        {
            get
            {
                return new CommandBase(EVRITRAClick);
            }
        }

        public ICommand HUAWEICommand
        {
            get
            {
                return new CommandBase(HUAWEIClick);
            }
        }
        public ICommand VIVOCommand
        {
            get
            {
                return new CommandBase(VIVOClick);
            }
        }
        public ICommand OPPOCommand
        {
            get
            {
                return new CommandBase(OPPOClick);
            }
        }

        public ICommand XIAOMICommand
        {
            get
            {
                return new CommandBase(XIAOMIClick);
            }
        }
        public ICommand SAMSUNGCommand
        {
            get
            {
                return new CommandBase(SAMSUNGClick);
            }
        }

        public ICommand YIJIACommand
        {
            get
            {
                return new CommandBase(YIJIAClick);
            }
        }

        public ICommand MEIZUCommand
        {
            get
            {
                return new CommandBase(MEIZUClick);
            }
        }

        public ICommand ShowhBtn1Command
        {
            get
            {
                return new CommandBase(ShowhBtn1Click);
            }
        }
        public ICommand ShowhBtn2Command
        {
            get
            {
                return new CommandBase(ShowhBtn2Click);
            }
        }
        public ICommand ShowhBtn3Command
        {
            get
            {
                return new CommandBase(ShowhBtn3Click);
            }
        }
        public ICommand ShowhBtn4Command
        {
            get
            {
                return new CommandBase(ShowhBtn4Click);
            }
        }
        public ICommand ShowhBtn5Command
        {
            get
            {
                return new CommandBase(ShowhBtn5Click);
            }
        }
        public ICommand ShowhBtn6Command
        {
            get
            {
                return new CommandBase(ShowhBtn6Click);
            }
        }
        private void CloseClick()
        {
            // Passes false to ShowDebugHelpUI on the main view model; this method does not touch
            // the page timer.
            AppManager.Instance.MainViewModel.ShowDebugHelpUI(false);
        }
        private void UniversalClick()
        {
            CheckBoxChange("Universal");
        }
        private void EVRITRAClick()
        {
            CheckBoxChange("EVRITRA");
        }
        private void HUAWEIClick()
        {
            CheckBoxChange("HUAWEI");
        }
        private void VIVOClick()
        {
            CheckBoxChange("VIVO");
        }
        private void OPPOClick()
        {
            CheckBoxChange("OPPO");
        }
        private void XIAOMIClick()
        {
            CheckBoxChange("XIAOMI");
        }
        private void SAMSUNGClick()
        {
            CheckBoxChange("SAMSUNG");
        }
        private void YIJIAClick()
        {
            CheckBoxChange("YIJIA");
        }
        private void MEIZUClick()
        {
            CheckBoxChange("MEIZU");
        }
        private void ShowhBtn1Click()
        {
            DealChange_Click(1);
        }
        private void ShowhBtn2Click()
        {
            DealChange_Click(2);
        }
        private void ShowhBtn3Click()
        {
            DealChange_Click(3);
        }
        private void ShowhBtn4Click()
        {
            DealChange_Click(4);
        }
        private void ShowhBtn5Click()
        {
            DealChange_Click(5);
        }
        private void ShowhBtn6Click()
        {
            DealChange_Click(6);
        }

        public void DealWithViewCommand(ViewCommand command)
        {
        }

        /// <summary>
        /// Called by all nine type commands with a fixed string. It resets the page, picks the page
        /// count, then either clears all flags or selects one flag.
        /// </summary>
        private void CheckBoxChange(string type)
        {
            // Runs before the type check, so even a click that clears every flag shows page 1. The
            // timer is not restarted, so the next tick can come sooner than 5 seconds after the
            // click.
            currentPage = 1;
            ChangeImageAndTextBlock(currentPage);
            // Three of the types cycle through six pages and all others through five. An
            // unrecognised string also gets five pages.
            switch (type)
            {
                case "Universal":
                case "HUAWEI":
                case "OPPO":
                case "YIJIA":
                case "MEIZU":
                case "EVRITRA":
                    page_count = 5;
                    break;
                case "XIAOMI":
                case "VIVO":
                case "SAMSUNG":
                    page_count = 6;
                    break;
                default:
                    page_count = 5;
                    break;
            }
            // Example: with HUAWEI selected, lastType is "HUAWEI" and isAllFull is false, so a
            // second HUAWEI click clears all nine flags and sets isAllFull to true. A third HUAWEI
            // click goes to the else branch and selects it again.
            if (lastType == type && !isAllFull)
            {
                this.Universal = false;
                this.EVRITRA = false;
                this.HUAWEI = false;
                this.VIVO = false;
                this.OPPO = false;
                this.XIAOMI = false;
                this.SAMSUNG = false;
                this.YIJIA = false;
                this.MEIZU = false;
                isAllFull = true;
            }
            else
            {
                // Sets the chosen flag true and all others false in one pass. An unknown type
                // string leaves all nine false while isAllFull stays false.
                this.Universal = type == "Universal";
                this.EVRITRA = type == "EVRITRA";
                this.HUAWEI = type == "HUAWEI";
                this.VIVO = type == "VIVO";
                this.OPPO = type == "OPPO";
                this.XIAOMI = type == "XIAOMI";
                this.SAMSUNG = type == "SAMSUNG";
                this.YIJIA = type == "YIJIA";
                this.MEIZU = type == "MEIZU";
                isAllFull = false;
            }
            // Recorded after both branches, so the next click is compared with this one whichever
            // branch ran.
            lastType = type;
        }

        /// <summary>
        /// Advances one page and wraps past page_count. Example: page_count 5 and currentPage 5
        /// gives 6, which is more than 5, so it resets to 1. From 6 with page_count 5, it goes to 7
        /// and then to 1.
        /// </summary>
        private void TimeScreen_Tick(object sender, System.EventArgs e)
        {
            currentPage++;
            if (currentPage > page_count)
            {
                currentPage = 1;
            }
            ChangeImageAndTextBlock(currentPage);
        }
        /// <summary>
        /// Stopping and starting the timer restarts its interval, so the chosen page stays for a
        /// full 5 seconds. The page number is not checked against page_count, so page 6 can be
        /// shown for a five-page type.
        /// </summary>
        private void DealChange_Click(int num)
        {
            page_timer.Stop();
            currentPage = num;
            ChangeImageAndTextBlock(num);
            page_timer.Start();
        }

        /// <summary>
        /// Sets all six flags from a single comparison each, so the view sees one page turned on
        /// and every other page turned off.
        /// </summary>
        private void ChangeImageAndTextBlock(int num)
        {
            this.PageIndex1 = num == 1;
            this.PageIndex2 = num == 2;
            this.PageIndex3 = num == 3;
            this.PageIndex4 = num == 4;
            this.PageIndex5 = num == 5;
            this.PageIndex6 = num == 6;
        }
        #region Public Method
        /// <summary>
        /// True resets to page 1 before starting, so each time the panel starts it begins at the
        /// first page. False only stops the timer and leaves the current page and flags as they
        /// are.
        /// </summary>
        public void StartOrStopTimer(bool state)
        {
            if (state)
            {
                currentPage = 1;
                ChangeImageAndTextBlock(currentPage);
                page_timer.Start();
            }
            else
            {
                page_timer.Stop();
            }
        }
        #endregion

    }
}
