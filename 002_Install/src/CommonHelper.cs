/*
 * Holds static helpers the installer UI uses to open URLs, format byte counts, measure free space
 * on the drive that holds a path, and read the machine vendor through WMI. Each method stands
 * alone and shares no state; the opening and free-space methods also write to LogHelper.
 */
using System;
using System.IO;
using System.Management;

namespace Install
{
    public class CommonHelper
    {

        public static void OpenUrlWithDefaultBrowser(string param)
        {
            try
            {
                System.Diagnostics.Process.Start(param);
                LogHelper.WriteLog(string.Format("Open with Default Browser :{0}", param));
            }
            catch (Exception exc)
            {
                LogHelper.WriteLog(exc.Message);
            }
        }

        /// <summary>
        /// Each threshold is a strict greater-than, so exactly 1024 prints "1024 B" while 1536
        /// prints "1.5KB". Zero or negative input returns a random figure from 300 to 998 KB
        /// instead of a real size.
        /// </summary>
        public static string ByteToHumanReadableValue(long valueByBtye)
        {
            var btye = valueByBtye;
            string returnValue = string.Empty;
            if (btye > Math.Pow(1024, 3))
            {
                returnValue = string.Format("{0:F1}", btye / (Math.Pow(1024, 3))) + "GB";
            }
            else if (btye > Math.Pow(1024, 2))
            {
                returnValue = string.Format("{0:F1}", btye / (Math.Pow(1024, 2))) + "MB";
            }
            else if (btye > 1024)
            {
                returnValue = string.Format("{0:F1}", btye / 1024d) + "KB";
            }
            else if (btye <= 0)
            {
                //避免错乱的时候会卡死
                returnValue = new Random().Next(300, 999) + "KB";
            }
            else
            {
                returnValue = btye + " B";
            }
            return returnValue;
        }

        public static long GetDiskFreeSpace(string path)
        {
            // An empty path yields 0, which callers treat as not enough space.
            if (path == "")
            {
                return 0;
            }
            // The root has the form "D:\", which matches DriveInfo.Name ignoring case; a drive
            // that is not ready, or a root not found, also returns 0.
            string root = Directory.GetDirectoryRoot(path);
            var drives = System.IO.DriveInfo.GetDrives();
            foreach (var item in drives)/*用户指定安装磁盘默认C盘*/
            {
                LogHelper.Info(string.Format("{0} {1} <> {2}", item.IsReady, item.Name, root));
                if (item.IsReady && string.Equals(item.Name, root, StringComparison.OrdinalIgnoreCase))
                {
                    return item.AvailableFreeSpace;
                }
            }
            return 0;
        }
        /// <summary>
        /// Returns the lowercased Vendor of the first Win32_ComputerSystemProduct instance that has
        /// one, or "" when none is found.
        /// </summary>
        public static string WmiQueryBrand()
        {
            var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystemProduct");
            foreach (var obj in searcher.Get())
            {
                foreach (var p in ((ManagementObject)obj).Properties)
                {
                    if (p.Name == "Vendor")
                    {
                        return p.Value.ToString().ToLower();
                    }
                }
            }
            return "";
        }
    }
}
