/*
 * Locates, downloads and registers a codec DLL. CheckIsReady looks first in the working directory
 * and then in a lib folder under the program-data path. When the DLL is found in the lib folder,
 * it loads the DLL and appends that folder to the process PATH. SynDownloadAndRegistDll does the
 * same for an existing file; otherwise it downloads the DLL to a temporary name, moves it into
 * place, loads it, updates PATH and notifies a tray window. The Instance singleton shares the
 * IsReady and IsDownloading flags between callers.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using PcToPhoneWindow.Common;

namespace PcToPhoneWindow
{
    public class CodecHelper
    {
        private static CodecHelper _instance;

        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private bool isReady; 

        /// <summary>
        /// Win32 call that changes the environment block of this process only.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetEnvironmentVariable", SetLastError = true)]
        private static extern bool SetEnvironmentVariable(string lpName, string lpValue);

        public static CodecHelper Instance
        {
            get
            {
                if(_instance == null )
                {
                    _instance = new CodecHelper();
                }
                return _instance;
            }

        }

        public bool IsReady { get => isReady; set => isReady = value; }

        /// <summary>
        /// 是否正在下载
        /// </summary>
        public bool IsDownloading { get; set; }

        /// <summary>
        /// Returns the lib folder with a trailing backslash so file names can be appended directly.
        /// </summary>
        static string getprogramdatapath()
        { 
            return Communication.Common.EvritraBusiness.PathForProgramData() + "lib\\";
        }
        /// <summary>
        /// Marks the codec ready if the DLL is in the working directory, without loading it, or in
        /// the lib folder, loading it and extending PATH. Otherwise it marks the codec not ready
        /// and returns false.
        /// </summary>
        public bool CheckIsReady()
        {
            //下载到当前路径
            if (System.IO.File.Exists("avcodec-58.dll"))
            {
                isReady = true;
                return true;
            }
            else
            {
                //下载到客户端路径
                string path = CodecHelper.getprogramdatapath() + "avcodec-58.dll";
                if (System.IO.File.Exists(path))
                {
                    isReady = true;

                    // The handle is only logged; a zero value shows a failed load.
                    IntPtr ret = WraperAPI.LoadLibrary(path);
                    _logger.Debug(string.Format("load {0} = {1}", path, ret.ToString("X")));

                    AddEnvironment(CodecHelper.getprogramdatapath());

                    return true;
                }
                else
                {
                    _logger.Debug(string.Format("not find  {0} ",  path));
                    isReady = false;

                    return false;

                }
            }
        }

        public static bool RegisterEnvironment()
        {
          return  AddEnvironment(CodecHelper.getprogramdatapath());
        }
        /// <summary>
        /// Appends the folder to the current PATH after a semicolon and returns whether
        /// SetEnvironmentVariable succeeded. Exceptions are logged and reported as false.
        /// </summary>
        static bool AddEnvironment(string programdatapath)
        {
            try
            {
                string paths = System.Environment.GetEnvironmentVariable("PATH") + ";" + programdatapath;
                bool isok = CodecHelper.SetEnvironmentVariable("PATH", paths);
                _logger.Debug(string.Format("environment {0} \"path\" {1}", isok, paths));
                return isok;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }

        }
        /// <summary>
        /// Returns false at once while another download is in progress. The flag is cleared in
        /// finally on every exit, including early returns.
        /// </summary>
        public bool SynDownloadAndRegistDll()
        {
            bool isok = false;
            if (IsDownloading)
            {
                _logger.Info("cod in downloading");
                return false;
            }
            try
            {
                IsDownloading = true;

                string url = "https://codec-cdn.example/codec/20191210/avcodec-58.dll";
                string datapath = CodecHelper.getprogramdatapath();
                Communication.Common.EvritraBusiness.MakeSurePath(datapath);

                string dllpath = datapath + "avcodec-58.dll";
                // An existing DLL skips the download. If the PATH update fails, this returns false
                // and leaves isReady true.
                if (File.Exists(dllpath))
                {
                    isReady = true;
                    if (!AddEnvironment(datapath))
                    {

                        return false;
                    }
                    WraperAPI.LoadLibrary(dllpath);
                    _logger.Info("codec has exist");
                    return true;
                }
                // Downloading to a .tmp name keeps a partial file from appearing under the final
                // name. Any temp file left by an earlier attempt is removed first.
                string filepathtemp = dllpath + ".tmp";
                System.IO.File.Delete(filepathtemp);

                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadFile(url, filepathtemp);
                    }
                }
                catch (WebException ex)
                {
                    _logger.Error(ex);
                    return false;
                }
                if (File.Exists(filepathtemp))
                {
                    // An existing DLL is removed before the move because File.Move fails when the
                    // target exists.
                    File.Delete(dllpath);
                    File.Move(filepathtemp, dllpath);
                    WraperAPI.LoadLibrary(dllpath);
                    Common.BigDataMethod.reportEvent("AW1016");
                }

                isok = AddEnvironment(datapath);
                // Looks up a top-level window by class and title and, when it exists, posts it a
                // fixed message with zero parameters.
                IntPtr window = WraperAPI.FindWindow("EvritraTray", "EvritraTray");
                if (window != IntPtr.Zero)
                {
                    WraperAPI.PostMessage(window, 3023, (IntPtr)0, (IntPtr)0);
                }

                // Readiness follows the PATH update result, not the download itself.
                isReady = isok;
                return isok;

            }
            catch (Exception ex1)
            {
                _logger.Error(ex1);
                // isok is still false unless AddEnvironment succeeded before the exception.
                return isok;
            }
            finally
            {
                IsDownloading = false;
            }
        }
    }
}
