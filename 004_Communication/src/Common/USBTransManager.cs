/*
 * Coordinates file transfers between this PC and connected phones, keeping one shared queue of
 * TransferInfo entries and starting a new transfer only when the queue reports none running.
 * StartTransPack registers a package and hands it to the adb push or pull path; a multi-file
 * package is replaced in the queue by one entry per inner file, and each finished or failed entry
 * is unregistered before the next one is picked, so the queue drains one item at a time. The
 * MediaDevice-based StartTransToPC and StartTransToPhone follow the same pattern through
 * DoFinishTask, while the adb paths chain through DoFinishTaskForADB and the wrapper callbacks.
 * The bluetooth region handles incoming requests, block-by-block data, accept, reject, cancel and
 * finish messages against the same queue. The singleton is created lazily, and Initialize has to
 * run before SendHello or the accept, reject and cancel sends, because it sets the transfer
 * context they call.
 */
using Communication.BlueTooth;
using Communication.MediaDevices;
using Communication.Model;
using Communication.USBDevice;
using Communication.Wifi;
using DotNetty.Buffers;
using MediaDevices;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Communication.Common
{
    /// <summary>
    /// Singleton; every caller reaches the same instance and the same queue through the static
    /// Instance and Queue properties.
    /// </summary>
    internal class USBTransManager
    {
        /// <summary>
        /// Private so that instances come only from the lazy creation in Queue or Instance.
        /// </summary>
        private USBTransManager()
        {
        }

        /// <summary>
        /// Created by whichever of Queue or Instance is read first; the check-and-create in both
        /// getters has no lock around it.
        /// </summary>
        private static USBTransManager _instance;

        /// <summary>
        /// Static shortcut to the singleton's queue, so Queue used in static-looking calls and
        /// _queue used inside instance methods are the same object.
        /// </summary>
        public static USBTransQueue Queue
        {
            get
            {
                if (_instance == null) _instance = new USBTransManager();
                return _instance._queue;
            }
        }

        public static USBTransManager Instance
        {
            get
            {
                if (_instance == null) _instance = new USBTransManager();
                return _instance;
            }
        }

        /// <summary>
        /// 接收到请求
        /// </summary>
        public event Action<TransferInfo> ReceivedTransRequest;

        /// <summary>
        /// 接收到取消
        /// </summary>
        public event Action<TransferInfo> ReceivedTransCancel;

        /// <summary>
        /// Picks the transfer context from the application mode: QuickTrans and ScreenCopy each get
        /// their own context, and any other mode leaves transContext null. Then reads the
        /// "logdetail" setting.
        /// </summary>
        public void Initialize()
        {
            _logger.Info(" usb transmanager init");
            if (EvritraBusiness.AppModel == EMApplicationMode.QuickTrans) 
                transContext = new TransMngQuickPost();
            else if (EvritraBusiness.AppModel == EMApplicationMode.ScreenCopy) transContext = new TransMngScreenCopy();
            string v = string.Empty;
            // IsLogDetail becomes true only when the stored value is exactly "1"; when the key is
            // absent the static keeps its earlier value, false unless set before.
            if (EvritraBusiness.LocalConfigTryGet("logdetail", out v))
                IsLogDetail = (v == "1");
        }

        /// <summary>
        /// The one queue all methods here share. The code treats TransingNum &lt; 1 as "nothing
        /// running" before it picks an entry, and Count and WillTransingNum as "something left to
        /// start".
        /// </summary>
        private USBTransQueue _queue = new USBTransQueue();

        /// <summary>
        /// 当前传输请求
        /// </summary>
        ITransContext transContext = null;

        /// <summary>
        /// 当前会话
        /// </summary>
        string sessionId = string.Empty;

        /// <summary>
        /// 最后连接的目标设备
        /// </summary>
        public string lastTargetDevice;

        /// <summary>
        /// Returned as-is by IsKeepP2PAlive; public, so other code can set it.
        /// </summary>
        public bool p2pAlive = false;

        /// <summary>
        /// 会话开始
        /// </summary>
        internal void SessionCreateNew()
        {
            // Each call replaces the id; SessionId returns the empty string until this has run
            // once.
            sessionId = EvritraBusiness.GenerateShortUuid();
            _logger.Info("Create session id " + sessionId);
        }

        /// <summary>
        /// 会话标志
        /// </summary>
        public string SessionId
        {
            get { return sessionId; }
        }

        /// <summary>
        /// 触发移除设备事件
        /// </summary>
        private void TransManager_OnSearchedEndPoint(ShareEndUser user, bool add)
        {
            if (!add)
            {
                RemoveUser(user);
            }
        }

        /// <summary>
        /// 释放所有设备
        /// </summary>
        internal void DisposeAllDevice(ShareEndUser device)
        {
            // A null device is allowed and only skips the log line; the queue is cleared in either
            // case.
            if (device != null)
                _logger.Info(string.Format("释放所有连接 {0} {1} {2}", device, device.ConntionState, device.UserState));
            Queue.ClearAll();
        }

        /// <summary>
        /// One-shot guard so Wrap_TransProcessChanged calls Cancel on the adb wrapper once per
        /// cancelled transfer; it is reset to false when each adb push or pull starts and when the
        /// progress handler catches an exception.
        /// </summary>
        bool IsCancel = false;

        /// <summary>
        /// Queues one package for an end user and tries to start it. A package already in the
        /// user's list in WillTransmit or Transmitting state is not queued twice; the check is
        /// skipped when enduser or its list is null.
        /// </summary>
        internal void StartTransPack(PackageBase package, ShareEndUser enduser, EmEndType type)
        {
            _logger.Info(string.Format(" USB 准备数据发送...  Type =  {0}  Name = {1}", type, package.Name));
            if (enduser != null && enduser.TransmissionList != null)
            {
                if (enduser.TransmissionList.Any(t => 
                     t.Package == package && 
                    (t.TranState == EmTransState.WillTransmit || t.TranState == EmTransState.Transmitting)))
                {
                    _logger.Info("传输的数据已经存在, 不需要再次传输");
                    return;
                }
            }
          
            var info = new TransferInfo()
            {
                EndUser = enduser,
                Package = package,
                TranState = EmTransState.WillTransmit,
                StartTime = DateTime.Now,
            };

            // Phone means the file goes to the phone (Send); Pc means it comes to this PC
            // (Receive). Any other end type leaves TransDir at its default.
            if (type == EmEndType.Phone)
            {
                info.TransDir = EmTransDir.Send;
            }
            else if (type == EmEndType.Pc)
            {
                info.TransDir = EmTransDir.Receive;
            }

            // The entry is added both to the user's own list (for display and duplicate checks)
            // and to the shared queue keyed by user name and package name.
            enduser.AddTrans(info);

            Queue.Register(info.EndUser.UserName, info.Package.Name, info);

            _logger.Info(string.Format(" USB  当前传输的数量 {0} / {1}", _queue.TransingNum, _queue.Count));

            // The multi-file expansion runs only when the queue reports exactly one transfer in
            // progress after this registration; DoMultiFileTask returns at once for anything that
            // is not a PacketMultiFile.
            if (_queue.TransingNum == 1)
            {
                DoMultiFileTask(enduser, info, type);
            }
            
            // The start methods themselves recheck TransingNum and pick from the queue, so the
            // entry started may be an earlier one rather than this package.
            if (type == EmEndType.Phone)
            {
                StartTransToPhoneForADB(enduser);
            }
            else if (type == EmEndType.Pc)
            {
                StartTransToPCForADB(enduser);
            }
        }

        /// <summary>
        /// Replaces a multi-file entry with one entry per inner file: the container is marked
        /// Finish, reported to the user and unregistered, then each inner file is registered with a
        /// direction of Receive for Pc and Send for every other type. Exceptions are logged and
        /// swallowed, and inner entries registered before a failure stay queued.
        /// </summary>
        internal void DoMultiFileTask(ShareEndUser enduser, TransferInfo info, EmEndType type)
        {
            try
            {
                _logger.Info(" ===================  DoMultiFileTask ============= ");

                var mutifile = info.Package as PacketMultiFile;

                if (mutifile == null)
                {
                    _logger.Info(" ====  DoMultiFileTask return ====");
                    return;
                }

                _logger.Info(" ====  DoMultiFileTask start ==== ");

                // If the container is no longer in the queue, its finish step is skipped but the
                // inner files are still registered.
                var find = _queue.Find(info.TransId);

                if(find != null)
                {
                    find.TranState = EmTransState.Finish;
                    find.FinishTime = DateTime.Now;

                    find.EndUser.TransFinish(find);

                    find.EndUser.UpdateIconState();

                    _queue.UnRegister(info.TransId);
                }


                var files = mutifile.InnerFiles;

                foreach (var file in files)
                {
                    var transfile = new TransferInfo()
                    {
                        EndUser = enduser,
                        Package = file,
                        TranState = EmTransState.WillTransmit,
                        StartTime = DateTime.Now,
                        TransDir = type == EmEndType.Pc ? EmTransDir.Receive : EmTransDir.Send,
                    };

                    enduser.AddTrans(transfile);

                    Queue.Register(transfile.EndUser.UserName, transfile.Package.Name, transfile);

                    _logger.Info(string.Format(" USB  当前传输的数量 {0} / {1}  Name = {2} ,  OriginalPath = {3} , DestinationPath =  {4}", _queue.TransingNum, _queue.Count,transfile.Package.Name, file.OriginalPath , file.DestinationPath));
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Finds the connected media device whose name equals the end user's UserName, comparing
        /// against FriendlyName, or against Description when FriendlyName is the empty string. For
        /// example FriendlyName "" with Description "Pixel" is compared as "Pixel". Returns the
        /// first match, or null when none matches.
        /// </summary>
        internal MediaDevice GetCurrentDevice(TransferInfo info)
        {
            MediaDevice mdevice = null;

            System.Collections.Generic.IEnumerable<MediaDevice> devices = MediaDevice.GetDevices();

            foreach (var md in devices)
            {
                _logger.Info("UserName = " + info.EndUser.UserName + ", FriendlyName = " + md.FriendlyName +"  Description = "+ md.Description);

                if (info.EndUser.UserName.Equals("".Equals(md.FriendlyName) ? md.Description : md.FriendlyName))
                {
                    return md;
                }
            }

            return mdevice;
        }


        /// <summary>
        /// 开始传输到 PC 端
        /// </summary>
        internal async void StartTransToPC(ShareEndUser enduser)
        {
            _logger.Info(string.Format(" ====  StartTransToPC ==== count = {0}", _queue.TransingNum));

            if (_queue.TransingNum < 1)
            {
                var info = _queue.PickNextTrans();

                if (info != null)
                {
                    try
                    {
                        MediaDevice mdevice = null;

                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            mdevice = GetCurrentDevice(info);
                        });

                        await Task.Run(() =>
                        {
                            // With no matching device the work ends here, and the picked entry
                            // stays in the queue in its current state.
                            if (mdevice == null)
                            {
                                _logger.Error("=== StartTransToPC  mdevice is Null ===");
                                return;
                            }

                            string GUID = "";
                            bool isMultiTask = false;

                            if (info.Package is PacketFile)
                            {
                                var package = info.Package as PacketFile;

                                var sourcePath = package.OriginalPath;
                                var uploadPath = package.DestinationPath;
                                // Empty and null icons both get the default image path.
                                if ("".Equals(package.ICO)|| package.ICO == null)
                                {
                                    package.ICO = "\\Images\\file.png";
                                }

                                _logger.Info(" == 单个任务 StartTransToPC    ICON =  "+ package.ICO + " === sourcePath = " + sourcePath + ", uploadPath = " + uploadPath);

                                // Connects only when needed; DownloadFile receives the
                                // TransferInfo along with the two paths.
                                if (!mdevice.IsConnected)
                                    mdevice.Connect(MediaDeviceAccess.Default, MediaDeviceShare.Default);

                                mdevice.DownloadFile(sourcePath, uploadPath, info);
                                GUID = info.TransId;
                                isMultiTask = false;
                            }
                            else if (info.Package is PacketMultiFile)
                            {
                                _logger.Info(" == 多个任务 StartTransToPC  ==");

                                // The container is finished and unregistered before its inner
                                // files are registered, so the queue count DoFinishTask sees does
                                // not yet include them; with nothing else queued, it fires the
                                // status event and logs that all transfers are complete.
                                DoFinishTask(info.TransId, enduser);

                                var package = info.Package as PacketMultiFile;

                                var innerfiles = package.InnerFiles;
                                foreach (var file in innerfiles)
                                {
                                    var transfile = new TransferInfo()
                                    {
                                        EndUser = enduser,
                                        Package = file,
                                        TranState = EmTransState.WillTransmit,
                                        StartTime = DateTime.Now,
                                        TransDir = EmTransDir.Receive,
                                    };

                                    enduser.AddTrans(transfile);

                                    // GUID keeps the first inner file's id, so the DoFinishTask
                                    // call below starts the chain without removing anything.
                                    if ("".Equals(GUID)) GUID = transfile.TransId;

                                    Queue.Register(transfile.EndUser.UserName, transfile.Package.Name, transfile);

                                    _logger.Info(string.Format(" USB  == 多个任务注册== 当前传输的数量 {0} / {1}  Name = {2} ,  OriginalPath = {3} , DestinationPath =  {4}", Queue.TransingNum, Queue.Count, transfile.Package.Name, file.OriginalPath, file.DestinationPath));
                                }

                                isMultiTask = true;
                            }

                            // For a single file the entry is finished and removed (remove is
                            // !isMultiTask); for a multi-file package only the next transfer is
                            // started. Nothing is finished when the entry was cancelled during the
                            // copy.
                            if (info.TranState != EmTransState.Cancel)
                                DoFinishTask(GUID, enduser, !isMultiTask);
                        });
                    }
                    catch (Exception err)
                    {
                        // A failed entry is marked FileError and dropped, then this method calls
                        // itself to start the next waiting entry, if any.
                        info.TranState = EmTransState.FileError;

                        _queue.UnRegister(info.TransId);

                        if (_queue.WillTransingNum > 0)
                        {
                            _logger.Info(" exception > 开始传输任务到 PC");
                            StartTransToPC(enduser);
                        }

                        _logger.Error(err);
                    }
                }
            }

        }

        /// <summary>
        /// 开始传输到 Phone 端
        /// </summary>
        internal async void StartTransToPhone(ShareEndUser enduser)
        {
            _logger.Info(string.Format(" ====  StartTransToPhone ==== count = {0}", _queue.TransingNum));

            if (_queue.TransingNum < 1)
            {
                var info = _queue.PickNextTrans();

                if (info != null)
                {
                    try
                    {
                        MediaDevice mdevice = null;


                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            mdevice = GetCurrentDevice(info);
                        });

                        await Task.Run(() =>
                        {
                            if (mdevice == null)
                            {
                                _logger.Error("=== StartTransToPhone  mdevice is Null ===");
                                return;
                            }

                            string GUID = "";
                            bool isMultiTask = false;

                            if (info.Package is PacketFile)
                            {
                                var package = info.Package as PacketFile;

                                var sourcePath = package.OriginalPath;
                                var uploadPath = package.DestinationPath;

                                _logger.Info(" == 单个任务 StartTransToPhone === sourcePath = " + sourcePath + ", uploadPath = " + uploadPath);

                                if (!mdevice.IsConnected)
                                    mdevice.Connect(MediaDeviceAccess.Default, MediaDeviceShare.Default);

                                // An existing file on the phone is not overwritten: getNewPath
                                // picks a free "name(n).ext" and the package name is updated so
                                // the user sees the name actually written.
                                if (mdevice.FileExists(uploadPath))
                                {
                                    _logger.Info(" == file is  Exists ");
                                    uploadPath = getNewPath(mdevice, uploadPath);

                                    info.Package.Name = Path.GetFileName(uploadPath);
                                }
                                _logger.Info(" == new Path = " + uploadPath + " ");

                                mdevice.UploadFile(sourcePath, uploadPath, info);
                                GUID = info.TransId;
                                isMultiTask = false;
                            }
                            else if (info.Package is PacketMultiFile)
                            {
                                _logger.Info(" == 多个任务 StartTransToPhone  ==");

                                // Same order as the PC variant: the container is finished first,
                                // then the inner files are registered, then the chain continues
                                // from the first inner id.
                                DoFinishTask(info.TransId, enduser);

                                var package = info.Package as PacketMultiFile;

                                var innerfiles = package.InnerFiles;
                                foreach (var file in innerfiles)
                                {
                                    var transfile = new TransferInfo()
                                    {
                                        EndUser = enduser,
                                        Package = file,
                                        TransDir = EmTransDir.Send,
                                        TranState = EmTransState.WillTransmit,
                                        StartTime = DateTime.Now,
                                    };

                                    enduser.AddTrans(transfile);

                                    if ("".Equals(GUID)) GUID = transfile.TransId;
                                    Queue.Register(transfile.EndUser.UserName, transfile.Package.Name, transfile);

                                    _logger.Info(string.Format(" USB ==多个任务注册== 当前传输的数量 {0} / {1}  Name = {2} ,  OriginalPath = {3} , DestinationPath =  {4}", Queue.TransingNum, Queue.Count, transfile.Package.Name, file.OriginalPath, file.DestinationPath));
                                }

                                isMultiTask = true;
                            }

                            DoFinishTask(GUID, enduser, !isMultiTask);
                        });
                    }
                    catch (Exception err)
                    {
                        info.TranState = EmTransState.FileError;

                        _queue.UnRegister(info.TransId);

                        if (_queue.WillTransingNum > 0)
                        {
                            _logger.Info(" exception > 开始传输任务到 Phone");
                            StartTransToPhone(enduser);
                        }
                        _logger.Error(err);
                    }
                }
            }

        }

        /// <summary>
        /// Runs a command through cmd /c with no window, waits for it to exit and returns only its
        /// standard output text.
        /// </summary>
        private string RunResult(string command)
        {
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo.FileName = "cmd.exe";
            p.StartInfo.Arguments = "/c " + command;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
    
            p.WaitForExit();
            return p.StandardOutput.ReadToEnd();
        }

        /// <summary>
        /// Runs the adb executable by its bare name with the given argument string, waits for it to
        /// exit and returns only its standard output text.
        /// </summary>
        private string RunAdb(string arguments)
        {
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo.FileName = "adb";
            p.StartInfo.Arguments = arguments;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();

            p.WaitForExit();
            return p.StandardOutput.ReadToEnd();
        }

        /// <summary>
        /// Wraps a value in single quotes for a POSIX shell; each embedded quote becomes '\''
        /// (close, escaped quote, reopen). For example it's becomes 'it'\''s'.
        /// </summary>
        private static string QuoteShellArgument(string value)
        {
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Quotes one value for a Windows process command line: backslashes are counted and, before
        /// a double quote, written twice plus one; before any other character they are written
        /// as-is; trailing backslashes are doubled before the closing quote. For example a\"b
        /// becomes "a\\\"b" and c:\dir\ becomes "c:\dir\\".
        /// </summary>
        internal static string QuoteProcessArgument(string value)
        {
            var sb = new System.Text.StringBuilder("\"");
            int backslashes = 0;
            foreach (var c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Picks a free name on the phone by counting matching entries through adb. The pattern is
        /// the directory, the base name with spaces removed, a glob star and the extension, for
        /// example '/sdcard/Download/ab'*'.txt' for /sdcard/Download/a b.txt. If the count printed
        /// is 2, the result is a b(2).txt; a count of 0, empty output or any exception returns the
        /// input unchanged.
        /// </summary>
        private string getNewPathForADB(string filefullname,string seria)
        {

            var filename = Path.GetFileName(filefullname);
            var filenameNoEx = Path.GetFileNameWithoutExtension(filefullname);
            var fileNameFormat = Path.GetFileNameWithoutExtension(filefullname);
            var fileEx = Path.GetExtension(filefullname);
            try
            {
                var desktopPath = Path.GetDirectoryName(filefullname).Replace("\\", "/");

                // Only the star stays outside the single quotes, so the device shell expands it
                // while spaces and quotes in the path stay literal.
                var desktopString = QuoteShellArgument(desktopPath + "/" + fileNameFormat.Replace(" ","")) + "*" + QuoteShellArgument(fileEx);

                // The whole shell pipeline is one quoted process argument, so adb hands it to the
                // device shell as a single command; the serial selects the device.
                var arguments = "-s " + QuoteProcessArgument(seria) + " shell " + QuoteProcessArgument(" ls -all " + desktopString + " | wc -l");

                _logger.Info("getNewPathForADB  > command = adb " + arguments);

                var adbRes = RunAdb(arguments);
    
                _logger.Info(" getNewPathForADB > adbRes = " + adbRes);

                if (!"".Equals(adbRes))
                {
                    // int.Parse accepts the trailing newline wc prints; output that is not a
                    // number throws and falls through to the catch, which returns the original
                    // name.
                    var fileCount = int.Parse(adbRes);
                    _logger.Info(string.Format(" getNewPathForADB > fileCount = {0}", fileCount));

                    if (fileCount == 0)
                    {
                        return filefullname;
                    }

                    filenameNoEx = fileNameFormat + "(" + fileCount.ToString() + ")" + fileEx;

                    // Path.Combine and GetDirectoryName turn the forward slashes into backslashes,
                    // which is why the caller replaces them again before pushing.
                    var path = Path.Combine(Path.GetDirectoryName(filefullname), filenameNoEx);

                    return path;
                }

                return filefullname;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return filefullname;
        }

        /// <summary>
        /// 开始传输到 Phone 端
        /// </summary>
        internal void StartTransToPhoneForADB(ShareEndUser enduser)
        {
            _logger.Info(string.Format(" ====  StartTransToPhoneForADB ==== count = {0}", _queue.TransingNum));

            if (_queue.TransingNum < 1)
            {
                var info = _queue.PickNextTrans();

                if (info != null)
                {
                    _queue.SetStarted(info.TransId);
                    try
                    {
                        Task.Run(() =>
                        {
                            string GUID = "";
                            bool isMultiTask = false;

                            if (info.Package is PacketFile)
                            {
                                // The wrapper carries the TransferInfo as its user data, which is
                                // how each Wrap_ handler finds the entry it reports on.
                                USBAdbTransWrap wrap = new USBAdbTransWrap(info.EndUser.DeviceId,info);
                                wrap.TransProcessChanged += Wrap_TransProcessChanged;
                                wrap.TransProcessFinish += Wrap_TransProcessFinish;
                                wrap.TransProcessError += Wrap_TransProcessError;

                                var package = info.Package as PacketFile;

                                var sourcePath = package.OriginalPath;
                                var uploadPath = package.DestinationPath;

                                _logger.Info(" == 单个任务 StartTransToPhoneForADB === sourcePath = " + sourcePath + ", uploadPath = " + uploadPath);
                               


                                // SavePath keeps the requested destination, while the pushed path
                                // may get a "(n)" suffix from getNewPathForADB.
                                info.SavePath = uploadPath;
                                info.TranState = EmTransState.WillTransmit;

                               


                                // The device serial comes from the end user's DeviceId; the name
                                // is shown with the suffix so the user sees the file actually
                                // written.
                                uploadPath = getNewPathForADB(uploadPath.Replace("\\","/"), info.EndUser.DeviceId);

                                info.Package.Name =  Path.GetFileName(uploadPath);

                                uploadPath = uploadPath.Replace("\\", "/");
                                _logger.Info(" == new Path = " + uploadPath + " info.Package.Name = "+ info.Package.Name);
                               

                                wrap.Push(sourcePath, uploadPath);
                                // Cleared for the new transfer so a later cancel can call the
                                // wrapper once.
                                IsCancel = false;
                                info.StartTime = DateTime.Now;
                                GUID = info.TransId;
                                isMultiTask = false;
                            }
                            else if (info.Package is PacketMultiFile)
                            {
                                _logger.Info(" == 多个任务 StartTransToPhone  ==");

                                // The container is finished and unregistered first, then its inner
                                // files are queued, and the recursive call starts the first of
                                // them, since the adb path has no separate chaining step here.
                                DoFinishTaskForADB(info.TransId, enduser);

                                var package = info.Package as PacketMultiFile;

                                var innerfiles = package.InnerFiles;
                                foreach (var file in innerfiles)
                                {
                                    var transfile = new TransferInfo()
                                    {
                                        EndUser = enduser,
                                        Package = file,
                                        TransDir = EmTransDir.Send,
                                        TranState = EmTransState.WillTransmit,
                                        StartTime = DateTime.Now,
                                    };

                                    enduser.AddTrans(transfile);

                                    if ("".Equals(GUID)) GUID = transfile.TransId;
                                    Queue.Register(transfile.EndUser.UserName, transfile.Package.Name, transfile);

                                    _logger.Info(string.Format(" USB ==多个任务注册== 当前传输的数量 {0} / {1}  Name = {2} ,  OriginalPath = {3} , DestinationPath =  {4}", Queue.TransingNum, Queue.Count, transfile.Package.Name, file.OriginalPath, file.DestinationPath));
                                }

                                isMultiTask = true;

                                StartTransToPhoneForADB(enduser);
                            }

                           
                        });
                    }
                    catch (Exception err)
                    {
                        info.TranState = EmTransState.FileError;

                        _queue.UnRegister(info.TransId);

                        if (_queue.WillTransingNum > 0)
                        {
                            _logger.Info(" exception > 开始传输任务到 Phone");
                            StartTransToPhoneForADB(enduser);
                        }
                        _logger.Error(err);
                    }
                }
            }

        }
 

        /// <summary>
        /// 开始传输到 PC 端
        /// </summary>
        internal void StartTransToPCForADB(ShareEndUser enduser)
        {
            _logger.Info(string.Format(" ====  StartTransToPCForADB ==== count = {0}", _queue.TransingNum));

            if (_queue.TransingNum < 1)
            {
                var info = _queue.PickNextTrans();

                if (info != null)
                {
                    _queue.SetStarted(info.TransId);
                    try
                    {
                        Task.Run(() =>
                        {
                            USBAdbTransWrap wrap = new USBAdbTransWrap(info.EndUser.DeviceId,info);
                            wrap.TransProcessChanged += Wrap_TransProcessChanged;
                            wrap.TransProcessFinish += Wrap_TransProcessFinish;
                            wrap.TransProcessError += Wrap_TransProcessError;

                            string GUID = "";
                            bool isMultiTask = false;

                            if (info.Package is PacketFile)
                            {
                                var package = info.Package as PacketFile;

                                var sourcePath = package.OriginalPath;
                                var uploadPath = package.DestinationPath;
                                if ("".Equals(package.ICO) || package.ICO == null)
                                {
                                    package.ICO = "\\Images\\file.png";
                                }

                                _logger.Info(" == 单个任务 StartTransToPCForADB    ICON =  " + package.ICO + " === sourcePath = " + sourcePath + ", uploadPath = " + uploadPath);

                                info.SavePath = uploadPath;
                                info.TranState = EmTransState.WillTransmit;

                                // Only the source, a phone path, is converted to forward slashes;
                                // the destination on this PC keeps its form.
                                sourcePath = sourcePath.Replace("\\", "/");

                                _logger.Info(" == new Path = " + sourcePath + " ");

                                wrap.Pull(sourcePath, uploadPath);

                                IsCancel = false;

                                info.StartTime = DateTime.Now;
                                GUID = info.TransId;
                                isMultiTask = false;

                                // For a zero-byte file the wrapper is told to finish and closed
                                // after 100 ms, which drives the finish handler and so the next
                                // transfer.
                                if (info.Package.Size == 0)
                                {
                                    _logger.Info("=== O KB set finish "+ info.Package.Name + " ===");

                                    DelayWorker.DelayInvoke(100, new Action(()=> { 
                                        wrap.CallFinish();
                                        wrap.Close();
                                    }));
                                    
                                }
                                

                            }
                            else if (info.Package is PacketMultiFile)
                            {
                                _logger.Info(" == 多个任务 StartTransToPCForADB  ==");

                                // Same order as the push path: the container is finished first,
                                // then inner files are queued, and the recursive call starts the
                                // first.
                                DoFinishTaskForADB(info.TransId, enduser);

                                var package = info.Package as PacketMultiFile;

                                var innerfiles = package.InnerFiles;
                                foreach (var file in innerfiles)
                                {
                                    var transfile = new TransferInfo()
                                    {
                                        EndUser = enduser,
                                        Package = file,
                                        TranState = EmTransState.WillTransmit,
                                        StartTime = DateTime.Now,
                                        TransDir = EmTransDir.Receive,
                                    };

                                    enduser.AddTrans(transfile);

                                    if ("".Equals(GUID)) GUID = transfile.TransId;

                                    Queue.Register(transfile.EndUser.UserName, transfile.Package.Name, transfile);

                                    _logger.Info(string.Format(" USB  == 多个任务注册== 当前传输的数量 {0} / {1}  Name = {2} ,  OriginalPath = {3} , DestinationPath =  {4}", Queue.TransingNum, Queue.Count, transfile.Package.Name, file.OriginalPath, file.DestinationPath));
                                }

                                isMultiTask = true;

                                StartTransToPCForADB(enduser);
                            }
                 
                        });
                    }
                    catch (Exception err)
                    {
                        info.TranState = EmTransState.FileError;

                        _queue.UnRegister(info.TransId);

                        if (_queue.WillTransingNum > 0)
                        {
                            _logger.Info(" exception > 开始传输任务到 PC");
                            StartTransToPC(enduser);
                        }

                        _logger.Error(err);
                    }
                }
            }

        }

        /// <summary>
        /// Runs when an adb push or pull completes. A cancelled entry keeps its Cancel state;
        /// anything else becomes Finish. The entry is reported to its user, unregistered and
        /// announced through the status event, then, if entries remain, the next one is started in
        /// its own direction: Receive pulls to this PC, Send pushes to the phone. The started
        /// method picks from the queue again itself. Exceptions are logged.
        /// </summary>
        private void Wrap_TransProcessFinish(USBAdbTransWrap wrap)
        {
            _logger.Info(" ==== Wrap_TransProcessFinish ====");

            try
            {
                TransferInfo info = wrap.UserData as TransferInfo;

                if (info != null)
                {
                    _logger.Info(string.Format(" TransProcessFinish >>  Name = {0} , {1}  {2}",info.Package.Name , info.TransDir ,info.TranState));

                    if (info.TranState != EmTransState.Cancel)
                    {
                        info.TranState = EmTransState.Finish;
                        
                    }

                    info.FinishTime = DateTime.Now;

                    info.EndUser.TransFinish(info);

                    info.EndUser.UpdateIconState();

                    _logger.Info(" ====  TransProcessFinish  Remove OK ");

                    _queue.UnRegister(info.TransId);

                    USBCommLayer.Instance.FireOnFileTransferStatusChanged(info);

                    _logger.Info(string.Format("剩余传输任务个数  Count  = {0}", _queue.Count));

                    if (_queue.Count > 0)
                    {
                        var nexttransinfo = _queue.PickNextTrans();

                        if (nexttransinfo != null)
                        {
                            if (nexttransinfo.TransDir == EmTransDir.Receive)
                            {
                                _logger.Info(" 开始传输任务到 PC");
                                StartTransToPCForADB(nexttransinfo.EndUser);

                            }
                            else if (nexttransinfo.TransDir == EmTransDir.Send)
                            {
                                _logger.Info(" 开始传输任务到 Phone");
                                StartTransToPhoneForADB(nexttransinfo.EndUser);
                            }
                        }
                        else
                        {
                            _logger.Info("== 传输下一个任务，发生异常 ==");
                        }


                    }
                    else
                    {
                        _logger.Info("=== 传输全部完成 ===");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Info(ex);
            }
           
        }

        /// <summary>
        /// Time of the last throttled speed update, shared by all transfers.
        /// </summary>
        System.DateTime lastTime = System.DateTime.MinValue;

        /// <summary>
        /// Progress callback from the adb wrapper, with process as a percentage. For a cancelled
        /// entry, the first call cancels the wrapper and no progress is reported. Otherwise
        /// Progress and the status event are updated on every call, while state and speed are
        /// recalculated at most every 100 ms; the first call always passes, since lastTime starts
        /// at MinValue.
        /// </summary>
        private void Wrap_TransProcessChanged(USBAdbTransWrap warp, double process)
        {
            try
            {
                TransferInfo info = warp.UserData as TransferInfo;

                if(info !=null)
                {
                    if (info.TranState == EmTransState.Cancel)
                    {
                        _logger.Info(string.Format("==== {0}  , {1} {2} =====", process, info.Progress, info.Package.Name));

                        if (warp != null && !IsCancel)
                        {
                            IsCancel = true;
                            _logger.Info("==== cancel send =====");
                            warp.Cancel();
                        }
                        return;
                    }

                    if (DateTime.Now - lastTime >= TimeSpan.FromMilliseconds(100))
                    {
                        lastTime = DateTime.Now;

                        var sizeall = info.Package.Size;
                        var filename = info.Package.Name;
                        var datenow = DateTime.Now;

                        TimeSpan timeDiff = datenow.Subtract(info.StartTime);

                        info.TranState = EmTransState.Transmitting;

                        var tc = (long)timeDiff.TotalMilliseconds;

                        // Speed in bytes per second from integer math: size 10,000,000 at 50.7
                        // percent after 5,000 ms gives 100,000 × 50 × 1000 / 5000 = 1,000,000.
                        // Sizes under 100 give 0, and the percentage is truncated to a whole
                        // number.
                        if (tc > 0) info.Speed = (sizeall / 100) * (long)(process) * 1000 / tc;
                    }

                    info.Progress = process;

                    USBCommLayer.Instance.FireOnFileTransferStatusChanged(info);
                }
              

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // Clears the cancel guard so a later cancel can try the wrapper again.
                IsCancel = false;
            }

        }

        /// <summary>
        /// Runs when an adb push or pull fails: the entry is unregistered and marked FileError,
        /// then the next remaining entry is started in its direction. Unlike the finish handler, it
        /// does not call the end user's finish method or raise the status event.
        /// </summary>
        private void Wrap_TransProcessError(USBAdbTransWrap warp)
        {
            try
            {
                TransferInfo info = warp.UserData as TransferInfo;

                if (info != null)
                {
                    if (_queue != null)
                    {
                        _queue.UnRegister(info.TransId);

                        info.TranState = EmTransState.FileError;

                        if (_queue.Count > 0)
                        {
                            var nexttransinfo = _queue.PickNextTrans();

                            if (nexttransinfo != null)
                            {
                                if (nexttransinfo.TransDir == EmTransDir.Receive)
                                {
                                    _logger.Info(" Wrap_TransProcessError > 开始传输任务到 PC");

                                    StartTransToPCForADB(nexttransinfo.EndUser);

                                }
                                else if (nexttransinfo.TransDir == EmTransDir.Send)
                                {
                                    _logger.Info(" Wrap_TransProcessError > 开始传输任务到 Phone");

                                    StartTransToPhoneForADB(nexttransinfo.EndUser);
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Picks a free name on the media device by trying name(1).ext through name(499).ext,
        /// skipping a candidate when it or the same name plus ".temp" already exists. For example
        /// a.jpg with a(1).jpg present gives a(2).jpg. With all 499 taken, or after an exception,
        /// the last candidate tried is returned; a null device returns the input unchanged.
        /// </summary>
        string getNewPath(MediaDevice device, string filefullname)
        {
            var stoath = filefullname;

            try
            {
                if (device == null)
                {
                    return filefullname;
                }

                var filename = Path.GetFileName(filefullname);
                var tempfile = stoath + ".temp";
                var filenameNoEx = Path.GetFileNameWithoutExtension(filename);
                var fileEx = Path.GetExtension(filename);


                for (var index = 1; index < 500; index++)
                {
                    stoath = Path.Combine(Path.GetDirectoryName(filefullname), filenameNoEx + "(" + index.ToString() + ")" + fileEx);
                    if (device.FileExists(stoath))
                        continue;
                    tempfile = stoath + ".temp";
                    if (device.FileExists(tempfile))
                        continue;
                    break;
                }

            }
            catch (Exception ex)
            {
                _logger.Info(ex);
            }

            return stoath;
        }

        /// <summary>
        /// Finishes an entry for the MediaDevice path and starts the next. With remove set, the
        /// entry is marked Finish, reported and unregistered. If entries remain, the next is
        /// started through StartTransToPC or StartTransToPhone by its direction, but with the end
        /// user passed in here rather than the next entry's own. When the queue is empty, the
        /// status event fires for the finished entry. An unknown guid does nothing, so nothing is
        /// chained.
        /// </summary>
        private void DoFinishTask(string guid, ShareEndUser enduser, bool remove = true)
        {
            TransferInfo info = _queue.Find(guid);


            _logger.Info(string.Format(" ===================  DoFinishTask ============= {0}, remove = {1}", info , remove));

            if (info != null)
            {
                _logger.Info(string.Format(" DoFinishTask {0} {1} ", info, info.TransDir));

                if (remove)
                {
                    info.TranState = EmTransState.Finish;
                    info.FinishTime = DateTime.Now;

                    info.EndUser.TransFinish(info);
                    info.EndUser.UpdateIconState();

                    _logger.Info(" ====  DoFinishTask  Remove OK ");
                    _queue.UnRegister(guid);
                }

                _logger.Info(string.Format("剩余传输任务个数  Count  = {0}", _queue.Count));

                if (_queue.Count > 0)
                {
                    var nexttransinfo = _queue.PickNextTrans();

                    if (nexttransinfo != null)
                    {
                        if (nexttransinfo.TransDir == EmTransDir.Receive) 
                        {
                            _logger.Info(" 开始传输任务到 PC");
                            StartTransToPC(enduser);   
                               
                        }
                        else if (nexttransinfo.TransDir == EmTransDir.Send)
                        {
                            _logger.Info(" 开始传输任务到 Phone");
                            StartTransToPhone(enduser);
                        }
                    }
                    else
                    {
                        _logger.Info("== 传输下一个任务，发生异常 ==");
                    }


                }
                else
                {
                    USBCommLayer.Instance.FireOnFileTransferStatusChanged(info);

                    _logger.Info("=== 传输全部完成 ===");
                }
            }
        }

        /// <summary>
        /// Adb counterpart of DoFinishTask: the same finish-and-unregister step, then the next
        /// entry is started through the adb push or pull methods with the end user passed in. It
        /// raises no status event when the queue empties, and an unknown guid does nothing.
        /// </summary>
        private void DoFinishTaskForADB(string guid, ShareEndUser enduser, bool remove = true)
        {
            TransferInfo info = _queue.Find(guid);


            _logger.Info(string.Format(" ===================  DoFinishTaskForADB ============= {0}, remove = {1}", info, remove));

            if (info != null)
            {
                _logger.Info(string.Format(" DoFinishTaskForADB {0} {1} ", info.Package.Name, info.TransDir));

                if (remove)
                {
                    info.TranState = EmTransState.Finish;
                    info.FinishTime = DateTime.Now;

                    info.EndUser.TransFinish(info);
                    info.EndUser.UpdateIconState();

                    _logger.Info(" ====  DoFinishTaskForADB  Remove OK ");
                    _queue.UnRegister(guid);
                }

                _logger.Info(string.Format("剩余ADB传输任务个数  Count  = {0}", _queue.Count));

                if (_queue.Count > 0)
                {
                    var nexttransinfo = _queue.PickNextTrans();

                    if (nexttransinfo != null)
                    {
                        if (nexttransinfo.TransDir == EmTransDir.Receive)
                        {
                            _logger.Info(" ADB开始传输任务到 PC");
                            StartTransToPCForADB(enduser);

                        }
                        else if (nexttransinfo.TransDir == EmTransDir.Send)
                        {
                            _logger.Info(" ADB开始传输任务到 Phone");
                            StartTransToPhoneForADB(enduser);
                        }
                    }
                    else
                    {
                        _logger.Info("== 传输下一个任务，发生异常 ==");
                    }


                }
            }
        }


        /// <summary>
        /// Delegates to the context chosen in Initialize, together with the retry flag from
        /// EvritraBusiness.
        /// </summary>
        internal void SendHello(ShareEndUser device)
        {
            transContext.SendHelloWhenConntected(device, EvritraBusiness.TempIsRetry);
        }


        /// <summary>
        /// Removes the user's transfers from the shared queue only; the user's own TransmissionList
        /// is left as it is.
        /// </summary>
        private void RemoveUser(ShareEndUser user)
        {
            foreach (var tinfo in user.TransmissionList)
            {
                _queue.UnRegister(tinfo.TransId);
            }
        }

        /// <summary>
        /// True when the queue reports any entry in the given direction; the default direction asks
        /// about sends.
        /// </summary>
        internal bool HasTransfering(EmTransDir etd = EmTransDir.Send)
        {
            return (_queue.TransDirCount(etd)>0);
        }


        /// <summary>
        /// Deletes the local copy of a received file; sends return at once. A multi-file package
        /// removes only the file it is currently on, a single file removes its full path. Empty
        /// paths are skipped, and deletion errors are logged.
        /// </summary>
        internal void DeleteTransFile(TransferInfo trans)
        {
            if (trans.TransDir == EmTransDir.Send)
                return;
            //收到警告类型 本地代码需要删除文件

            PackageBase package = trans.Package;

            if (package is PacketMultiFile)
            {
                PacketMultiFile file = package as PacketMultiFile;
                var fff = file.CurrentFileFullPath;
                try
                {
                    _logger.Info("删除传输文件" + fff);
                    if (!string.IsNullOrEmpty(fff))
                        System.IO.File.Delete(fff);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
            else if (package is PacketFile)
            {
                PacketFile file = package as PacketFile;
                var fff = file.FileFullPath;
                try
                {
                    _logger.Info("删除传输 文件" + fff);
                    if (!string.IsNullOrEmpty(fff))
                        System.IO.File.Delete(fff);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
        }


        #region bluetooth



        public bool IsKeepP2PAlive()
        {
            return p2pAlive;
        }

        /// <summary>
        /// Receives one base64 block of a bluetooth file transfer and appends it through the saver
        /// the entry creates for its SavePath. When fileindex is the last (filecount - 1), the
        /// saver is closed and the entry finished and unregistered; otherwise the next block is
        /// requested with type 103. For filecount 3, blocks 0 and 1 each request the next one and
        /// block 2 closes the file.
        /// </summary>
        private void OnMessageBDataResponse(ShareEndUser bendpoint, string guid, string filename, int fileindex, int filecount, string filedata)
        {
            string addr = bendpoint.UserName;

            var tInfo = _queue.Find(guid);

            string pathname = tInfo.SavePath;

            var bs = tInfo.TempCreateBlueSaver(pathname, filecount);

            _logger.Info("准备写入文件" + pathname);

            byte[] mydata = EvritraBusiness.GetBase64Btye(filedata);

            bs.WriteBlock(mydata);

            if (fileindex == filecount - 1)
            {
                bs.Close();
                bs = null;
              
                tInfo.TranState = EmTransState.Finish;
                tInfo.FinishTime = DateTime.Now;

                _queue.UnRegister(tInfo.TransId);
            }
            else
            {
                _logger.Info("请求下一个文件" + pathname);

                JObject dataInfo = new JObject();
                dataInfo["type"] = 103;
                dataInfo["uuid"] = guid;
                dataInfo["filename"] = filename;
                dataInfo["fileindex"] = fileindex + 1;
                dataInfo["filecount"] = filecount;

                string bigdata = dataInfo.ToString(Newtonsoft.Json.Formatting.None);

                BlueToothDevice.GetInstance().SendMessage(bendpoint, bigdata, 0);
            }
        }

        /// <summary>
        /// Copies the device name, icon and wifi and access-point details the remote reported onto
        /// the endpoint, then treats it as connecting so any waiting transfer is sent.
        /// </summary>
        private void OnMessageGetInfoResponse(ShareEndUser bendpoint, string devicename, string ICO, string wifidirect, int aptype, string appaddr, string appwd)
        {
            var old = BlueToothDevice.BlueConns.Find(bendpoint.BleAddr);

            bendpoint.WifiDirectAddr = wifidirect;
            bendpoint.UserIcon = ICO;
            bendpoint.UserName = devicename;
            bendpoint.ApType = aptype;
            bendpoint.ApAddr = appaddr;
            bendpoint.ApPassword = appwd;


            _logger.Info(string.Format("获取服务基础信息 {0} ", bendpoint));

            OnTaskDataEvent(bendpoint, EmUserUIState.Connecting, 1);
        }


        /// <summary>
        /// Resumes queued sends over wifi when a device is connecting (bluestate 1 or 2) or
        /// connected. Either way, a transfer is sent only when nothing is running; both branches of
        /// the HasAskTransQuest check make the same call and differ only in what they log. With
        /// nothing to send after Connected, the queue is printed for debugging.
        /// </summary>
        private void OnTaskDataEvent(ShareEndUser client, EmUserUIState state, int bluestate)
        {
            if (state == EmUserUIState.Connecting && (bluestate == 1 || bluestate == 2))
            {
                var remote = client;

                if (_queue.TransingNum < 1)
                {
                    var tran = _queue.PickNextTrans();
                    if (tran != null)
                    {
                        if (tran.HasAskTransQuest)
                        {
                            _logger.Info(string.Format("★发起文件重试的机会 {0}", tran));
                            WifiWraper.GetInstance().SendFileWithWifiNetty(tran);
                        }
                        else
                        {
                            _logger.Info("?自报家门");

                            _logger.Info(string.Format("重新发起请求[排队暂停] {0}", tran));

                            WifiWraper.GetInstance().SendFileWithWifiNetty(tran);
                        }
                    }
                    else
                    {
                        _logger.Info("?自报家门");
                        _logger.Info("重启连接,但是没有发现需要继续传的数据");
                    }
                }
                else
                {
                    _logger.Error("传输已经有一个");
                }
            }
            else if (state == EmUserUIState.Connected)
            {
                var remote = client;
                if (_queue.TransingNum < 1)
                {
                    var tran = _queue.PickNextTrans();
                    if (tran != null)
                    {
                        _logger.Info(string.Format("★发送下一个文件 {0}", tran));
                        WifiWraper.GetInstance().SendFileWithWifiNetty(tran);
                    }
                    else
                    {
                        _logger.Info("★没有找到下一个需要发送的数据");
                        _queue.DebugPrintList();
                    }
                }
            }
        }
     

        /// <summary>
        /// Replies to an info request with type 101 carrying this machine's name, a fixed icon
        /// name, its wifi address and the access-point address and password from the wifi wrapper.
        /// The send is queued on the UI dispatcher rather than made inline.
        /// </summary>
        private void OnMessageGetInfoRequest(ShareEndUser client)
        {
            #region 本机信息广播

            JObject dataInfo = new JObject();
            dataInfo["type"] = 101;
            dataInfo["devicename"] = EvritraBusiness.GetDeviceName();
            dataInfo["ico"] = "1.jpg";  
            dataInfo["wifiserver"] = EvritraBusiness.LocalWifiAddr;
            var netplite = Wifi.WifiWraper.GetInstance().GetNetAndPwdInfor();
            dataInfo["apaddr"] = netplite.Item1; 
            dataInfo["appwd"] = netplite.Item2;
            dataInfo["result"] = "ok";


            string msg = dataInfo.ToString(Newtonsoft.Json.Formatting.None);

            _logger.Info("反馈getinfo的请求  " + msg);

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                BlueToothDevice.GetInstance().SendMessage(client, msg, 0);
            }));
            #endregion
        }


        /// <summary>
        /// Serves one requested block of an outgoing bluetooth transfer as type 102, with the block
        /// count and the block in base64. After the last block (fileindex + 1 equals the block
        /// count) the transfer is finished: with 4 blocks, the request for index 3 finishes it.
        /// </summary>
        private void OnMessageBDataMoreRequest(TransferInfo trInfo, int fileindex, ShareEndUser client)
        {
            var bs = trInfo.TempCreateBlueSender("exit_file");

            JObject resp = new JObject();
            resp["type"] = 102;
            resp["uuid"] = trInfo.TransId;
            resp["filename"] = bs.FileName;
            resp["fileindex"] = fileindex;
            resp["filecount"] = bs.MaxBlockCount;


            resp["filedata"] = EvritraBusiness.GetBase64FromBS(bs.ReadBlock(fileindex));

            var responseMessage = resp.ToString(Newtonsoft.Json.Formatting.None);

            BlueToothDevice.GetInstance().SendMessage(client, responseMessage, 0);

            if (fileindex + 1 == bs.MaxBlockCount)
            {
                DoSenderFinished(trInfo.TransId);
            }
        }
        /// <summary>
        /// Marks a transfer finished, reports it and unregisters it, then queues a Connected event
        /// on the UI dispatcher so the next waiting transfer is sent. For SaveAndOpen, a single
        /// file opens SaveAsFileName, or FileFullPath when that is empty, after clearing its
        /// read-only flag; a multi-file package opens its first inner file only if it exists on
        /// disk.
        /// </summary>
        public void DoSenderFinished(string guid)
        {
            TransferInfo CurrentTransferInfo = _queue.Find(guid);

            if(CurrentTransferInfo != null)
            {
                _logger.Info(string.Format("DoSenderFinished {0} {1} ", CurrentTransferInfo, CurrentTransferInfo.TransDir));

                CurrentTransferInfo.TranState = EmTransState.Finish;
                CurrentTransferInfo.FinishTime = DateTime.Now;

                CurrentTransferInfo.EndUser.TransFinish(CurrentTransferInfo);
                CurrentTransferInfo.EndUser.UpdateIconState();

                _queue.UnRegister(guid);


#pragma warning disable CS0618 // 类型或成员已过时
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _logger.Info("传输完下一个?");
                    OnTaskDataEvent(CurrentTransferInfo.EndUser, EmUserUIState.Connected, 1);
                }));
#pragma warning restore CS0618 // 类型或成员已过时

                if (CurrentTransferInfo.TransAction == EmTransAction.SaveAndOpen)
                {
                    PacketFile file1 = CurrentTransferInfo.Package as PacketFile;

                    if (file1 != null)
                    {
                        string path = CurrentTransferInfo.SaveAsFileName;

                        if (string.IsNullOrEmpty(path))
                        {
                            if (file1 != null)
                                path = file1.FileFullPath;
                        }

                        _logger.Info("打开文档 " + path);

                        EvritraBusiness.ModifyFileReadOnly(path);

                        EvritraBusiness.OpenFile(path);
                    }
                    else
                    {
                        PacketMultiFile file2 = CurrentTransferInfo.Package as PacketMultiFile;
                        if (file2.InnerFiles.Count > 0)
                        {
                            string path = file2.InnerFiles[0].FileFullPath;

                            if (System.IO.File.Exists(path))
                            {
                                EvritraBusiness.OpenFile(path);
                            }
                        }
                        else
                        {
                            _logger.Info("multifile count is null");
                        }
                    }
                }


            }
            
        }
        /// <summary>
        /// Calls to this are left out of builds without the DEBUG symbol.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        void DebugList()
        {
            var tls = _queue.GetAllTrans();
            foreach (var t in tls)
            {
                _logger.Debug(string.Format("debug list item {0} {1}", t, t.TranState));
            }
        }


        /// <summary>
        /// Ends a transfer with the given failure state, keeping Cancel if the entry was already
        /// cancelled; it is reported and unregistered, and no next transfer is started here.
        /// </summary>
        public void DoSenderFailed(string guid, EmTransState failed)
        {
            TransferInfo CurrentTransferInfo = _queue.Find(guid);

            if (CurrentTransferInfo != null)
            {
                _logger.Info(string.Format("OnSenderFailed {0} cur:{1}", failed, CurrentTransferInfo.TranState));

                if (CurrentTransferInfo.TranState == EmTransState.Cancel)
                    CurrentTransferInfo.TranState = EmTransState.Cancel;
                else
                {
                    CurrentTransferInfo.TranState = failed;
                }

                CurrentTransferInfo.EndUser.TransFinish(CurrentTransferInfo);
                CurrentTransferInfo.EndUser.UpdateIconState();

                _queue.UnRegister(guid);


            }
        }


        /// <summary>
        /// The remote refused the transfer: the entry is marked Refuse, reported to its user and
        /// unregistered.
        /// </summary>
        public void OnMessageRejectResponse(string guid)
        {
            TransferInfo CurrentTransferInfo = _queue.Find(guid);

            if (CurrentTransferInfo != null)
            {

                CurrentTransferInfo.TranState = EmTransState.Refuse;

                CurrentTransferInfo.EndUser.TransReject(CurrentTransferInfo);

                _queue.UnRegister(guid);
            }
        }



        /// <summary>
        /// The remote cancelled: the entry is marked Cancel, reported and unregistered, and only
        /// then are ReceivedTransCancel subscribers told.
        /// </summary>
        private void OnMessageCancel(string guid)
        {
            
            TransferInfo CurrentTransferInfo = _queue.Find(guid);

            if (CurrentTransferInfo != null)
            {

                CurrentTransferInfo.TranState = EmTransState.Cancel;

                CurrentTransferInfo.EndUser.TransCancel(CurrentTransferInfo);

                _queue.UnRegister(guid);

                ReceivedTransCancel?.Invoke(CurrentTransferInfo);
            }
        }

        /// <summary>
        /// Turns an incoming file request into a queued receive entry. A count of 1 gives a
        /// single-file package; any other count, zero included, gives a multi-file package of that
        /// count. The thumbnail falls back to the bluetooth device's last thumbnail, both cases
        /// save to the local store path, and the remote guid becomes the TransId so later messages
        /// find the entry. It is then registered and announced through ReceivedTransRequest so the
        /// receiver can accept or reject.
        /// </summary>
        public void OnMessageReceiveRequest(ShareEndUser btep, string guid, string filename, long filesize, int count, string thumbnail, int action, EmGesture gestuer, string md5)
        {
            //到来的传送文件请求
            if (string.IsNullOrEmpty(guid))
            {
                _logger.Error("guid is empty");
                return;
            }

            var remote = btep;
            if (remote == null)
            {
                _logger.Error("找不到接受对象");
                return;
            }

            PackageBase pkg = null;

            if (count == 1)
            {
                pkg = new PacketFile();
                pkg.Name = filename;
                pkg.Size = filesize;
                ((PacketFile)pkg).FileSize = filesize;

                if (!string.IsNullOrEmpty(thumbnail)) pkg.ICO = thumbnail;
                else if (!string.IsNullOrEmpty(BlueToothDevice.GetInstance().lastThumbfile)) pkg.ICO = BlueToothDevice.GetInstance().lastThumbfile;

                _logger.Info("set image  " + pkg.ICO);
            }
            else
            {
                pkg = new PacketMultiFile(count);
                pkg.Name = filename;
                pkg.Size = filesize;
                if (!string.IsNullOrEmpty(thumbnail)) pkg.ICO = thumbnail;
                else if (!string.IsNullOrEmpty(BlueToothDevice.GetInstance().lastThumbfile)) pkg.ICO = BlueToothDevice.GetInstance().lastThumbfile;
                _logger.Info("set image multi  " + pkg.ICO);
            }

            TransferInfo trInfo = new TransferInfo();
            trInfo.TransDir = EmTransDir.Receive;
            trInfo.EndUser = remote;
            trInfo.Package = pkg;
            trInfo.TransAction = (EmTransAction)action;
            trInfo.PackageMd5 = md5;
            trInfo.TransGesture = gestuer;

            if (string.IsNullOrEmpty(trInfo.SavePath))
            {
                if (count == 1)
                {
                    trInfo.SavePath = EvritraBusiness.GetLocalStorePath();
                }
                else trInfo.SavePath = EvritraBusiness.GetLocalStorePath();
            }


            trInfo.TransId = guid;


            _queue.Register(remote.UserName, filename, trInfo);

            ReceivedTransRequest?.Invoke(trInfo);
        }

        /// <summary>
        /// Only entries waiting or transmitting can be cancelled; the work runs on the thread pool.
        /// </summary>
        internal void SendReceiveCanelTrans(TransferInfo trInfo)
        {
            _logger.Info(string.Format("取消文件 Server cancel file {0}  {1}", trInfo.TranState, trInfo.Package.Name));

            if (trInfo.TranState != EmTransState.Transmitting && trInfo.TranState != EmTransState.WillTransmit)
            {
                _logger.Error(string.Format("The cancel item in error state {0}", trInfo.TranState));
                return;
            }

            Task.Run(()=> {
                DoCancelTask(trInfo);
            });
        }

        /// <summary>
        /// Unregisters first so the cancelled entry cannot be picked again. If it was transmitting,
        /// a receive removes its destination file after 1500 ms, and the next entry is started
        /// after 500 ms. The state is set to Cancel last, since the checks above need the old
        /// state; the adb progress handler then sees Cancel and stops the wrapper.
        /// </summary>
        internal void DoCancelTask(TransferInfo trInfo)
        {
            try
            {
                _queue.UnRegister(trInfo.TransId);

                _logger.Info(" UnRegister ID = " + trInfo.TransId);

                if (trInfo.TranState == EmTransState.Transmitting)
                {
                    if (trInfo.TransDir == EmTransDir.Receive)
                    {
                        var file = trInfo.Package as PacketFile;

                        var filename = file.DestinationPath;

                        _logger.Info("删除传输 文件" + filename);

                        if (!string.IsNullOrEmpty(filename))
                        {
                            DelayWorker.DelayInvoke(1500, new Action(() => {
                                try
                                {
                                    File.Delete(filename);
                                }
                                catch (Exception ex)
                                {
                                    _logger.Error(ex);
                                }
                            }));
                        }
                    }

                    DelayWorker.DelayInvoke(500, new Action(() => {
                        NextTransTask();
                    }));


                }

                trInfo.TranState = EmTransState.Cancel;

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Starts the next entry if the queue has one and nothing is running. Only single-file
        /// entries are started here; a picked multi-file entry is left in the queue.
        /// </summary>
        internal void NextTransTask()
        {
            // 继续下一个任务 Run
            if (_queue.Count > 0)
            {
                if (_queue.TransingNum < 1)
                {
                    var trans = _queue.PickNextTrans();

                    if (trans != null)
                    {
                        try
                        {
                            if (trans.Package is PacketFile)
                            {
                                // The end the file goes to, as StartTransPack takes it.
                                EmEndType remoteClient = trans.TransDir == EmTransDir.Receive ? EmEndType.Pc : EmEndType.Phone;

                                _logger.Info(string.Format(" ======= ID = {0}  type = {1}", trans.TransId, remoteClient));

                                if (remoteClient == EmEndType.Phone)
                                {
                                    StartTransToPhoneForADB(trans.EndUser);
                                }
                                else if (remoteClient == EmEndType.Pc)
                                {
                                    StartTransToPCForADB(trans.EndUser);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex);
                        }
                    }

                }

            }
        }

        /// <summary>
        /// Decides whether a received file can be served from what is already on disk, so the
        /// remote need not send it. Multi-file packages never qualify. An earlier transfer of the
        /// same file is reused or copied when its MD5 still matches; otherwise a file already at
        /// SavePath plus the package name qualifies only when the request carried an MD5 and the
        /// file's MD5 equals it, and the package is pointed at that path.
        /// </summary>
        internal bool CanReadFromCache(TransferInfo trans)
        {
            if (trans.Package is PacketMultiFile)
                return false;

            var oldtransfer = _queue.FindHasTransedFile(trans);

            //收到的文件名修改下次重复接受还会有
            if (oldtransfer != null && _copyTransFile(oldtransfer, trans))
            {
                return true;
            }
            else
            {
                //文件还在?大小md5是否匹配, 现实不存在
                var fullpath = Path.Combine(trans.SavePath, trans.Package.Name);

                //  目前实现是 如果不存在这个Md5文件 还是接收了这个数据, appui发送了0kb文件 服务器认为是加速 所以这里做个判断
                if (!string.IsNullOrEmpty(trans.PackageMd5) && EvritraBusiness.GetMd5FromFile(fullpath) == trans.PackageMd5)
                {
                    _logger.Info("read from app receive path");
                    ((PacketFile)trans.Package).FileFullPath = fullpath;
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// On accept, a file found on disk is finished locally, which may open it, and a cancel is
        /// sent so the remote does not transmit; otherwise the accept goes out through the transfer
        /// context.
        /// </summary>
        internal void SendServerAcceptTrans(TransferInfo trans)
        {
            _logger.Info("Server accept file " + trans.TransId);

            if (CanReadFromCache(trans))
            {
                _logger.Info("发现重复数据Md5,直接打开");

                DoSenderFinished(trans.TransId);

                transContext.SendCancelPackage(trans);

                trans.TranState = EmTransState.Finish;
            }
            else
            {
                transContext.SendAcceptPackage(trans);
            }
        }

        /// <summary>
        /// Reuses an earlier received file for a new request. For a single file the old file's MD5
        /// must equal the new request's: the same SavePath reuses the path as it is, a different
        /// one copies the file to a new local store path. For a multi-file package there is no MD5
        /// check; only the same SavePath counts as reusable.
        /// </summary>
        private bool _copyTransFile(TransferInfo oldtransfer, TransferInfo trans)
        {
            if (oldtransfer.Package is PacketFile)
            {
                _logger.Info("单文件传递");

                var oldpackage = oldtransfer.Package as PacketFile;
                var newpackage = trans.Package as PacketFile;

                //文件被修改了不能复用
                if (EvritraBusiness.GetMd5FromFile(oldpackage.FileFullPath) != trans.PackageMd5)
                {
                    _logger.Warn("文件被篡改 无法复制或继续使用 " + oldpackage.FileFullPath);
                    return false;
                }
                else if (oldtransfer.SavePath == trans.SavePath) //目标路径需要和改变则复制
                {
                    newpackage.FileFullPath = oldpackage.FileFullPath;//直接指向
                    return true;
                }
                else
                {
                    newpackage.FileFullPath = EvritraBusiness.GetLocalStorePath(trans.SavePath, trans.Package.Name);

                    trans.SetCurFile(0, newpackage.FileFullPath);

                    File.Copy(oldpackage.FileFullPath, newpackage.FileFullPath);

                    return true;
                }
            }
            else
            {
                var oldpackage = oldtransfer.Package as PacketMultiFile;
                var newpackage = trans.Package as PacketMultiFile;
                //目前不复制

                _logger.Info("多文件传递不支持");


                if (oldtransfer.SavePath == trans.SavePath)
                {
                    return true;//直接可以打开
                }
                else
                {
                    _logger.Warn("无法确认此批文件的md5 等多个文件的合法行, 请重新传输");
                    return false;
                }
            }
        }

        /// <summary>
        /// Sends the reject through the context chosen in Initialize.
        /// </summary>
        internal void SendServerRejectTrans(TransferInfo trans)
        {
            _logger.Info("Server reject file " + trans.TransId);

            transContext.SendRejectPackage(trans);
        }


        /// <summary>
        /// Forwards receive progress to the matching entry; an unknown id is ignored.
        /// </summary>
        public void NotifyReceiveFileDataChanged(string id, string filename, long fileallbyte, long cnd, int index, int total)
        {
            var tInfo = _queue.Find(id);

            if (tInfo != null)
                tInfo._SocketSendClient_OnProcessChange(fileallbyte, cnd, index, total);

        }

        /// <summary>
        /// Handles the result of one received file within a batch. On success, a ".temp" file that
        /// exists is renamed to its final name, which is recorded on the package: for a single file
        /// only if no path was set, for a multi-file package at this index. Only the last index
        /// (total == index + 1) settles the whole transfer: with total 3, that is index 2.
        /// </summary>
        public void NotifyReceiveFileResult(string id, int ret,int index, int total)
        {
            var tInfo = _queue.Find(id);

            if (tInfo == null)
            {
                _logger.Info("文件完成没有找到" + id + " ");
                if (_queue.Count == 1)
                {
                    _logger.Debug("实际是 " + _queue.GetAllTrans()[0].TransId + " ");
                }
            }
            else
            {
                _logger.Info(string.Format("NotifyReceiveFileResult {0}  {1}  本次接受{2}/{3} {4} {5}", id, ret,index,total, tInfo.TempSaveFile, tInfo.SavePath));

                //恢复临时文件
                if (ret == 0 && tInfo.TempSaveFile.EndsWith(".temp") && System.IO.File.Exists(tInfo.TempSaveFile))
                {
                    var newfilename = EvritraBusiness.FileRecoveryTempFile(tInfo.TempSaveFile);

                    if (string.IsNullOrEmpty(newfilename))
                    {
                        _logger.Error("change name failed " + tInfo.TempSaveFile + " " + newfilename);
                    }
                    else
                    {
                        if (tInfo.Package is PacketFile)
                        {
                            var packet = tInfo.Package as PacketFile;
                            if (string.IsNullOrEmpty(packet.FileFullPath))
                            {
                                packet.FileFullPath = newfilename;
                            }
                        }
                        else if (tInfo.Package is PacketMultiFile)
                        {
                            var packet = tInfo.Package as PacketMultiFile;
                            packet.SetFullPathName(index, newfilename);
                        }
                    }
                }
             
                if(total == (index + 1))
                {
                    _SocketReceiveClient_OnResult(tInfo, ret);

                    if(ret == 0)
                    {

                        tInfo.TranState = EmTransState.Finish;
                        tInfo.FinishTime = DateTime.Now;

                    }
                    else
                        tInfo.TranState = EmTransState.NetError;
                }

            }
        }

        /// <summary>
        /// A result of 0 finishes the transfer through TransManager; any other value is reported as
        /// DiskFullError, whatever the code was.
        /// </summary>
        private void _SocketReceiveClient_OnResult(TransferInfo trinfo, int ret)
        {
            if (ret == 0)//成功
            {
                _logger.Info("_SocketSendClient_OnResult [接受]传输完成");

                trinfo.TranState = EmTransState.Finish;
                trinfo.FinishTime = DateTime.Now;

                TransManager.Instance.DoSenderFinished(trinfo.TransId);
            }
            else
            {
                _logger.Info("_SocketSendClient_OnResult [接受]传输失败");
                trinfo.TranState = EmTransState.DiskFullError;
                TransManager.Instance.DoSenderFailed(trinfo.TransId, EmTransState.DiskFullError);
                _logger.Info("_SocketSendClient_OnResult[接受]传输失败over");
            }
        }

        #endregion
        /// <summary>
        /// One NLog logger named after this class, shared by every method here.
        /// </summary>
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set from the "logdetail" setting in Initialize.
        /// </summary>
        public static bool IsLogDetail = false;
    }
}
