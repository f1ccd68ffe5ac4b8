using Microsoft.Win32;
using PcToPhoneWindow.Common;
using System;
using System.IO;

namespace PcToPhoneWindow.ViewModel
{
    /// <summary>
    /// The user's settings (AToWViewModel.SettingVM). The switches and the save folder are kept
    /// under HKCU\Software\Evritra\ZalreFenLite; setting a property writes it there at once, and
    /// the other readers of those values (AppManager, the popups) see the change.
    /// </summary>
    public class SettingViewModel : ViewModelBase
    {
        private const string KeyPath = @"Software\Evritra\ZalreFenLite";

        /// <summary>Where received and downloaded files go when no folder was chosen.</summary>
        public string _DefaultAtoWSavePCPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ZalreFen");

        private bool _ShowAutoStartupSetting = true;
        private bool _IsReconnectRequest;
        private double _WorkAreaWidth;
        private double _WorkAreaHeight;
        private double _CurrentDPI = 1.0;
        private int _HowToShowSetting;

        /// <summary>Starts with Windows.</summary>
        public bool AToWIsStartUp
        {
            get { return ReadFlag("AToWIsStartUp", 0); }
            set { WriteFlag("AToWIsStartUp", value); RaisePropertyChanged(() => AToWIsStartUp); }
        }

        /// <summary>Master switch of the game key map.</summary>
        public bool AToWShowKeyMap
        {
            get { return ReadFlag("AToWShowKeyMap", 0); }
            set { WriteFlag("AToWShowKeyMap", value); RaisePropertyChanged(() => AToWShowKeyMap); }
        }

        /// <summary>Shows the "phone found" tip while the main window is closed.</summary>
        public bool AToWIsShowTips
        {
            get { return ReadFlag("AToWIsShowTips", 1); }
            set { WriteFlag("AToWIsShowTips", value); RaisePropertyChanged(() => AToWIsShowTips); }
        }

        /// <summary>Pops up a notice when a phone is plugged in while the window is hidden.</summary>
        public bool AToWPopup
        {
            get { return ReadFlag("AToWPopup", 1); }
            set { WriteFlag("AToWPopup", value); RaisePropertyChanged(() => AToWPopup); }
        }

        /// <summary>Shows the phone's navigation buttons under the picture.</summary>
        public bool AToWShowNavigate
        {
            get { return ReadFlag("AToWShowNavigate", 1); }
            set { WriteFlag("AToWShowNavigate", value); RaisePropertyChanged(() => AToWShowNavigate); }
        }

        /// <summary>
        /// Turn the phone screen off after connecting: 0 never, 1 after 15 s, 2 after 30 s,
        /// 3 after 60 s.
        /// </summary>
        public int RatesScreenControl
        {
            get { return (int)RegeditReadHelper.GetCurrentUserRegValue(KeyPath, "RatesScreenControl", 0); }
            set { RegeditReadHelper.SetOrCreateCurrentUser(KeyPath, "RatesScreenControl", value.ToString()); RaisePropertyChanged(() => RatesScreenControl); }
        }

        /// <summary>Sort order of the phone file list: 0 name, 1 date, 2 size (EmSortRule).</summary>
        public int AToWSortFiles
        {
            get { return (int)RegeditReadHelper.GetCurrentUserRegValue(KeyPath, "AToWSortFiles", 0); }
            set { RegeditReadHelper.SetOrCreateCurrentUser(KeyPath, "AToWSortFiles", value.ToString()); RaisePropertyChanged(() => AToWSortFiles); }
        }

        /// <summary>Folder that receives files from the phone.</summary>
        public string AToWSaveWindowPath
        {
            get { return (string)RegeditReadHelper.GetCurrentUserRegValue(KeyPath, "AToWSaveWindowPath", _DefaultAtoWSavePCPath, RegistryValueKind.String); }
            set { RegeditReadHelper.SetOrCreateCurrentUser(KeyPath, "AToWSaveWindowPath", value, RegistryValueKind.String); RaisePropertyChanged(() => AToWSaveWindowPath); }
        }

        /// <summary>The auto-start option is offered (false when started as the store app after sign-in).</summary>
        public bool ShowAutoStartupSetting
        {
            get { return _ShowAutoStartupSetting; }
            set { _ShowAutoStartupSetting = value; RaisePropertyChanged(() => ShowAutoStartupSetting); }
        }

        /// <summary>The display changed while running; the next connect asks for a restart.</summary>
        public bool IsReconnectRequest
        {
            get { return _IsReconnectRequest; }
            set { _IsReconnectRequest = value; RaisePropertyChanged(() => IsReconnectRequest); }
        }

        /// <summary>Work area the layout was computed for, to tell when it changes.</summary>
        public double WorkAreaWidth
        {
            get { return _WorkAreaWidth; }
            set { _WorkAreaWidth = value; RaisePropertyChanged(() => WorkAreaWidth); }
        }

        public double WorkAreaHeight
        {
            get { return _WorkAreaHeight; }
            set { _WorkAreaHeight = value; RaisePropertyChanged(() => WorkAreaHeight); }
        }

        /// <summary>DPI scale the layout was computed for (1.5 at 144 DPI).</summary>
        public double CurrentDPI
        {
            get { return _CurrentDPI; }
            set { _CurrentDPI = value; RaisePropertyChanged(() => CurrentDPI); }
        }

        /// <summary>Which settings layout the main window shows.</summary>
        public int HowToShowSetting
        {
            get { return _HowToShowSetting; }
            set { _HowToShowSetting = value; RaisePropertyChanged(() => HowToShowSetting); }
        }

        private bool ReadFlag(string name, int defaultValue)
        {
            return (int)RegeditReadHelper.GetCurrentUserRegValue(KeyPath, name, defaultValue) == 1;
        }

        private void WriteFlag(string name, bool value)
        {
            RegeditReadHelper.SetOrCreateCurrentUser(KeyPath, name, value ? "1" : "0");
        }
    }
}
