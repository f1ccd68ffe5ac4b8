/*
 * Static helpers that open a URL or file through the shell, format a byte count as a short size
 * string, and read the free space of the drive holding a path. A failed launch is logged and
 * swallowed rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Uninstall
{
    /// <summary>
    /// 一些固定方法
    /// </summary>
    public class CommonHelper
    {
        /// <summary>
        /// 打开默认的浏览器,跳转到指定页面
        /// </summary>
        /// <param name="param"></param>
        public static void OpenUrlWithDefaultBrowser(string param)
        {
            // Process.Start with a URL string hands it to the shell, which opens the registered
            // default browser; any exception is passed to MyLog.Error and does not reach the
            // caller.
            try
            {
                System.Diagnostics.Process.Start(param);
            }
            catch (Exception e)
            {
                MyLog.Error(e);
            }
        }

        /// <summary>
        /// 将Bytes转换为可读的文本，这里直接为我的真实需求返回Length转换的值
        /// </summary>
        /// <param name="valueByBtye"></param>
        /// <returns></returns>
        public static string ByteToHumanReadableValue(long valueByBtye)
        {
            long bytes = valueByBtye;
            String hrSize = string.Empty;
            // Thresholds use strict greater-than, so exactly 1024 bytes falls through to "1024 B"
            // and exactly 1 MB shows as "1024.0KB"; 1536 bytes gives "1.5KB".
            if (bytes > 1024 * 1024 * 1024)
            {
                hrSize = string.Format("{0:F1}", (double)bytes / 1073741824) + "GB";
            }
            else if (bytes > 1024 * 1024)
            {
                hrSize = string.Format("{0:F1}", (double)bytes / 1048576) + "MB";
            }
            else if (bytes > 1024)
            {
                hrSize = string.Format("{0:F1}", (double)bytes / 1024) + "KB";
            }
            else if (bytes <= 0)
            {
                // Zero or negative sizes yield a random value from 300 to 998 KB, because Next
                // excludes its upper bound.
                hrSize = new Random().Next(300, 999) + "KB";
            }
            else
            {
                hrSize = bytes + " B";
            }
            return hrSize;
        }

        /// <summary>
        /// 获取硬盘剩余容量
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static long GetDiskFreeSpace(string path)
        {
            // Only the empty string is short-circuited to 0.
            if (path == "")
            {
                return 0;
            }

            // The result comes from the ready drive whose Name equals this root; drives that are
            // not ready are skipped, and no match returns 0.
            string pathRoot = System.IO.Directory.GetDirectoryRoot(path);
            DriveInfo[] dirs = DriveInfo.GetDrives();
            foreach (DriveInfo dir in dirs)
            {
                if (dir.IsReady)
                {
                    if (dir.Name == pathRoot)
                    {
                        return dir.AvailableFreeSpace;
                    }
                }
            }
            return 0;
        }
    }
}
