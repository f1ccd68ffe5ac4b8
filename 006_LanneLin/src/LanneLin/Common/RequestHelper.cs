/*
 * Checks a web gateway for a newer release of the installed product, fetches its release manifest,
 * downloads the installer into the temp folder, verifies it by size and MD5, then launches it and
 * shuts the app down. CheckLanneLin drives the check: it calls GetUpgradeInfo, which calls
 * CheckWebGateCatch to post the local version and channel read from the registry, and it caches
 * the parsed manifest in the static uinfo for later calls. UpgradeThread downloads asynchronously
 * and reports progress to UpgradeViewModel, while SlientUpgrade downloads on the calling thread;
 * both reuse an earlier download that still verifies. Most errors are logged and turned into null
 * or false rather than thrown.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using LanneLin.Models;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Reflection;
using LanneLin.ViewModels;
using Newtonsoft.Json.Linq;
using NLog;

namespace LanneLin.Common
{
    public class RequestHelper
    {
        public const string SuperName = "ZalreFenLite";

        /// <summary>
        /// Uninstall entry under HKLM whose DisplayVersion GetAppVersion reads as the installed
        /// version.
        /// </summary>
        private const string subkey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ZalreFenLite";
        /// <summary>
        /// HKCU key holding the channel value that is sent to the gateway.
        /// </summary>
        private const string subkey_user = @"SOFTWARE\Evritra\ZalreFenLite";

        /// <summary>
        /// Default gateway endpoint, used when the appSettings key below is absent.
        /// </summary>
        private const string WebGateCatchUrl = "https://updates.example/api/v1/micro/cfg/upgrade";
        // appSettings key that overrides WebGateCatchUrl (ZalreFen.Upgrade.exe.config)
        private const string WebGateCatchUrlKey = "WebGateCatchUrl";

        /// <summary>
        /// Path of the installer downloaded by UpgradeThread; WebClient_DownloadFileCompleted reads
        /// it later from the download callback.
        /// </summary>
        private static string tempFile;
        /// <summary>
        /// Manifest cached by CheckLanneLin; once set it is not fetched again in this process, and
        /// its param is used when launching the installer.
        /// </summary>
        private static UpgradeInfo uinfo;
        private static WebClient webClient;

        /// <summary>
        /// Set before the first launch from the completion handler, so that handler starts the
        /// installer at most once.
        /// </summary>
        static bool install = false;

        static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 获取服务器升级配置文件
        /// </summary>
        private static UpgradeInfo GetUpgradeInfo()
        {
            try
            {
                // The gateway decides whether an update exists; a null result throws on IsNew and
                // lands in the catch below, so this method then returns null as well.
                var webGateCache = CheckWebGateCatch();
                if (!webGateCache.IsNew)
                {
                    _logger.Info("no need update from cache");
                    return null;
                }

                if (webClient == null)
                {
                    webClient = new WebClient();
                }
                var url = webGateCache.Url + "LanneLin.json";
                string result = webClient.DownloadString(url);

                _logger.Info($"get json; uri={url};data={result}");
                // FromJSON returns null on malformed JSON, which CheckLanneLin handles like a
                // failed fetch.
                return UpgradeHelper.FromJSON<UpgradeInfo>(result);
            }
            catch (Exception ex)
            {
                _logger.Error($"GetUpgradeInfo get json error;{ex.Message}; {ex.StackTrace}");
                return null;
            }
        }


        private static WebGateCache CheckWebGateCatch()
        {
            try
            {
                // A WebGateCatchUrl entry in the app config overrides the built-in endpoint.
                string UrlBase = ConfigurationManager.AppSettings[WebGateCatchUrlKey] ?? WebGateCatchUrl;
                //通信开始
                string requestStr = string.Empty;
                JObject webGateRequest = new JObject
                {
                    {"version", GetAppVersion().ToString()},
                    {"channel", GetAppChannel()}
                };
                requestStr = webGateRequest.ToString(Newtonsoft.Json.Formatting.None);

                string responseStr = string.Empty;

                using (WebClient client = new WebClient())
                {
                    _logger.Debug("requst:" + requestStr);
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";

                    // UploadString sends the body as a POST and returns the response text.
                    responseStr = client.UploadString(UrlBase, requestStr);
                    _logger.Debug("response:" + responseStr);
                }

                JObject webGateResponse = JObject.Parse(responseStr);
                // A nonzero err_code logs err_msg when present and yields null; a missing err_code
                // throws and also ends in null through the catch.
                if (webGateResponse["err_code"].Value<int>() != 0)
                {
                    string errormsg = string.Empty;
                    if (webGateResponse["err_msg"] != null)
                    {
                        errormsg = webGateResponse["err_msg"].ToString();
                    }

                    _logger.Error($"json parse error {errormsg}");
                    return null;
                }

                JToken webGateResponseData = webGateResponse["data"];

                // data must be a JSON object carrying new, url and version; any other type yields
                // null, and a missing data field throws and is caught.
                if (webGateResponseData.Type != JTokenType.Object)
                {
                    _logger.Error("json parse error data");
                    return null;
                }

                bool isnew = false;
                string version = string.Empty;
                string server = string.Empty;
                isnew = webGateResponseData["new"].Value<bool>();

                server = webGateResponseData["url"].Value<string>();

                version = webGateResponseData["version"].Value<string>();

                // Normalised so GetUpgradeInfo can append the manifest file name directly.
                if (!server.EndsWith("/"))
                {
                    server = server + "/";
                }
                return new WebGateCache() { IsNew = isnew, Url = server, Version = version };
            }
            catch (Exception ex)
            {
                _logger.Error($"CheckWebGateCatch get json error;{ ex.Message}; {ex.StackTrace}");
            }
            return null;
        }


        /// <summary>
        /// 检查导航版本信息
        /// </summary>
        public static bool CheckLanneLin(out UpgradeInfo upInfo)
        {
            // Assigned first so the out parameter is set even when an exception is caught.
            upInfo = uinfo;
            try
            {
                // Only the first successful fetch goes to the network; later calls reuse the
                // cached manifest.
                if (uinfo == null)
                    uinfo = GetUpgradeInfo();
                upInfo = uinfo;
                // On failure the caller still gets an object whose locversion and version both
                // equal the installed version, so the two compare equal.
                if (uinfo == null)
                {
                    upInfo = new UpgradeInfo();

                    var loc = GetAppVersion();
                    upInfo.locversion = loc.ToString();
                    upInfo.version = loc.ToString();

                    _logger.Info($"CheckLanneLin Get Json Error...");
                    return false;
                }

                //检测版本信息是否更新
                Version loccurrent = GetAppVersion();
                // A version string that Version cannot parse throws here and makes the method
                // return false.
                Version remote = new Version(uinfo.version);

                //更新版本
                upInfo.locversion = loccurrent.ToString();


                // Comparison is per component: local 1.2.10 against remote 1.3.0 gives a negative
                // result, so an update is flagged; an equal or newer local version returns false.
                if (loccurrent.CompareTo(remote) >= 0)
                {
                    _logger.Info($"版本不需要更新 local = {loccurrent} >= {remote}");
                    return false;
                }
                else
                {
                    upInfo.locneedupdate = true;
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Info($"CheckLanneLin error {ex.Message}; {ex.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// 使用UI 模式更新导航
        /// </summary>
        private static void RunFile(string execlient, string param, bool compulsoryupgrading = false)
        {

            // Starts the installer with the manifest's param arguments, then shuts the app down in
            // the finally block even when the process could not be started.
            _logger.Info($"启动进程：{execlient}———");
            try
            {
                Process.Start(execlient, param);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                _logger.Info($"—————————升级结束—————————");
                MainApp.ShutdownWin();
            }
        }

        private static void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage runs from 0 to 100 and is pushed straight into the view model.
            double progress = e.ProgressPercentage;
            UpgradeViewModel.Instance.Progress = progress;
        }

        private static void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Only a file that passes the size and MD5 check is launched; after a failed download
            // the file is missing or mismatched, Tempfile_Check deletes a mismatched one, and
            // nothing runs.
            if (Tempfile_Check(tempFile, uinfo) && !install)
            {
                install = true;
                RunFile(tempFile, uinfo.param, uinfo.compulsoryupgrading);
            }
        }

        public static void UpgradeThread()
        {
            UpgradeInfo upinfo = null;
            if (CheckLanneLin(out upinfo))
            {
                if (!String.IsNullOrEmpty(upinfo.uri))
                {
                    // The installer is saved under the manifest's name in the user's temp folder,
                    // and a copy left from an earlier run is reused if it verifies.
                    tempFile = Path.Combine(Path.GetTempPath(), upinfo.name);
                    _logger.Info($"开始获取url: {upinfo.uri} ");
                    if (!Tempfile_Check(tempFile, upinfo))
                    {
                        // Tempfile_Check already deletes a mismatched file; this also clears one
                        // left behind when the check itself threw.
                        if (File.Exists(tempFile))
                        {
                            File.Delete(tempFile);
                        }

                        webClient = new WebClient();
                        webClient.DownloadProgressChanged += WebClient_DownloadProgressChanged;
                        webClient.DownloadFileCompleted += WebClient_DownloadFileCompleted;
                        // Returns at once; WebClient_DownloadFileCompleted verifies and launches
                        // when the download ends.
                        webClient.DownloadFileAsync(new Uri(upinfo.uri), tempFile);
                        return;
                    }
                    else
                    {

                        // A verified earlier file skips the download, so progress is set to
                        // complete before launching.
                        UpgradeViewModel.Instance.Progress = 100d;
                        RunFile(tempFile, uinfo.param, uinfo.compulsoryupgrading);
                    }
                }
            }
        }

        public static void SlientUpgrade()
        {
            UpgradeInfo upinfo = null;
            if (CheckLanneLin(out upinfo))
            {
                if (!String.IsNullOrEmpty(upinfo.uri))
                {
                    // Local variable, so this path does not change the static tempFile used by the
                    // asynchronous flow.
                    string tempFile = Path.Combine(Path.GetTempPath(), upinfo.name);
                    _logger.Info($"开始获取url: {upinfo.uri} ");
                    if (!Tempfile_Check(tempFile, upinfo))
                    {
                        webClient = new WebClient();
                        // Blocks until the download finishes; a network error propagates to the
                        // caller because nothing here catches it.
                        webClient.DownloadFile(uinfo.uri, tempFile);
                        // A download that fails verification has already been deleted by
                        // Tempfile_Check, so the method stops without launching.
                        if (!Tempfile_Check(tempFile, upinfo))
                        {
                            return;
                        }
                    }
                    RunFile(tempFile, uinfo.param, uinfo.compulsoryupgrading);
                }
            }
        }

        static bool Tempfile_Check(string tempfile, UpgradeInfo upinfo)
        {
            try
            {
                if (!string.IsNullOrEmpty(tempfile) && File.Exists(tempfile))
                {
                    FileInfo fi = new FileInfo(tempfile);
                    // Both size and MD5 must match; GetFileMD5 yields lowercase hex and the string
                    // comparison is case-sensitive, so the manifest's md5 must be lowercase too.
                    if (fi.Length == upinfo.size && upinfo.md5 == UpgradeHelper.GetFileMD5(tempfile))
                    {
                        return true;
                    }
                    else
                    {
                        _logger.Info(
                            $" 文件对比不一致 lsize:{fi.Length} md5:{UpgradeHelper.GetFileMD5(tempfile)} ss:{upinfo.size} smd5:{upinfo.md5}");
                        // A mismatched file is removed so the next attempt downloads afresh.
                        File.Delete(tempfile);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any I/O or hashing error counts as a failed check.
                _logger.Error(ex);
            }

            return false;
        }

        static Version GetAppVersion()
        {
            // Starts as 0.0, which is returned unchanged when neither registry lookup yields a
            // version.
            Version currentVersion = new Version();
            try
            {
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(subkey, false);
                if (registryKey != null)
                {
                    currentVersion = new Version(registryKey.GetValue("DisplayVersion").ToString());
                    registryKey.Close();
                }

                // Major and Minor both 0 means the first lookup found nothing usable, so the
                // 64-bit registry view is tried; a missing key there throws and is logged.
                if (currentVersion.Major == 0 && currentVersion.Minor == 0)
                {
                    registryKey =
                        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                            .OpenSubKey(subkey, false);
                    var value = registryKey.GetValue("DisplayVersion");
                    registryKey.Close();
                    currentVersion = new Version(value.ToString());
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"GetAppExeVersion error {ex.Message}; {ex.StackTrace}");
            }

            return currentVersion;
        }

        static string GetAppChannel()
        {
            // Stays empty when the key or its channel value is absent.
            string currentChannel = "";
            try
            {
                RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(subkey_user, false);
                if (registryKey != null)
                {
                    var value = registryKey.GetValue("channel");
                    registryKey.Close();
                    if (value != null)
                        currentChannel = value.ToString();
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"GetAppChannel error {ex.Message}; {ex.StackTrace}");
            }

            return currentChannel;
        }

        static string GetAppPath()
        {
            // Directory of the running assembly, not of the installed product.
            string location = Assembly.GetExecutingAssembly().Location;
            _logger.Info($"GetAppPath location = {location}");
            return Path.GetDirectoryName(location);
        }
    }
}
