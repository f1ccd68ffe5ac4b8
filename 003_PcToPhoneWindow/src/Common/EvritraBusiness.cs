using NLog;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using ZalreFen.Multilanguage;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// The main program's own paths, version, theme and links. What the communication library
    /// shares with the other programs is Communication.Common.EvritraBusiness.
    /// </summary>
    public static class EvritraBusiness
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private const string HelpUrl = "https://www.product-info.example/learn-more";
        private const string AgreementUrl = "https://license.example/license.html";
        private const string PrivacyUrl = "https://privacy.example/products/e2504bb8f1407687.html";

        /// <summary>Brands that have their own icon under Images/Phone.</summary>
        private static readonly string[] IconBrands = { "EVRITRA", "HUAWEI", "VIVO", "OPPO", "XIAOMI", "SAMSUNG", "YIJIA", "MEIZU" };

        /// <summary>
        /// %ProgramData%\Evritra\ZalreFenLite\, shared by the programs of the suite; the installer
        /// opens it to every user.
        /// </summary>
        public static string PathForProgramData()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ZalreFenLite") + Path.DirectorySeparatorChar;
        }

        public static string PathForLog()
        {
            return PathForProgramData() + "logs" + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Folder of the phone records (auto.data) and the key-map files (game.data,
        /// common_&lt;package&gt;.data); ends with a separator.
        /// </summary>
        public static string PathForDeviceInfo()
        {
            return PathForProgramData() + "DeviceInfo" + Path.DirectorySeparatorChar;
        }

        public static void MakeSurePath(string path)
        {
            if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        public static void Initialize()
        {
            MakeSurePath(PathForDeviceInfo());
            Communication.Common.EvritraBusiness.Initialize();
        }

        public static Version GetAppExeVersion()
        {
            return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
        }

        public static string GetAppVersion()
        {
            return GetAppExeVersion().ToString();
        }

        /// <summary>
        /// True when Windows uses its dark theme for the taskbar and the tray.
        /// </summary>
        public static bool IsDeepWindowsTheme()
        {
            return (int)RegeditReadHelper.GetCurrentUserRegValue(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "SystemUsesLightTheme", 0) == 0;
        }

        /// <summary>
        /// Opens 1 the help page, 2 the user agreement, 3 the privacy policy.
        /// </summary>
        public static void OpenUrlOnDefaultbrowser(int type)
        {
            switch (type)
            {
                case 1:
                    OpenUrl(HelpUrl);
                    break;
                case 2:
                    OpenUrl(AgreementUrl);
                    break;
                case 3:
                    OpenUrl(PrivacyUrl);
                    break;
                default:
                    _logger.Warn($"no page {type}");
                    break;
            }
        }

        /// <summary>
        /// Opens the address held by the language string with this key.
        /// </summary>
        public static void OpenUrlOnDefaultbrowser(string languageKey)
        {
            OpenUrl(GlobalClass.GetString(languageKey) as string);
        }

        public static bool IsDesignMode(DependencyObject element)
        {
            return DesignerProperties.GetIsInDesignMode(element);
        }

        /// <summary>
        /// Icon of a phone brand (the ro.product.brand value); other brands get the generic icon.
        /// </summary>
        public static object GetIconPath(string phoneType)
        {
            string name = "Universal";
            foreach (string brand in IconBrands)
            {
                if (!string.IsNullOrEmpty(phoneType) && phoneType.IndexOf(brand, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    name = brand;
                    break;
                }
            }
            return new BitmapImage(new Uri($"pack://application:,,,/Images/Phone/{name}.png"));
        }

        private static void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }
            try
            {
                Process.Start(url);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
    }
}
