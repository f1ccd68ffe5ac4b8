/*
 * Shared helpers for the upgrade flow: Newtonsoft.Json wrappers that turn objects into JSON and
 * back, and a file hash used to verify downloaded installers. FromJSON logs parse errors and
 * returns the type's default (null for classes) instead of throwing, and ToJSON maps a null object
 * to null.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Text;
using LanneLin.ViewModels;
using Newtonsoft.Json;
using NLog;

namespace LanneLin.Common
{
    using System.Security.Cryptography;

    public class UpgradeHelper
    {
        static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        public static string ToJSON(object o)
        {
            if (o == null) return null;
            return JsonConvert.SerializeObject(o);
        }

        public static T FromJSON<T>(string input)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(input);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return default(T);
        }

        /// <summary>
        /// 获取MD5
        /// </summary>
        /// <param name="filepath">文件路径</param>
        public static string GetFileMD5(string filepath)
        {
            StringBuilder sb = new StringBuilder();
            using (MD5 md5 = MD5.Create())
            {
                using (FileStream fileStream = File.OpenRead(filepath))
                {
                    // Each of the 16 hash bytes becomes two lowercase hex digits, giving a
                    // 32-character string; a missing file throws from File.OpenRead.
                    foreach (byte b in md5.ComputeHash(fileStream))
                    {
                        sb.Append(b.ToString("x2"));
                    }

                    return sb.ToString();
                }
            }
        }
    }
}
