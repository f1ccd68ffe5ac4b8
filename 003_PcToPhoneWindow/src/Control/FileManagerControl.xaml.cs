/*
 * Shows the phone's shared storage as a browsable file list inside a WPF control, and moves files
 * between that list and the PC. Listings come from two sources. One is an adb shell `ls -Al` under
 * sdcard, whose output lines ADB_ShowItem parses. The other is a media-device (MTP) path in
 * UpdateFileList, which caches directory objects in TempFileInfoList. Navigation state is shared
 * by the handlers: currentADBPath is the open folder below sdcard, dirCount its depth and
 * topListInfo the breadcrumb, and the handlers that open a folder keep these three in step. Mouse
 * handlers turn presses into selection, a quick second press into opening a folder, and a held
 * press into a drag to the PC that fills transInfos for DownloadMultipleFiles. Drops from the PC
 * go through UploadMultipleFiles, and deletes run adb `rm -r` on pool threads while changes to
 * rootList are posted to the WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;
using Communication.Model;
using Communication.Common;

using NLog;
using Communication.MediaDevices;
using MediaDevices;
using PcToPhoneWindow.Common;
using Communication.MediaDevices.Common;

using PcToPhoneWindow.View;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// FileManagerControl.xaml 的交互逻辑
    /// </summary>
    public partial class FileManagerControl :UserControl, IProgressChanged
    {
        /// <summary>
        /// Static, so every instance of the control writes to the same class logger.
        /// </summary>
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// 当前手机的遍历路径
        /// </summary>
        private string currentPath = "";
  
        /// <summary>
        /// Open folder relative to sdcard: empty at the root, otherwise it ends with "/", e.g.
        /// "DCIM/Camera/". ADB_ShowItem prefixes "/" when it appends a name to it, and
        /// Grid_PreviewDrop turns it into the upload target "sdcard/" + this value.
        /// </summary>
        private string currentADBPath = "";

        /// <summary>
        /// Download jobs built by Download_Click or by a drag out of the list and consumed by
        /// DownloadMultipleFiles; each producer clears it before filling it.
        /// </summary>
        private List<TransWorkInfo> transInfos = new List<TransWorkInfo>();

        /// <summary>
        /// Breadcrumb entries, one per folder level below the root, mirrored into Top_FolderList by
        /// UpdateTopListUi; its length normally tracks dirCount.
        /// </summary>
        private List<PathInfo> topListInfo = new List<PathInfo>();

        /// <summary>
        /// 目录层级计数
        /// </summary>
        private int dirCount;

        /// <summary>
        /// 鼠标左键是否按下
        /// </summary>
        private bool isMouseDown = false;

        /// <summary>
        /// 选中的列表
        /// </summary>
        private List<FolderInfo> currentSelects = new List<FolderInfo>();

        /// <summary>
        /// 点击列表计数
        /// </summary>
        private List<FolderInfo> clickItems= new List<FolderInfo>();

        /// <summary>
        /// Timestamp of the previous left-button press, in milliseconds; the next press compares
        /// against it for the 300 ms double-press test.
        /// </summary>
        private long lastTime = 0;

        /// <summary>
        /// Set by a quick second press in RootList_PreviewMouseLeftButtonDown and consumed by the
        /// following mouse-up, which then opens the folder under the selection.
        /// </summary>
        private bool isDoubleClick = false;

        /// <summary>
        /// Keeps the very first press from being paired with a stale lastTime; it is cleared after
        /// a normal press and set again once a double press is recognised.
        /// </summary>
        private bool isFirstClick = true;

        /// <summary>
        /// Item under the most recent left press; the drag code uses it when a single selected row
        /// differs from the pressed one.
        /// </summary>
        private FolderInfo tempInfo;

        /// <summary>
        /// Registry key under the current user that holds the stored sort index and the PC save
        /// folder.
        /// </summary>
        private string _KeyPath = @"Software\Evritra\ZalreFenLite";

        /// <summary>
        /// Phone file paths whose thumbnails DoShowThumbnilUI downloads; the list is cleared after
        /// a complete pass.
        /// </summary>
        private List<string> IconPaths = new List<string>();

        /// <summary>
        /// 是否已经重置
        /// </summary>
        private bool isAlreadReset = false;

        /// <summary>
        /// 是否第一次加载
        /// </summary>
        private bool IsFirstLoad = false;

        /// <summary>
        /// 要删除的集合
        /// </summary>
        private List<TransWorkInfo> deleteInfos = new List<TransWorkInfo>();

        /// <summary>
        /// Name of the device root folder for the MTP listing, read from the device on first load
        /// and reset by ClearData; a name containing ':' is discarded.
        /// </summary>
        private string InitFloderName = "";

        /// <summary>
        /// True after a listing has been pushed to rootList; cleared by ClearData, by a failed MTP
        /// listing and at the start of an upload.
        /// </summary>
        public bool FileIsLoadSucceed = false;

        /// <summary>
        /// 显示Toast
        /// </summary>
        private string ToastText= "手机文管读取失败，\n请在手机端切换USB连接方式为“文件传输”,\n若已切换请关掉该界面后重试。";

        /// <summary>
        /// 是否为PTP模式
        /// </summary>
        public bool IsPTPModel = false;

        /// <summary>
        /// Endless rotation of the loading image, assembled in InitStoryBoard, started and stopped
        /// by image_IsVisibleChanged and stopped by ResetToast and ShowToastUI.
        /// </summary>
        private Storyboard story = new Storyboard();

        /// <summary>
        /// Name of the row that ScrollListToSelect highlights and scrolls to after a listing; going
        /// back or jumping in the breadcrumb sets it so the folder just left is marked in its
        /// parent.
        /// </summary>
        public string LastFolderName = "";

        /// <summary>
        /// Only ever reset to false here, by ClearData.
        /// </summary>
        public bool IsHaveFolder= false;

        /// <summary>
        /// Set to true only once ADB_ShowItem has posted its UI update; RefreshList does nothing
        /// while it is false, so a refresh cannot start before the first adb listing finishes.
        /// </summary>
        public bool IsListRefreshing = false;

        /// <summary>
        /// File rows (never folders) from recent listings; GetFilesSize looks up byte sizes here by
        /// FullName. ADB_ShowItem clears it before refilling it.
        /// </summary>
        private List<FolderInfo> filesListInfo = new List<FolderInfo>();

        /// <summary>
        /// Cache of folder entry counts. FullName is the folder and ParentPath is its parent in
        /// "sdcard/.../" form; IsNeedUpdateSize reads it to tell whether the counts for a parent's
        /// subfolders are already known.
        /// </summary>
        private List<FolderCountInfo> ADB_FolderInfos = new List<FolderCountInfo>();

        /// <summary>
        /// Raw output lines of the last adb `ls -Al`, appended by Process_OutputDataReceived;
        /// ADB_ShowItem clears it before each getFolder call and reads it afterwards.
        /// </summary>
        private List<string> ADB_Strlist = new List<string>();

        /// <summary>
        /// MTP directory objects cached by FullPath; while files are being sent to the phone,
        /// UpdateFileList lists folders only from this cache instead of querying the device.
        /// </summary>
        private List<TempFilesInfo> TempFileInfoList = new List<TempFilesInfo>();

        /// <summary>
        /// True while the preload started by ShowOrHide(true) is running; a normal ShowOrHide call
        /// then schedules SecondaryCheck instead of loading a second time.
        /// </summary>
        private bool IsPreloading = false;
        /// <summary>
        /// Registers the control with AppManager for file progress callbacks through
        /// IProgressChanged.
        /// </summary>
        public FileManagerControl()
        {
            InitializeComponent();
            PcToPhoneWindow.Common.AppManager.Instance.FileProgressChangeRegister(this);
        }

 
        /// <summary>
        /// One cached folder count: FullName such as "sdcard/DCIM/Camera", Count of its entries,
        /// and ParentPath such as "sdcard/DCIM/".
        /// </summary>
        public class FolderCountInfo
        {
            public string FullName { get; set; }
            public int Count { get; set; }
            public string ParentPath { get; set; }
        }

        /// <summary>
        /// A transfer or delete job; for deletes Type carries FolderInfo.Type so UpdateFolderCount
        /// can tell a removed folder (1) from a file.
        /// </summary>
        public class TransWorkInfo
        {
            public string originalPath { get; set; }
            public string destinationPath { get; set; }
            public int Type{ get; set; }

        }

        /// <summary>
        /// Breadcrumb entry: FullPath such as "sdcard/DCIM/Camera/" for adb navigation, and Name as
        /// the last segment shown in Top_FolderList.
        /// </summary>
        public class PathInfo
        {
            private string fullPath;

            public string FullPath
            {
                get { return fullPath; }
                set { fullPath = value; }
            }

            private string name;

            public string Name
            {
                get { return name; }
                set { name = value; }
            }

        }

        /// <summary>
        /// MTP directory cached for reuse; Id is copied from the device directory object so entries
        /// can be compared.
        /// </summary>
        public class TempFilesInfo
        {
            private string id;

            public string Id
            {
                get { return id; }
                set { id = value; }
            }
            private string  fullPath;

            public string FullPath
            {
                get { return fullPath; }
                set { fullPath = value; }
            }

            private MediaDirectoryInfo info;

            public MediaDirectoryInfo Info
            {
                get { return info; }
                set { info = value; }
            }

        }

        /// <summary>
        /// InitView restores the sort choice and hooks the breadcrumb wheel handler; the storyboard
        /// is prepared afterwards so the spinner can start once the loading image becomes visible.
        /// </summary>
        private void FileManagerControl_Loaded(object sender, RoutedEventArgs e)
        {
            InitView();
            //做动画的准备
            InitStoryBoard();
        }

        /// <summary>
        /// 初始化故事板
        /// </summary>
        private void InitStoryBoard()
        {
            // RotateTransform，用来设置粘合块的初始旋转角度为0
            image.RenderTransform = new RotateTransform(0);

            //① 通过设置图片属性，来达到做动画的效果
            DoubleAnimation da = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(3)));
            //让图片一直转下去
            story.RepeatBehavior = RepeatBehavior.Forever;
            //将属性动画添加到故事版中
            story.Children.Add(da); 

            //② 关联属性动画和目标
            //将动画和目标对象关联
            Storyboard.SetTarget(da, image);
            // The path resolves only because the image's RenderTransform was replaced by a
            // RotateTransform at the start of this method; any other transform type would leave
            // Angle unresolvable when the storyboard begins.
            Storyboard.SetTargetProperty(da, new PropertyPath("RenderTransform.Angle"));
        }


        private void InitView()
        {
            // currentPath starts at the MTP root name, which is empty until DoFirstUpdate or
            // UpdateFileList reads it from the device.
            currentPath = InitFloderName;
            // Restores the stored sort index, defaulting to 0, which GetSortRule maps to name
            // order.
            SortBox.SelectedIndex = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "AToWSortFiles", 0);
            // handledEventsToo is true so wheel events already consumed by the list's inner scroll
            // viewer still reach List_MouseWheel, which turns them into horizontal breadcrumb
            // scrolling.
            Top_FolderList.AddHandler(MouseWheelEvent, new MouseWheelEventHandler(List_MouseWheel), true); 
        }

        /// <summary>
        /// Lists one phone folder through adb. It parses each `ls -Al` line into a FolderInfo,
        /// fills folder counts from the cache, sorts by the stored rule, posts the rows to
        /// rootList, then starts background counting for folders still showing 0. name is a path
        /// below sdcard; with isDoubleClick it is appended to currentADBPath. Callers update
        /// currentADBPath themselves, so the method must run before they change it.
        /// </summary>
        private void ADB_ShowItem(string name = "", bool isDoubleClick = false,string selectName="")
        {
            _logger.Info("=====  ADB_ShowItem ==== ");
            try
            {
                IsListRefreshing = false;

                //设置图片路径
                string resPath = "pack://application:,,,/Images/FileManager/";
                string folderPath = resPath + "Icon_Folder.png";
                var filePath = resPath + "Icon_File.png";
                var temp = new List<FolderInfo>();
                string newPath = "";
                // Example: currentADBPath "DCIM/" with name "Camera" lists "/DCIM/Camera". Without
                // the flag, a name such as "DCIM/Camera/" lists "/DCIM/Camera/", and an empty name
                // lists the root "/".
                if (isDoubleClick)
                {
                    newPath = "/" + currentADBPath + name;
                }
                else
                {
                    newPath = "/" + name;
                }

                // Brackets are escaped here, and ToShellArg removes that escape again before
                // quoting the whole path as one shell word.
                newPath = ConvertSpecialStr(newPath);
                _logger.Info(string.Format("ADB_ShowItem >  newPath = {0}",newPath));
                ADB_Strlist.Clear();
                // getFolder blocks until adb exits, and its lines arrive through
                // Process_OutputDataReceived into ADB_Strlist. That is why the list is cleared
                // just before the call and read only after it.
                getFolder(newPath);
                List<string> datalist = ADB_Strlist;
                _logger.Info(string.Format(" count = {0} dirCount = {1}",datalist.Count,dirCount));
                // No output at root depth counts as a failed read: the cached state is dropped and
                // the root "/" is tried once. The recursion stops because a failing "/" listing
                // returns without calling itself again.
                if (datalist.Count == 0 &&dirCount ==0)
                {
                    _logger.Info(" have exception ==== ");
                    currentADBPath = "";
                    ADB_FolderInfos.Clear();
                    ADB_Strlist.Clear();
                    if (!"/".Equals(newPath))
                    {
                        ADB_ShowItem();
                    }
                    return;
                }

                filesListInfo.Clear();
                // Cache key for this folder. "/DCIM" becomes "sdcard/DCIM/" and "/" becomes
                // "sdcard/", which is the trailing-slash form UpdateItemSize stores as ParentPath.
                string folder = "sdcard" + (newPath.Equals("/") ? newPath : newPath + "/");
                // Counts are reused only when some cached entry names this folder as its parent,
                // meaning the counts for its subfolders were gathered before.
                bool IsHaveTempCount = !IsNeedUpdateSize(folder);
                _logger.Info("ADB_ShowItem > IsHaveTempCount = " + IsHaveTempCount);

                for (int i = 0; i < datalist.Count; i++)
                {
                    FolderInfo info = new FolderInfo();
                    // `ls -Al` columns are permissions, links, owner, group, size, date, time and
                    // name, so a usable line has at least 8 tokens. Shorter lines, such as the
                    // "total N" header, produce no row.
                    var eachInfo = datalist[i].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    //遍历每一行
                    if (eachInfo != null && eachInfo.Length >= 8)
                    {
                        // Taken from the raw line rather than the tokens so that names containing
                        // spaces survive.
                        info.Name = getNewName(datalist[i]);
                        // At the root "/" this gives "sdcard/name". Under "/DCIM" it gives
                        // "sdcard/DCIM/name". A trailing slash in newPath yields "//", which the
                        // cache lookup below collapses.
                        info.FullName = "sdcard" + newPath + ("/".Equals(newPath) ? "" : "/") + info.Name;
                        // A leading 'd' marks a directory and '-' a regular file. Other entry
                        // kinds, such as links, match neither branch but are still added with only
                        // name, path and date.
                        if (eachInfo[0].StartsWith("d"))
                        {
                            info.ICON = folderPath;
                            info.Type = 1;
                            int fCount = 0;
                            // A folder with no cached count keeps FolderItemCount 0, and
                            // UpdateItemSize later treats that value as "still needs counting".
                            if (IsHaveTempCount && ADB_FolderInfos.Count > 0)
                            {
                                FolderCountInfo fInfo = ADB_FolderInfos.Find(o => o.FullName.Equals(info.FullName.Replace("//","/")));
                                if (fInfo != null)
                                {
                                    fCount = fInfo.Count;
                                }
                            }
                            info.FolderItemCount = fCount;
                            info.Size = "共" + fCount + "个文件";
                            info.FileSize = 0;
                        }
                        else if (eachInfo[0].StartsWith("-"))
                        {
                            info.ICON = GetFileIconPath(info.Name.Trim());
                            info.Type = 0;
                            // Token 4 is the size in bytes. A non-numeric value throws, and the
                            // outer catch then abandons the whole listing.
                            long size = long.Parse(eachInfo[4]);
                            // Sizes of 1 to 1023 bytes are raised to 1 so a tiny file does not
                            // look empty. 500 bytes becomes 1, which ConvertSize shows as "1 KB";
                            // 0 stays 0 and shows "0 KB".
                            if (size > 0 && size < 1024)
                            {
                                size = 1;
                            }
                            info.Size = ConvertSize((ulong)size);
                            info.FileSize = size;
                            filesListInfo.Add(info);
                        }

                        //文件的修改时间
                        info.Date = eachInfo[5] + " " + eachInfo[6];
                        temp.Add(info);
                    }

                }


                // The stored index is read again on every listing, so ListSortRule is rebuilt from
                // the saved setting rather than taken from its current value.
                int index = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "AToWSortFiles", 0);
                _logger.Info(string.Format("ADB_ShowItem index  = {0}", index));
                AppManager.Instance.ListSortRule = GetSortRule(index);
                if (AppManager.Instance.ListSortRule == EmSortRule.NAME_SORT)
                {
                    temp.Sort(AppManager.Instance.NameCompare);
                }
                else if (AppManager.Instance.ListSortRule == EmSortRule.DATE_SORT)
                {
                    temp.Sort(AppManager.Instance.DateCompare);
                }
                else if (AppManager.Instance.ListSortRule == EmSortRule.SIZE_SORT)
                {
                    temp.Sort(AppManager.Instance.SizeCompare);
                }
      
                // Rows are built on the calling thread, often a pool thread, but rootList may only
                // be changed on the UI dispatcher.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _logger.Info(string.Format("=== ADB_ShowItem === SortRule = {0}   count = {1} {2}", AppManager.Instance.ListSortRule, TempFileInfoList.Count,AppManager.Instance.IsRefreshWorking));
                    //更新UI
                    rootList.Items.Clear();
                    SortListUI(temp, selectName);

                    // Records the opened folder's own name; Back and the breadcrumb handlers
                    // overwrite it before listing a parent, so the folder just left is highlighted
                    // there.
                    LastFolderName = GetLastFolderNnme(newPath);

                    FileIsLoadSucceed = true;
                    // From here on RefreshList is allowed to relist.
                    IsListRefreshing = true;
                }));

                // Queued after the UI update above. Both go through Dispatcher.BeginInvoke at the
                // same priority, so UpdateItemSize runs after the rows exist.
                UpdateItemSize();
            }
            catch (Exception e)
            {
                // On any failure the adb caches are dropped and refreshing is blocked until a
                // later listing succeeds.
                ADB_FolderInfos.Clear();
                ADB_Strlist.Clear();
                IsListRefreshing = false;
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Returns the last segment of an adb path, e.g. "/DCIM/Camera" gives "Camera" and "/"
        /// gives an empty string; errors are logged and also give an empty string.
        /// </summary>
        private string GetLastFolderNnme(string path)
        {
            string newPath = path.Replace("//", "/");
            string name = "";
            try
            {
                if (!newPath.Equals("/"))
                {
                    if (name.EndsWith("/"))
                    {
                        _logger.Info(string.Format("GetLastFolderNnme > newPath = {0}",newPath));
                        newPath = newPath.Substring(0,newPath.Length-2);
                        _logger.Info(string.Format("GetLastFolderNnme > newPath = {0}", newPath));
                    }
                    int index = newPath.LastIndexOf("/");
                    _logger.Info(string.Format("GetLastFolderNnme > index = {0}",index));
                    name = newPath.Substring(index + 1);
                    _logger.Info(string.Format("GetLastFolderNnme > name = {0}",name));
                    return name;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            return name;
        }


        /// <summary>
        /// Adjusts the cached entry count of a folder's parent after an item is added (isDelete
        /// false) or removed. type 1 marks the item as a folder, so its own cache entry is dropped
        /// first. Items directly in "sdcard" are ignored. When no parent entry exists, an add
        /// creates one with count 1 and a delete changes nothing; an existing count never goes
        /// below 0.
        /// </summary>
        public void UpdateFolderCount(string fullName,bool isDelete = false,int type=0)
        {
            try
            {
                fullName = fullName.Replace("//","/");
                _logger.Info(string.Format("UpdateFolderCount > fullName = {0} ",fullName));

                // Path.GetDirectoryName returns backslashes on Windows, so "sdcard/DCIM/a.jpg"
                // becomes "sdcard\DCIM" and is turned back into "sdcard/DCIM".
                string parentPath = Path.GetDirectoryName(fullName).Replace("\\", "/");
                _logger.Info(string.Format("UpdateFolderCount > parentPath = {0}",parentPath));

                if (type == 1)
                {
                    // Stops at the first match, so only one entry with that FullName is removed.
                    for (int i = 0; i < ADB_FolderInfos.Count; i++) {
                        if (fullName.Equals(ADB_FolderInfos[i].FullName))
                        {
                            _logger.Info("UpdateFolderCount > delete folder ok");
                            ADB_FolderInfos.RemoveAt(i);
                            break;
                        }
                    }
                }

                FolderCountInfo info  = ADB_FolderInfos.Find(o=> o.FullName.Equals(parentPath));
                if (!"sdcard".Equals(parentPath))
                {
                    if (info == null)
                    {
                        if (!isDelete)
                        {
                            _logger.Info("UpdateFolderCount > new add count + 1");
                            FolderCountInfo fInfo = new FolderCountInfo();
                            fInfo.ParentPath = parentPath;
                            fInfo.FullName = fullName;
                            fInfo.Count = 1;
                            ADB_FolderInfos.Add(fInfo);
                        }
                        else
                        {
                            _logger.Info("UpdateFolderCount > delete ");
                        }

                    }
                    else
                    {
                        _logger.Info("UpdateFolderCount >  change count");
                        if (isDelete)
                        {
                            if (info.Count > 0)
                            {
                                info.Count = info.Count - 1;
                            }
                            else
                            {
                                info.Count = 0;
                            }
                            
                        }
                        else
                        {
                            info.Count = info.Count + 1;
                        }
                        _logger.Info(string.Format("UpdateFolderCount >  === {0}", info.Count));
                    }
                }

            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Returns false as soon as a cached entry has ParentPath equal to fullPath, meaning the
        /// subfolder counts of that folder are already known. It returns true when the cache is
        /// empty or has no such entry.
        /// </summary>
        private bool IsNeedUpdateSize(string fullPath)
        {
            fullPath = fullPath.Replace("//", "/");
            _logger.Info(string.Format("IsNeedUpdateSize > fullPath = {0}", fullPath));
            if (ADB_FolderInfos.Count > 0)
            {
                for (int i = 0; i < ADB_FolderInfos.Count; i++)
                {
                    FolderCountInfo info = ADB_FolderInfos[i];
                    if (info != null)
                    {
                        if (fullPath.Equals(info.ParentPath))
                        {
                            return false;
                        }
                    }

                }
            }
            return true;
        }

        /// <summary>
        /// Escapes round brackets for the phone shell, e.g. "a(1)" becomes "a\(1\)".
        /// </summary>
        private string ConvertSpecialStr(string path)
        {
            return path.Replace("(", "\\(").Replace(")", "\\)");
        }

        /// <summary>
        /// One single-quoted device shell word for a path, taking back the bracket escapes that
        /// ConvertSpecialStr put in; double quotes are escaped for the adb command line.
        /// </summary>
        private string ToShellArg(string value)
        {
            // Undoes ConvertSpecialStr so the bracket is not escaped twice inside single quotes,
            // e.g. "sdcard/a\(1\)" becomes "sdcard/a(1)" and then "'sdcard/a(1)'".
            value = value.Replace("\\(", "(").Replace("\\)", ")");
            // Inside single quotes only a quote needs care: each ' becomes '\'' (close, escaped
            // quote, reopen), so "it's" becomes 'it'\''s'.
            string quoted = "'" + value.Replace("'", "'\\''") + "'";
            // Follows Windows command-line argument rules: backslashes just before a double quote
            // are doubled and the quote is escaped, so a " in a name reaches adb unchanged.
            // Example: a"b becomes 'a\"b'.
            return Regex.Replace(quoted, "(\\\\*)\"", "$1$1\\\"");
        }

        /// <summary>
        /// Extracts the file name from one `ls -Al` line and keeps embedded spaces. With exactly 8
        /// tokens the last token is the name. With more, it finds the time token plus a space and
        /// skips 6 characters (5 for HH:MM plus the space). Example: "... 12 D 10:00 my file.txt"
        /// gives "my file.txt". When nothing is found, or on an error, it returns "Temp".
        /// </summary>
        private string getNewName(string res)
        {
            string name = "Temp";
            try
            {
                var info = res.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (info != null && info.Length >= 8)
                {
                    if (info.Length == 8)
                    {
                        name = info[7];
                    }
                    else
                    {                       
                        int index = res.IndexOf(info[6] + " ");
                        if (index > 0)
                        {
                            name = res.Substring(index + 6);
                            _logger.Info(string.Format("getNewName > name ={0}" , name));
                        }

                    }
            
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            return name;
        }

        /// <summary>
        /// For every listed folder still showing 0 entries, counts its entries through adb on a
        /// pool thread and posts the text and a cache entry back to the UI thread. The awaits
        /// inside the loop make the adb calls run one after another rather than all at once.
        /// </summary>
        private async void  UpdateItemSize()
        {
            await Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
             {
                 try
                 {
                     _logger.Info("==== UpdateItemSize  ====");

                     for (int i = 0; i < rootList.Items.Count; i++)
                     {
                         ListViewItem item = rootList.Items[i] as ListViewItem;
                         if (item != null)
                         {
                             var info = item.DataContext as FolderInfo;
                             // FolderItemCount is 0 both for folders that are truly empty and for
                             // folders whose count was not in the cache, so both kinds are
                             // recounted.
                             if (info.Type == 1 && info.FolderItemCount == 0)
                             {
                                 await Task.Run(()=> {
                                     // The count text comes straight from `wc -l`.
                                     string count = getFolderCount(info.FullName);
                                     Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                     {
                                         try
                                         {
                                             // The label is set before parsing, so a non-numeric
                                             // result still appears in the label, but no cache
                                             // entry is added because int.Parse throws into the
                                             // catch.
                                             info.Size = "共" + count + "个文件";
                                             FolderCountInfo fInfo = new FolderCountInfo();
                                             fInfo.FullName = info.FullName;
                                             // Stores the parent with a trailing slash, e.g.
                                             // "sdcard/DCIM/Camera" gives "sdcard/DCIM/", matching
                                             // the key that ADB_ShowItem passes to
                                             // IsNeedUpdateSize.
                                             string parentPath = Path.GetDirectoryName(info.FullName).Replace("\\", "/") + "/";
                                             fInfo.ParentPath = parentPath.Replace("//", "/");
                                             fInfo.Count = int.Parse(count);
                                             ADB_FolderInfos.Add(fInfo);
                                         }
                                         catch (Exception e)
                                         {
                                             _logger.Error(e);
                                         }
                                     }));
                                 });
                             }
                         }
                     }
                    
                 }
                 catch (Exception e)
                 {
                     _logger.Info(e);
                 }
             }));
        }



        /// <summary>
        /// Runs adb with the given arguments and blocks until it exits. Output lines are delivered
        /// through Process_OutputDataReceived into ADB_Strlist, and the returned string is always
        /// empty, so callers must read ADB_Strlist.
        /// </summary>
        private string RunResult(string command)
        {
            Process p = new Process();
            p.StartInfo.FileName = "adb";
            p.StartInfo.Arguments = command;
            p.StartInfo.UseShellExecute = false;    //不启用shell启动进程  
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true; //把外部程序错误输出写到StandardError流中    
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.StandardOutputEncoding = Encoding.UTF8;
            p.Start();
            // The handler is attached before BeginOutputReadLine, so the redirected lines are
            // buffered until reading starts and none reach the stream without a listener.
            p.OutputDataReceived += Process_OutputDataReceived;

            p.BeginOutputReadLine();
            //取消打开标准输出流的异步数据接收通知（即同步接收）    
            p.CancelOutputRead();

            //以异步方式启动打开标准输出流的数据接收通知    
            p.BeginOutputReadLine();

            // The parameterless WaitForExit also waits for redirected asynchronous output to reach
            // end of stream, so ADB_Strlist is complete when this returns.
            p.WaitForExit();
            return "";

        }

        /// <summary>
        /// Keeps non-empty lines other than a bare "total". A header such as "total 24" passes this
        /// filter, but ADB_ShowItem ignores it because it has fewer than 8 tokens.
        /// </summary>
        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            string strData = e.Data;
            if (!"".Equals(strData) && strData != null
                && !"total".Equals(strData.Trim()))
            {
                ADB_Strlist.Add(strData);
            }
        }


        /// <summary>
        /// Lists a folder with `ls -Al` (almost-all, long form) on the selected device. folderName
        /// "/DCIM" becomes the shell word 'sdcard/DCIM', resolved against the shell's working
        /// directory. The returned text is empty; the listing itself lands in ADB_Strlist.
        /// </summary>
        private string getFolder(string folderName)
        {
            //手机序列号
            string phoneNum = AppManager.Instance.MainViewModel.SelectEndUser.DeviceId;

            string path = "sdcard" + folderName;
            string command = string.Format(@"-s {0} shell ""ls -Al  {1}""", phoneNum, ToShellArg(path));
            _logger.Info(string.Format("getFolder > commond = {0}", command));    
            return RunResult(command).Trim('\n').Trim('\r');
        }


        /// <summary>
        /// Counts a folder's entries, hidden ones included, by piping `ls -A` into `wc -l`. The
        /// command text starts with "adb" and goes through AppManager's RunResult, not the local
        /// one. Line breaks are stripped, e.g. "12\r\n" gives "12".
        /// </summary>
        private string getFolderCount(string path)
        {
            //手机序列号
            string phoneNum = AppManager.Instance.MainViewModel.SelectEndUser.DeviceId;

            string command = string.Format("adb  -s {0} shell \" ls -A {1} | wc -l\" ", phoneNum, ToShellArg(path));
            string count = AppManager.Instance.RunResult(command);
            return count.Replace("\r", "").Replace("\n", "");
        }


        /// <summary>
        /// Opens a folder given as a path beginning with "sdcard", with either slash style, lists
        /// it, and rebuilds the breadcrumb when that folder differs from the current one.
        /// selectName, when given, is highlighted after the listing. Empty or null input is
        /// ignored.
        /// </summary>
        public void UpdateListForADB(string path,string selectName="")
        {
            _logger.Info(string.Format("UpdateListForADB > patch = {0} currentADBPath = {1} selectName = {2}",path,currentADBPath,selectName));
            if ("".Equals(path) || path == null)
            {
                _logger.Info("UpdateListForADB > patch  is null");
                return;
            }

            try
            {
                // Example: "sdcard\DCIM\Camera" becomes "sdcard/DCIM/Camera/", and dropping the 7
                // characters of "sdcard/" gives "DCIM/Camera/". A bare "sdcard" becomes "sdcard/"
                // and also ends up empty.
                string newPath = path.Replace("\\", "/") + "/";
                _logger.Info(string.Format("UpdateListForADB > 1 newPath  = {0}", newPath));
                if (newPath.Equals("sdcard"))
                {
                    newPath = "";
                }
                else
                {
                    newPath = newPath.Substring(7);
                }

                _logger.Info(string.Format("UpdateListForADB > 2 newPath = {0}", newPath));
                // isDoubleClick is false, so "/" + newPath is listed no matter what currentADBPath
                // holds.
                ADB_ShowItem(newPath,false,selectName);

                if (currentADBPath != newPath)
                {
                    // Example: "DCIM/Camera/" splits into DCIM and Camera, giving the breadcrumb
                    // paths "sdcard/DCIM/" and "sdcard/DCIM/Camera/". dirCount is raised once per
                    // segment on top of its current value.
                    string[] info = newPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    currentADBPath = newPath;
                    _logger.Info(string.Format("UpdateListForADB currentADBPath = {0}, path = {1}", currentADBPath, newPath));
                    if (info != null && info.Length > 0)
                    {
                        string fPath = "sdcard/";
                        topListInfo.Clear();
                        for (int i = 0; i < info.Length; i++) {

                            fPath = fPath + info[i] + "/";
                            _logger.Info(string.Format("name = {0} allPath = {1}", info[i], fPath));

                            dirCount++;
                            PathInfo pInfo = new PathInfo();
                            pInfo.FullPath = fPath;
                            pInfo.Name = info[i];
                            topListInfo.Add(pInfo);
                        }
                        UpdateTopListUi();
                    }
                }
               
            }
            catch (Exception e)
            {

                _logger.Info(e);
            }
            
        }

  
        /// <summary>
        /// Returns the control to its empty state when no device is selected or the connection is
        /// down. Lists and navigation are cleared only when something was shown (rows present or
        /// depth above 0), and the loading visuals are restored. The flags and the static device
        /// cache below are reset on every call, so the next CurrentMediaDevice read detects the
        /// device again.
        /// </summary>
        public void ClearData()
        {
            _logger.Info("====== into ClearData ==========");
            try
            {
                if (AppManager.Instance.MainViewModel.SelectEndUser == null||
                    !AppManager.Instance.MainViewModel.IsConnect)
                {
                    if (rootList.Items != null)
                    {
                        if (rootList.Items.Count > 0 || dirCount > 0)
                        {
                            rootList.Items.Clear();
                            Top_FolderList.Items.Clear();
                            transInfos.Clear();
                            TempFileInfoList.Clear();
                            topListInfo.Clear();
                            filesListInfo.Clear();
                            deleteInfos.Clear();
                            ADB_Strlist.Clear();
                            ADB_FolderInfos.Clear();

                            InitFloderName = "";
                            currentADBPath = "";
                            LastFolderName = "";
                            IsListRefreshing = false;
                            dirCount = 0;
                            topText.Visibility = Visibility.Visible;
                            topText_more.Visibility = Visibility.Collapsed;

                            image.Visibility = Visibility.Visible;
                            imageFiled.Visibility = Visibility.Collapsed;
                            ToastView.Text = "努力加载中...";

                            _logger.Info("====== ClearData  all ==========");
                        }                   
                    }
                }
                IsPreloading = false;
                FileIsLoadSucceed = false;
                IsPTPModel = false;
                IsHaveFolder = false;
                AppManager.Instance.IsRefreshWorking = false;

                _mediaDevice = null;
                _driveses = null;

            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary> 
        /// ulong类型数据转换成文件大小KB数据 
        /// </summary> 
        /// <param name="value"></param> 
        /// <returns></returns> 
        private string ConvertSize(ulong value)
        {
            // Rounds up to whole kilobytes and formats them with group separators: 1536 bytes is
            // 1.5, which becomes "2 KB"; 2,000,000 bytes is 1953.125, which becomes "1,954 KB".
            // The separator depends on the current culture.
            long convertedValue = (long)Math.Ceiling((value / 1024.0));
            return String.Format(@"{0:N0} KB", convertedValue);
        }

        /// <summary>
        /// Double-click on a folder row opens it through the MTP listing by full name; files are
        /// ignored.
        /// </summary>
        private void rootList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ListViewItem selectItem = rootList.SelectedItem as ListViewItem;
            if (selectItem == null)
            {
                return;
            }

            FolderInfo info = selectItem.DataContext as FolderInfo;
            if (info.Type == (int)EmArtManage.EM_DIR)
            {
                UpdateFileList(info.FullName, EmUpdateType.DIR_CLICK);
                currentPath = info.FullName;
                dirCount++;

            }

        }
        /// <summary>
        /// First MTP load. It shows the loading state on the UI thread, connects the device and
        /// reads the root folder name if none is known, then lists that root on a pool thread with
        /// the stored sort rule. The device is disconnected after the name is read; UpdateFileList
        /// reconnects it through GetAvailableDevice.
        /// </summary>
        private void DoFirstUpdate(MediaDevice device)
        {
            _logger.Info(" DoFirstUpdate   ---> start ");

            //重置大小
            Application.Current.Dispatcher.Invoke(() => {

                //刚进来时，文件列表未加载出来前，显示loading状态
                {
                    image.Visibility = Visibility.Visible;
                    imageFiled.Visibility = Visibility.Collapsed;
                    ToastView.Text = "努力加载中...";

                    // The "no path" caption shows only while the breadcrumb is empty, and the
                    // breadcrumb caption only once it has entries.
                    topText.Visibility = Top_FolderList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    topText_more.Visibility = Top_FolderList.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                }
            });

            //排序规则 type =0 使用名称 1= 时间 2=大小
            int index = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "AToWSortFiles", 0);


            device.Connect(MediaDeviceAccess.Default, MediaDeviceShare.Default);

            if ("".Equals(InitFloderName))
            {
                InitFloderName = device.GetOriginalName(device);
                // A name containing ':' is dropped, leaving the root empty so UpdateFileList asks
                // the device again.
                if (!"".Equals(InitFloderName) && InitFloderName.Contains(":"))
                {
                    InitFloderName = "";
                }
                _logger.Info(string.Format(" DoFirstUpdate  InitFloderName    --->  name =  {0}", InitFloderName));
                device.Disconnect();

                currentPath = InitFloderName;
                isAlreadReset = true;

                Task.Run(() => {
                    AppManager.Instance.ListSortRule = GetSortRule(index);
                    UpdateFileList(InitFloderName, EmUpdateType.DIR_CLICK);
                    IsPreloading = false;
                });
            }
            else
            {
                _logger.Info("====== InitFloderName have a value ==========");
                // When the root name is already known and nothing is heading to the phone, a
                // device reporting no drives counts as not yet in file-transfer mode, and the load
                // stops.
                if (CurrentTransCount() == 0 && device.GetDrives() == null)
                {
                    _logger.Info("=== not connect MTP ===");
                    device.Disconnect();
                    return;
                }

                isAlreadReset = true;
                Task.Run(() =>
                {
                    AppManager.Instance.ListSortRule = GetSortRule(index);
                    UpdateFileList(InitFloderName, EmUpdateType.DIR_CLICK);
                    IsPreloading = false;
                });
            }

            _logger.Info(" DoFirstUpdate   ---> end ");
        }

        /// <summary>
        /// Maps the stored index to a sort rule: 0 name, 1 date, 2 size, and any other value falls
        /// back to name.
        /// </summary>
        private EmSortRule GetSortRule(int index)
        {
            if (index == 0)
            {
                return EmSortRule.NAME_SORT;
            }
            else if(index == 1)
            {
                return EmSortRule.DATE_SORT;
            }
            else if (index == 2)
            {
                return EmSortRule.SIZE_SORT;
            }
            return EmSortRule.NAME_SORT;
        }

        /// <summary>
        /// Starts the MTP load only when nothing is shown and the view is at the root. If no device
        /// is usable yet, it tries once more after 3 seconds, because the device's file list may
        /// not be ready, and shows the failure toast if that retry also finds none.
        /// </summary>
        private void LoadListToShow()
        {
            _logger.Info("== into  LoadListToShow  ===");
            if (rootList.Items != null)
            {
                _logger.Info(string.Format("== LoadListToShow > Items.Count = {0} , dirCount = {1}",rootList.Items.Count,dirCount));
                if (rootList.Items.Count == 0 && dirCount == 0)
                {
                    _logger.Info("== LoadListToShow start normal load file ===");
                    isAlreadReset = false;

                    _logger.Info(string.Format("LoadListToShow InitFloderName = {0}", InitFloderName));

                    var device = GetAvailableDevice();
                    if (device != null)
                    {
                        _logger.Info(" DoFirstUpdate step 1");
                        DoFirstUpdate(device);
                        return;
                    }
                
                    DelayWorker.DelayInvoke(3000, new Action(() => {

                        //此处防止MTP设备的文件列表未初始化完成
                        try
                        {
                            var device1 = GetAvailableDevice();
                            if (device1 == null)
                            {
                                ResetToast();
                            }
                            else
                            {
                                _logger.Info(" DoFirstUpdate step 2");
                                DoFirstUpdate(device1);
                            }

                        }
                        catch (Exception e)
                        {
                            ResetToast();
                            _logger.Error(e);
                            _logger.Info("ShowOrHide exception 2");
                        }

                    }));
                }
            }
        }

        /// <summary>
        /// Runs 10 seconds after a load request that arrived during the preload; if the preload is
        /// still marked running and nothing is listed at the root, it gives up and shows the
        /// failure toast.
        /// </summary>
        private void SecondaryCheck()
        {
            _logger.Info(string.Format(" == SecondaryCheck IsPreloading = {0} ===",IsPreloading));

            if (IsPreloading && rootList.Items != null)
            {
                _logger.Info(string.Format(" == SecondaryCheck  Items.Count = {0} , dirCount = {1}", rootList.Items.Count, dirCount));
                if(rootList.Items.Count == 0 && dirCount == 0) {
                    ResetToast();
                }
            }
        }

        /// <summary>
        /// 控制FileManager界面的显享与隐藏，即文管的显示与隐藏(主要是字体状态)
        /// </summary>
        public async void ShowOrHide(bool isInitLoad =false )
        {
            // isInitLoad true starts the adb preload directly on the calling thread. Otherwise a
            // pending cancel is consumed once; the MTP load runs on a pool thread when no preload
            // is active, and a delayed check is scheduled instead when one is.
            try
            {
                _logger.Info("==  ShowOrHide  start ===");

                // Invoke runs synchronously on the UI thread. The return inside it only leaves the
                // lambda, so loading below still proceeds when the list is hidden for lack of a
                // device.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    rootList.Visibility = Visibility.Visible;
                    if (AppManager.Instance.MainViewModel.SelectEndUser == null ||
                       !AppManager.Instance.MainViewModel.IsConnect)
                    {
                        rootList.Visibility = Visibility.Collapsed;
                        _logger.Info("==  ShowOrHide  rootList hide ===");
                        return;
                    }
                   
                }));

                if (isInitLoad)
                {
                    IsPreloading = true;
                    _logger.Info("== ShowOrHide > by  Preloading  ===");
                    ADB_ShowItem();
                }
                else
                {
                    _logger.Info(string.Format("== ShowOrHide >  by btn normal load === {0} IsCancelWorking = {1}",IsPreloading, AppManager.Instance.IsCancelWorking));
                    // The cancel request is consumed here, so only one load request is skipped per
                    // cancel.
                    if (AppManager.Instance.IsCancelWorking)
                    {
                        AppManager.Instance.IsCancelWorking = false;
                        return;
                    }
                    
                    if (!IsPreloading)
                    {
                        await Task.Run(() => {

                            // While AppManager reports a refresh in progress, no second load is
                            // started.
                            if (!AppManager.Instance.IsRefreshWorking)
                            {
                                LoadListToShow();
                            }
                            else
                            {
                                _logger.Info("== IsRefreshWorking is true ====");
                            }

                        });
                    }
                    else
                    {
                        _logger.Info("==IsPreloading running ，so return ===");
                        // Any pending check is cleared before a new one is scheduled, so repeated
                        // requests keep a single check, counted from the latest request.
                        DelayWorker.CancelInvoke(SecondaryCheck);
                        DelayWorker.DelayInvoke(10000, SecondaryCheck);
                    }
                  
                }
               
                _logger.Info("==  ShowOrHide  end ===");

            }
            catch (Exception e)
            {
                IsFirstLoad = false;

                _logger.Error("ShowOrHide ==>" + e);

                ResetToast();
            }

        }



        /// <summary>
        /// Relists currentPath through the MTP path on the UI dispatcher.
        /// </summary>
        public void UpdateCurrentList()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateFileList(currentPath, EmUpdateType.DIR_CLICK);
            }));
        }

        /// <summary>
        /// A failed load means no rows and root depth. An empty folder reached by navigation has
        /// dirCount above 0 and is not treated as a failure.
        /// </summary>
        public bool IsLoadFail()
        {
            if (rootList.Items != null)
            {
                if (rootList.Items.Count > 0)
                    return false;

                if(dirCount > 0)
                    return false;

                return true;
            }

            return true;
        }

        /// <summary>
        /// Static device cache shared by every instance; ClearData, ResetToast and DoExceptionTask
        /// null it so the next read of CurrentMediaDevice detects the device again.
        /// </summary>
        static MediaDevice _mediaDevice;

        static MediaDriveInfo[] _driveses;

        public static MediaDevice CurrentMediaDevice
        {
            get {

                if (_mediaDevice == null)
                {
                    _mediaDevice = GetCurrentDevice();
                }
                return _mediaDevice; }
        }

        /// <summary>
        /// The drive list is fetched once per cached device. If GetDrives returns null, the field
        /// stays null and the device is asked again on the next read.
        /// </summary>
        public static MediaDriveInfo[] CurrentDriveses
        {
            get
            {
                if (CurrentMediaDevice != null && _driveses == null)
                {
                    _driveses = CurrentMediaDevice.GetDrives();
                }
                return _driveses;
            }
        }

        /// <summary>
        /// With exactly one media device connected, that device is used. Otherwise it matches the
        /// selected user's name against FriendlyName, skipping names that contain ':', or against
        /// Description when FriendlyName is empty. It returns null when nothing matches.
        /// </summary>
        public static MediaDevice GetCurrentDevice()
        {
            string UserName = "";
            if (AppManager.Instance.MainViewModel.SelectEndUser != null)
            {
                UserName = AppManager.Instance.MainViewModel.SelectEndUser.UserName;
            }

            if (MediaDevice.GetDevices().Count() == 1)
            {
                _logger.Info("==== use default device ===");
                return MediaDevice.GetDevices().FirstOrDefault();
            }

            return MediaDevice.GetDevices().FirstOrDefault(o => "".Equals(o.FriendlyName)? o.Description.Equals(UserName): !o.FriendlyName.Contains(":") && o.FriendlyName.Equals(UserName));
        }

        /// <summary>
        /// Picks a list icon from the file name's ending, compared in lower case, e.g. "Song.MP3"
        /// gets the music icon; empty names and unknown endings get the generic file icon.
        /// </summary>
        public string GetFileIconPath(string FileName)
        {
            string resPath = "pack://application:,,,/Images/FileManager/";
            var ext = "Icon_File.png";
            if (string.IsNullOrEmpty(FileName))
            {
                return resPath + ext;
            }

            FileName = FileName.ToLower();
            if (FileName.EndsWith("txt"))
            {
                ext = "Icon_TXT.png";
            }
            else if (FileName.EndsWith("mp3")|| FileName.EndsWith("wav")
                || FileName.EndsWith("wma") || FileName.EndsWith("m4a"))
            {
                ext = "Icon_Music.png";
            }
            else if (FileName.EndsWith("pdf"))
            {
                ext = "Icon_PDF.png";
            }
            else if (FileName.EndsWith("ppt") || FileName.EndsWith("pptx"))
            {
                ext = "Icon_PPT.png";
            }
            else if (FileName.EndsWith("doc") || FileName.EndsWith("docx"))
            {
                ext = "Icon_Word.png";
            }
            else if (FileName.EndsWith("xls")|| FileName.EndsWith("xlsx"))
            {
                ext = "Icon_Excel.png";
            }
            else  if (FileName.EndsWith("png") || FileName.EndsWith("jpg") )
            {
                ext = "Icon_Image.png";
            }
            else if(FileName.EndsWith("apk"))
            {
                ext = "Icon_APK.png";
            }

            return resPath + ext;
        }

        /// <summary>
        /// Linear search of the directory cache by exact FullPath; it returns null when the folder
        /// was never cached.
        /// </summary>
        private MediaDirectoryInfo getCurrentDirectoryInfo(string path)
        {
            foreach (TempFilesInfo item in TempFileInfoList)
            {
                if (item != null && item.FullPath.Equals(path))
                {
                    return item.Info;
                }
            }
            return null;
        }
        /// <summary>
        /// Duplicate test for the directory cache: it returns true for the first entry with the
        /// same FullPath. The two child enumerations query the device for each such entry.
        /// </summary>
        private bool IsHaveInfo(TempFilesInfo tInfo)
        {

            foreach (TempFilesInfo item in TempFileInfoList)
            {
                if (item.FullPath.Equals(tInfo.FullPath))
                {
                    int childCount1 = tInfo.Info.EnumerateDirectories().Count();
                    int childCount = item.Info.EnumerateDirectories().Count();
                    if (item.Id == item.Id)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the breadcrumb from an MTP path with backslashes. The first character is
        /// dropped, and the first segment, the storage root, is skipped. Example: "\S\DCIM\Camera"
        /// gives the entries DCIM and Camera, with paths InitFloderName + "\DCIM" and then +
        /// "\Camera", and dirCount 2. A path with one segment clears the breadcrumb and leaves
        /// dirCount 0.
        /// </summary>
        private void AddTopListInfo(string path)
        {
            try
            {
                if ("".Equals(path) || path == null)
                {
                    return;
                }

                var index = path.Substring(1).Split('\\');
                string parentPath = "";
                if (index != null)
                {
                    dirCount = 0;
                    topListInfo.Clear();
                    Top_FolderList.Items.Clear();
                    if (index.Count() > 1)
                    {

                        for (int i = 1; i < index.Count(); i++)
                        {
                            PathInfo info = new PathInfo();
                            if (topListInfo.Count > 0)
                            {
                                var tPath = parentPath + "\\" + index[i];
                                info.FullPath = tPath;
                                parentPath = tPath;
                            }
                            else
                            {
                                info.FullPath = InitFloderName + "\\" + index[i];
                                parentPath = info.FullPath;
                            }
                            info.Name = index[i];
                            topListInfo.Add(info);
                            dirCount++;
                        }
                        UpdateTopListUi();
                    }

                }
            }
            catch (Exception e)
            {

                _logger.Info(e);
            }
        }


        /// <summary>
        /// Lists a folder through MTP by name, empty meaning the device root. Folders come first,
        /// each with an entry count, then files with size and date. The rows are sorted by
        /// ListSortRule and posted to rootList, and selectName is highlighted. Device lookups are
        /// cached in TempFileInfoList. Errors show the failure toast, and a COM error also resets
        /// the cached device.
        /// </summary>
        public void UpdateFileList(string name, EmUpdateType type, string selectName = "")
        {

            try
            {
                _logger.Info(string.Format("==  into  UpdateFileList  == {0}", selectName));

                var device = GetAvailableDevice();
                if (device == null)
                {
                    _logger.Info("  UpdateFileList  -> device is null");
                    if (AppManager.Instance.MainViewModel.ShowFileManager)
                    {
                        ResetToast();
                    }
          
                    return;
                }

                _logger.Info(string.Format(" ==  device Name = {0} Protocol = {1} , DeviceType = {2} , Transport = {3}",
                    device.FriendlyName, device.Protocol, device.DeviceType, device.Transport));
                // A device is rejected only when it is neither a phone nor on USB, so a phone on
                // any transport or any USB device passes.
                if (DeviceType.Phone != device.DeviceType &&
                    DeviceTransport.USB != device.Transport)
                {
                    _logger.Info("UpdateFileList > device is not phone");
                    ResetToast();
                    return;
                }

                // An empty name means the root: the first call reads it from the device and stores
                // it, later calls reuse it.
                if ("".Equals(name))
                {
                    if ("".Equals(InitFloderName))
                    {
                        name = device.GetOriginalName(device);
                        InitFloderName = name;
                    }
                    else
                    {
                        name = InitFloderName;
                    }
                }

                if ("".Equals(name))
                {
                    return;
                }

                //通过create folder创建目录时，当前路径为空，需更改当前路径
                if ("".Equals(currentPath))
                {
                    currentPath = name;
                }

                //到达手机当前目录的信息
                _logger.Info(string.Format(" UpdateFileList -- > name = {0}", name));
                IEnumerable<MediaFileInfo> filesStream = null;
                IEnumerable<MediaDirectoryInfo> childrenDirs = null;

                MediaDirectoryInfo info = null;

                //传输时，会大量占用USB资源，导致文管加载不出来
                //因此传输时不加载所有手机文件，而是用本地缓存取到的文件来显示
                if (CurrentToPhoneTransCount() > 0)
                {
                    if(TempFileInfoList == null)
                    {
                        return;
                    }

                    MediaDirectoryInfo info2 = getCurrentDirectoryInfo(name);
                    if (info2 != null)
                    {
                        filesStream = info2.EnumerateFiles();
                        childrenDirs = info2.EnumerateDirectories();
                    }
                    else
                    {
                        ShowToastUI("资源被占用，请稍后重试。");

                        return;
                    }

                }
                else
                {

                    MediaDirectoryInfo info1 = getCurrentDirectoryInfo(name);
                    if (info1 != null) {
                        filesStream = info1.EnumerateFiles();
                        childrenDirs = info1.EnumerateDirectories();
                    }
                    else
                    {
                        if (!device.IsConnected)
                        {
                            _logger.Info(" == device  not connect MTP ==");
                            return;
                        }

                        // Cached right after the lookup so later visits to this folder skip the
                        // device query.
                        info = device.GetDirectoryInfo(name);
                        TempFilesInfo tInfo = new TempFilesInfo();
                        tInfo.FullPath = name;
                        tInfo.Info = info;
                        tInfo.Id = info.Id;
                        if (!IsHaveInfo(tInfo))
                        {
                            TempFileInfoList.Add(tInfo);
                        }


                        if (info == null)
                        {
                            _logger.Info(" UpdateFileList info is null ");
                            return;
                        }
                        filesStream = info.EnumerateFiles();
                        childrenDirs = info.EnumerateDirectories();
                    }

                }




                if (filesStream != null && childrenDirs != null)
                {
                    // A non-empty selectName means a jump to a specific folder, so the breadcrumb
                    // is rebuilt from that path and it becomes the current one.
                    if (!"".Equals(selectName))
                    {
                        AddTopListInfo(name);
                        currentPath = name;
                    }

                    //进行加载中标志替换
                    _logger.Info("====  FilesPreChange ===");


                    //设置图片路径
                    string resPath = "pack://application:,,,/Images/FileManager/";
                    string folderPath = resPath + "Icon_Folder.png";
                    String filePath = resPath + "Icon_File.png";
                 
                    List<FolderInfo> temp = new List<FolderInfo>();
                    //首先先加载文件夹进来
                    foreach (var item in childrenDirs)
                    {
                        var eachItem = new FolderInfo();
                        eachItem.Name = item.Name;
                        eachItem.ICON = folderPath;

                        //文件数是从缓存中取
                        MediaDirectoryInfo info2 = getCurrentDirectoryInfo(item.FullName);
                        if (info2 != null)
                        {
                            var files = info2.EnumerateFiles();
                            var Dirs = info2.EnumerateDirectories();
                            int result = files.Count() + Dirs.Count();
                            eachItem.Size = "共" + result + "个文件";
                        }
                        else
                        {
                            if (!device.IsConnected)
                            {
                                device.Connect(MediaDeviceAccess.Default, MediaDeviceShare.Default);
                            }

                            MediaDirectoryInfo info1 = device.GetDirectoryInfo(item.FullName);
                            TempFilesInfo tInfo = new TempFilesInfo();
                            tInfo.FullPath = item.FullName;
                            tInfo.Info = info1;
                            tInfo.Id = info1.Id;
                            if (!IsHaveInfo(tInfo))
                            {
                                TempFileInfoList.Add(tInfo);
                            }
                            int childrenCount = device.GetDirectoryInfo(item.FullName).GetChildrenCount();
                            eachItem.Size = "共" + childrenCount + "个文件";
                        }
                        eachItem.FileSize = 0;

                        // The cast fails on a null LastWriteTime, and the catch then abandons the
                        // whole listing.
                        DateTime time = (DateTime)item.LastWriteTime;

                        eachItem.Date = time.ToString("yyyy-MM-dd HH:mm:ss") ?? "";
                        eachItem.Type = (int)EmArtManage.EM_DIR;
                        eachItem.FullName = item.FullName;
                        temp.Add(eachItem);
                    }

                    foreach (var item in filesStream)
                    {

                        var eachItem = new FolderInfo();
                        eachItem.Name = item.Name;

                        eachItem.ICON = GetFileIconPath(item.FullName);

                        //如果由空格开头，在显示的大小前，必须加个空格。否则删除会报错，需要手动删opt底下的文件
                        //删除文件时其原因就是用Trim()清除文件空格时，误把路径里的文件名的空格清除觉，导致光标定位不到具体文件，就删不掉
                        if (eachItem.Name.StartsWith(" "))
                        {
                            eachItem.Size = " " + ConvertSize(item.Length);
                        }
                        else
                        {
                            eachItem.Size = ConvertSize(item.Length);
                        }

                        eachItem.FileSize = (long)item.Length;

                        DateTime time = (DateTime)item.LastWriteTime;

                        eachItem.Date = time.ToString("yyyy-MM-dd HH:mm:ss") ?? "";

                        eachItem.Type = (int)EmArtManage.EM_FILE;
                        eachItem.FullName = item.FullName;
                        temp.Add(eachItem);
                        // Files are appended without clearing first, so rows from earlier listings
                        // stay available to GetFilesSize.
                        filesListInfo.Add(eachItem);
                    }


                    if (AppManager.Instance.ListSortRule == EmSortRule.NAME_SORT)
                    {
                        temp.Sort(AppManager.Instance.NameCompare);
                    }
                    else if (AppManager.Instance.ListSortRule == EmSortRule.DATE_SORT)
                    {
                        temp.Sort(AppManager.Instance.DateCompare);
                    }
                    else if (AppManager.Instance.ListSortRule == EmSortRule.SIZE_SORT)
                    {
                        temp.Sort(AppManager.Instance.SizeCompare);
                    }

                    // The rows are built off the UI thread, and only clearing and refilling
                    // rootList is posted to the dispatcher.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _logger.Info(string.Format("=== is update ok === SortRule = {0}   count = {1} {2}", AppManager.Instance.ListSortRule, TempFileInfoList.Count,AppManager.Instance.IsRefreshWorking));
                        //更新UI
                        rootList.Items.Clear();
                        SortListUI(temp, selectName);

                        FileIsLoadSucceed = true;

                    }));

                }
                else
                {
                    _logger.Info("  UpdateFileList  -> files info  is null");
                }

            }
            catch (Exception e)
            {
                // A COM error text clears the cached device and flags the main view, so the next
                // attempt starts with a fresh device.
                DoExceptionTask(e.ToString());

                ResetToast();
                FileIsLoadSucceed = false;
                IsFirstLoad = false;
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Parses a whole number and yields 0 for any text long.Parse rejects.
        /// </summary>
        private long ParseStr(string size)
        {
            long sizeNum = 0;
            try
            {
                sizeNum = long.Parse(size);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            return sizeNum;
        }

        /// <summary>
        /// Asks adb for the block count of a phone file given as an MTP path. The first segment is
        /// replaced by "/sdcard", e.g. "\S\DCIM\a(1).jpg" becomes "/sdcard/DCIM/a\(1\).jpg". The
        /// first token of `ls -s` is then returned, or "0" when the output has fewer than two
        /// tokens or the call fails.
        /// </summary>
        private string getNewSize(string fileFullPath)
        {
            try
            {
                string filePath = fileFullPath;
                //文件夹第二个路径 如 sdcard/Tencent/MobileQQ 中Tencent拿出来
                int index = 0;
                // The search starts at index 1, so a leading backslash is skipped and the
                // separator after the storage name is found.
                index = filePath.IndexOf(@"\", index + 1);
                _logger.Info(string.Format(" == index = {0} ", index));

                //换取，拼接新的路径
                if (index > 0)
                {
                    filePath = @"/sdcard" + filePath.Substring(index);
                }
                else
                {
                    filePath = @"/sdcard";
                }
                filePath = filePath.Replace("\\", "/");
                _logger.Info(string.Format(" == new Path = {0} ", filePath));

                //手机中括号要加\进行转义
                filePath = filePath.Replace("(", "\\(");
                filePath = filePath.Replace(")", "\\)");

                //手机序列号
                string phoneNum = AppManager.Instance.MainViewModel.SelectEndUser.DeviceId;


                string command = string.Format(("adb  -s {0} shell ls -s  {1}"), phoneNum, filePath);

                _logger.Info(string.Format("getNewSize  > command = {0}", command));

                //最终拿到结果
                string[] res = AppManager.Instance.RunResult(command).Trim('\n').Trim('\r').Split(' ');
                if (res != null && res.Length > 1)
                {
                    return res[0];
                }

            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            return "0";

        }

        /// <summary>
        /// After a transfer, renames each listed phone file whose name starts with a space to the
        /// same name with every space removed, then clears the list of transferred paths. Each
        /// rename runs on a pool thread and is awaited, so renames happen one at a time.
        /// </summary>
        public async void RenameTask(MediaDevice device)
        {
            _logger.Info("RenameTask = start ");
            try
            {
                List<string> names = AppManager.Instance.TransFullPathList;
                if (names != null && names.Count > 0)
                {
                    for (var i = 0; i < names.Count; i++)
                    {

                        await Task.Run(() => {
                            // The task is awaited before the loop advances, so the captured i
                            // still holds this iteration's value when the lambda reads it.
                            string filename = Path.GetFileName(names[i]);

                            _logger.Info(string.Format("RenameTask = names{0}={1}, filename ={2} ", i, names[i], filename));
                            if (!"".Equals(filename) && filename.StartsWith(" "))
                            {
                                _logger.Info("RenameTask = start rename ===");
                                device.Rename(names[i], filename.Replace(" ", ""));
                                _logger.Info("RenameTask = end rename ===");
                            }
                        });
                    }
                    AppManager.Instance.TransFullPathList.Clear();
                }

                _logger.Info("RenameTask = end ");
            }
            catch (Exception e)
            {
                ResetToast();
                _logger.Info("RenameTask = have exception ====");
                _logger.Error(e);
            }

        }

        /// <summary>
        /// Relists after a change on the phone. refPath, or the current folder when it is empty, is
        /// treated as a path inside the folder to show, e.g. "sdcard/DCIM/a.jpg" shows
        /// "sdcard/DCIM". It is skipped until an adb listing has completed, and when the folder
        /// differs from the current one, currentADBPath and the breadcrumb are rebuilt first.
        /// </summary>
        public void  RefreshList(string refPath = "")
        {
            try
            {
                _logger.Info(string.Format(" RefreshList  IsListRefreshing > = {0}", IsListRefreshing));
                if (!IsListRefreshing)
                {
                    _logger.Info(" RefreshList  > Skip refresh");
                    return ;
                }

                string path = ("".Equals(refPath))? currentADBPath : refPath;
                path = path.Replace("\\","/");
                _logger.Info(string.Format(" RefreshList >  path > = {0}", path));
                if("".Equals(path))
                {
                    _logger.Info("RefreshList > path is null");
                    return;
                }
                string dPath = Path.GetDirectoryName(path).Replace("\\", "/");
                _logger.Info(string.Format("RefreshList currentADBPath = {0}, fPath = {1}", currentADBPath, dPath));

                if (currentADBPath != dPath)
                {
                    string fPath = Path.GetDirectoryName(path).Replace("\\", "/");
                    // Example: "sdcard/DCIM/a.jpg" gives the folder "sdcard/DCIM", which splits
                    // into sdcard and DCIM; currentADBPath becomes "DCIM/", and the breadcrumb is
                    // built from the segments after sdcard, here one entry "sdcard/DCIM/".
                    var info = fPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (!fPath.Equals("sdcard"))
                    {
                        fPath = fPath.Substring(7);
                    }
                    else
                    {
                        fPath = "";
                    }
                    currentADBPath = "".Equals(fPath)? fPath : fPath +"/";

                    _logger.Info(string.Format("RefreshList currentADBPath = {0}, dPath = {1}", currentADBPath, fPath));
                    if (info != null && info.Length > 1)
                    {
                        string nPath = "sdcard/";
                        topListInfo.Clear();
                        for (int i = 1; i < info.Length; i++)
                        {
                            nPath = nPath + info[i] + "/";
                            _logger.Info(string.Format("name = {0} allPath = {1}", info[i], nPath));

                            dirCount++;
                            PathInfo pInfo = new PathInfo();
                            pInfo.FullPath = nPath;
                            pInfo.Name = info[i];
                            topListInfo.Add(pInfo);
                        }
                        UpdateTopListUi();
                    }
                }

                // Lists "/" + currentADBPath, e.g. "/DCIM/".
                ADB_ShowItem(currentADBPath);
                _logger.Info(string.Format("RefreshList currentADBPath = {0}", currentADBPath));

            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Highlights, selects, scrolls to and focuses the first row whose name matches when all
        /// spaces are ignored; a failure, such as no generated container to focus, is only logged.
        /// </summary>
        public void SetSelectItem(string name)
        {
            try
            {
                foreach (ListViewItem item in rootList.Items)
                {
                    if ((item.DataContext as FolderInfo).Name.Replace(" ","").Equals(name.Replace(" ","")))
                    {
                        item.Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x5C, 0x5C, 0x5F));
                        rootList.SelectedItem = item;
                        //更新滚动条至当前选中项目
                        rootList.ScrollIntoView(rootList.SelectedItem);
                        //设置listVIewItem获取焦点
                        (rootList.ItemContainerGenerator.ContainerFromItem(rootList.SelectedItem) as ListViewItem).Focus();

                        break;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }


        /// <summary>
        /// Returns the cached media device, connecting it if needed. When no transfer to the phone
        /// is active, the device must also report at least one drive; otherwise it is disconnected
        /// and null is returned. On an exception the failure toast is shown and the device is still
        /// returned.
        /// </summary>
        public MediaDevice GetAvailableDevice()
        {
            var device = CurrentMediaDevice;
            _logger.Info("  GetAvailableDevice == start ====");
            try
            {
                if (device == null)
                {
                    _logger.Info("  DeviceIsAvailable  -> device is null");
                    return null;
                }

                if (!device.IsConnected)
                {
                    device.Connect(MediaDeviceAccess.Default, MediaDeviceShare.Default);
                }

                if (CurrentTransCount() == 0)
                {

                    //获取设备驱动盘
                    var drives = CurrentDriveses;
                    if (drives == null)
                    {
                        _logger.Info("=== DeviceIsAvailable not connect MTP === ");
                        device.Disconnect();
                        return null;
                    }

                    _logger.Info("=== available device count =  ===");

                    if (drives.Count() == 0)
                    {
                        device.Disconnect();
                        return null;
                    }
                }
            }
            catch (System.Exception e)
            {
                _logger.Error(e);
                _logger.Info(" GetAvailableDevice exception 2");
                ResetToast();
            }

            _logger.Info("  GetAvailableDevice == end====");
            return device;
        }

        /// <summary>
        /// Only a message that contains "COMException" resets the device cache and flags the main
        /// view; other errors change nothing here.
        /// </summary>
        private void DoExceptionTask(string message)
        {
            _logger.Info("DoExceptionTask start ");

            if (message.Contains("COMException"))
            {
                _logger.Info("DoExceptionTask , do reboot");
                _mediaDevice = null;
                _driveses = null;
                AppManager.Instance.MainViewModel.FileManagerHaveException = true;
            }
        }

        /// <summary>
        /// On a pool thread, downloads each file in IconPaths into a local thumbnail folder and
        /// rebuilds the list so the matching row shows that thumbnail. The list is rebuilt once per
        /// downloaded file. A missing phone file ends the pass early and leaves IconPaths as it
        /// was.
        /// </summary>
        private async void DoShowThumbnilUI()
        {
            await Task.Run(() => {

                try
                {
                    if (IconPaths != null)
                    {
                        if (IconPaths.Count > 0)
                        {
                            string locaPath = @"D:\Thumbnil\";
                            if (!Directory.Exists(locaPath))
                            {
                                Directory.CreateDirectory(locaPath);
                            }

                            var device = GetAvailableDevice();
                            if (device == null)
                            {
                                return;
                            }

                            foreach (var item in IconPaths)
                            {
                                string fileName = Path.GetFileName(item);
                                string destinationPath = locaPath + fileName;
                                if (!device.IsConnected)
                                {
                                    device.Connect(MediaDeviceAccess.Default, MediaDeviceShare.Default);
                                }

                                if (!device.FileExists(item))
                                {
                                    return;
                                }

                                device.DownloadFile(item, destinationPath, null);
                     
                                Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    List<FolderInfo> temp = new List<FolderInfo>();
                                    foreach (ListViewItem item1 in rootList.Items)
                                    {
                                        string name = Path.GetFileName(destinationPath);
                                        var info = item1.DataContext as FolderInfo;
                                        if (info.Name.Equals(name))
                                        {
                                            info.ICON = AppManager.Instance.getThumbnilIcon(destinationPath, true);
                                        }

                                        temp.Add(info);
                                    }
                                    rootList.Items.Clear();
                                    SortListUI(temp);
                                }));

                            }
                        }

                        IconPaths.Clear();
                    }
  
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
               
            });

        }

        /// <summary>
        /// Wraps each FolderInfo in a ListViewItem, with the same object as DataContext and Tag,
        /// and appends it to rootList. Callers clear rootList first. The row named by
        /// LastFolderName is highlighted next, and selectName, when given, is selected last, so it
        /// wins.
        /// </summary>
        private void SortListUI(List<FolderInfo> temp, string selectName = "")
        {
            double size = AppManager.currentScreen.Height;
            bool isBigScreen = false;

            rootList.ItemContainerStyle = isBigScreen ? (Style)FindResource("ListViewControlTemplateStyle4K") : (Style)FindResource("ListViewControlTemplateStyle");




            foreach (var item in temp)
            {
                ListViewItem itemf = new ListViewItem();
                itemf.DataContext = item;
                itemf.Tag = item;
                rootList.Items.Add(itemf);
            }

            ScrollListToSelect();
            if (!"".Equals(selectName))
            {
                SetSelectItem(selectName);
            }
        }

        /// <summary>
        /// Selects, scrolls to and focuses the row named by LastFolderName; without a match it
        /// scrolls to the first row. Invoke makes this synchronous when called from a background
        /// thread.
        /// </summary>
        private  void ScrollListToSelect()
        {
            try
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (rootList.Items.Count > 0)
                    {
                        _logger.Info(string.Format("ScrollListToSelect > LastFolderName = {0}", LastFolderName));
                        if (!"".Equals(LastFolderName))
                        {
                            foreach (ListViewItem item in rootList.Items)
                            {
                                if ((item.DataContext as FolderInfo).Name.Equals(LastFolderName))
                                {
                                    item.Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x5C, 0x5C, 0x5F));
                                    rootList.SelectedItem = item;
                                    //更新滚动条至当前选中项目
                                    rootList.ScrollIntoView(rootList.SelectedItem);
                                    //设置listVIewItem获取焦点
                                    (rootList.ItemContainerGenerator.ContainerFromItem(rootList.SelectedItem) as ListViewItem).Focus();
                                    return;
                                }
                            }
                        }

                        rootList.ScrollIntoView(rootList.Items[0]);
                        rootList.UpdateLayout();
                    }
                }));
            }
            catch (Exception e)
            {
                _logger.Info(e);
            }
        }

        /// <summary>
        /// Repaints the row highlight. Every row except ditem is reset to transparent, and then
        /// each row in SelectedItems is painted; ditem keeps its background unless it is selected.
        /// The nested loop visits every selected item for every row.
        /// </summary>
        private void UpdateSelectItem(ListViewItem ditem)
        {
            if (ditem == null)
                return;

            foreach (ListViewItem item in rootList.Items)
            {
                if (ditem != item)
                {
                    item.Background = Brushes.Transparent;
                }

                foreach (ListViewItem selected in rootList.SelectedItems)
                {

                    var info = selected.DataContext as FolderInfo;

                    if (item == selected)
                    {
                        item.Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x5C, 0x5C, 0x5F));
                    }
                }
            }
            rootList.UpdateLayout();
        }

        /// <summary>
        /// Removes the highlight from every row; it does not change the list's selection itself.
        /// </summary>
        private void CleanSelectItems()
        {
            if (rootList.Items != null)
            {
                foreach (ListViewItem items in rootList.Items)
                {
                    if (items != null)
                        items.Background = Brushes.Transparent;
                }
            }
        }

        /// <summary>
        /// 显示Toast
        /// </summary>
        public void ShowToastUI(string text)
        {
            // Shows text in the toast title for 2 seconds. It also stops the spinner and puts the
            // read-failure message into the status text behind it.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ToastView != null)
                {
                    ToastView.Text = ToastText;
                }

                if (story != null)
                {
                    story.Stop();
                }

                ToastTitle.Text = text;
                ShowToast.Visibility = Visibility.Visible;
                
                DelayWorker.DelayInvoke(2000, new Action(() => { ShowToast.Visibility = Visibility.Collapsed; }));
            }));
        }

        /// <summary>
        /// Goes one folder up in adb navigation. The parent is found from the second-to-last "/":
        /// "DCIM/Camera/" has its last '/' at index 11, searching back from index 10 finds index 4,
        /// giving "DCIM/"; "DCIM/" finds nothing and gives the root "". At depth 0 it only shows
        /// the root-folder toast.
        /// </summary>
        private void Back()
        {
            try
            {
                string lastPath = "";
                _logger.Info(string.Format("Back > currentADBPath = {0}", currentADBPath));
                if (!"".Equals(currentADBPath))
                {
                    int index = currentADBPath.LastIndexOf('/', currentADBPath.LastIndexOf("/") - 1);
                    if (index < 0)
                    {
                        lastPath = "";
                    }
                    else
                    {
                        lastPath = currentADBPath.Substring(0, index + 1);
                    }

                    //去除顶部列表的最后一项
                    if (topListInfo.Count > 0)
                    {
                        // The last breadcrumb entry is dropped even when the depth check below
                        // then stops at the root.
                        topListInfo.RemoveAt(topListInfo.Count - 1);
                        UpdateTopListUi();
                    }
                    if (dirCount == 0)
                    {
                        BigDataMethod.clickEvent("AU8010", "BackInfo", "Root path");

                        ShowToastUI("当前目录已为根目录");
                        return;
                    }
                    else
                    {
                        dirCount--;

                        BigDataMethod.clickEvent("AU8010", "BackInfo", "succeed");
                    }

                    _logger.Info(string.Format("Back > lastPath = {0}",lastPath));
                    //记录 LastFolderName 用于滚动跳转
                    if (dirCount == 0)
                    {
                        // Back at depth 0 means the folder left was a top-level one, so the
                        // slashes are simply stripped, e.g. "DCIM/" gives "DCIM".
                        LastFolderName = currentADBPath.Replace("/", "");
                    }
                    else
                    {
                        // For deeper folders the last segment is kept, e.g. "DCIM/Camera/" gives
                        // "Camera", which the parent listing then highlights.
                        string temp = currentADBPath;
                        if (temp.EndsWith("/"))
                        {
                            temp = temp.Substring(0, temp.Length -1);
                        }
                        int index1 = temp.LastIndexOf("/");
                        LastFolderName = temp.Substring(index1 + 1) ;
                    }

                    _logger.Info(string.Format("Back > LastFolderName = {0}", LastFolderName));
                    ADB_ShowItem(lastPath);

                    clickItems.Clear();

                    // Updated only after the listing, because ADB_ShowItem is given lastPath
                    // explicitly and the old value is still used above.
                    currentADBPath = lastPath;
                }
                else
                {
                    BigDataMethod.clickEvent("AU8010", "BackInfo", "Root path");

                    ShowToastUI("当前目录已为根目录");
                }

            }
            catch (Exception e)
            {
                _logger.Info(e);
            }
           

        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            Back();
        }


        /// <summary>
        /// Looks for a picked item with the same name; it returns false on an error.
        /// </summary>
        private bool IsExistListInfo(FolderInfo info)
        {
            try
            {
                foreach (var item in clickItems)
                {
                    if (info.Name.Equals(item.Name))
                    {
                        return true;
                    }
                }
            }
            catch(Exception ee)
            {
                _logger.Error(ee);
            }
            return false;
        }


        /// <summary>
        /// Downloads the picked phone files to the PC save folder read from the registry, falling
        /// back to the settings default. The folder is created if missing, and a failed write test
        /// stops with a toast. Items in currentSelects are merged into clickItems by name. Files
        /// become jobs with destination savePath\name, folders are left out, and a selection made
        /// only of folders is refused with a toast.
        /// </summary>
        private void Download_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var savePath = (string)
                    RegeditReadHelper.GetCurrentUserRegValue(_KeyPath,
                    "AToWSaveWindowPath", AppManager.Instance.MainViewModel.SettingVM._DefaultAtoWSavePCPath);

                _logger.Info(string.Format(" Download_Click path = {0}", savePath));
                if (!Directory.Exists(savePath))
                {
                    Directory.CreateDirectory(savePath);
                }
       
                // Creating a subfolder is used as the test for whether the location can be
                // written.
                if(!HasCallPermission(savePath))
                {
                    BigDataMethod.clickEvent("AU8009","TransInfo", "Path access denied"); 
                    ShowToastUI("下载路径拒绝访问!");
                    return;
                }
                List<FolderInfo> dirsInfo = new List<FolderInfo>();
                transInfos.Clear();
                if (clickItems.Count != currentSelects.Count)
                {
                    foreach (var item in currentSelects)
                    {
                        if (!IsExistListInfo(item))
                        {
                            clickItems.Add(item);
                        }
                    }
                }

                foreach (var item in clickItems)
                {
                    if (item != null)
                    {
                        if (item.Type == (int)EmArtManage.EM_FILE)
                        {
                            TransWorkInfo info = new TransWorkInfo();
                            info.originalPath = item.FullName;
                            info.destinationPath = savePath + string.Format("\\{0}", item.Name);
                            transInfos.Add(info);
                        }
                        else if (item.Type == (int)EmArtManage.EM_DIR)
                        {
                            dirsInfo.Add(item);
                        }

                        _logger.Info(string.Format("  === Download_Click === Name = {0}", item.Name)); 
                    }

                }

                if (clickItems.Count > 0 &&
                    dirsInfo.Count == clickItems.Count)
                {
                    
                    ShowToastUI("暂不支持文件夹传输");
                    BigDataMethod.clickEvent("AU8009", "TransInfo", "Folder not supported");
                    return;
                }
                BigDataMethod.clickEvent("AU8009", "TransInfo", "normal");
                DownloadMultipleFiles();

                clickItems.Clear();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Deletion continues only when the dialog result is not true.
            var res = UMessageBox.GetInstance().Show("确认删除");
            if (res.HasValue && res.Value)
                return;

            // The jobs come from the list's own SelectedItems, not from clickItems or
            // currentSelects.
            deleteInfos.Clear();
            foreach (ListViewItem item1 in rootList.SelectedItems)
            {
                if (item1 != null)
                {
                    var info = item1.DataContext as FolderInfo;
                    if (info != null)
                    {

                        TransWorkInfo pInfo = new TransWorkInfo();
                        pInfo.originalPath = info.FullName;
                        pInfo.Type = info.Type;
                        deleteInfos.Add(pInfo);
                        _logger.Info(string.Format("  === Delete_Click === Name = {0} FullName = {1} type = {2}",
                            info.Name, info.FullName,info.Type)); 
                    }
                }
            }

            DeleteMultipleFiles();
        }

        /// <summary>
        /// Counts transfers heading to the phone, sends or updates, that are running or waiting;
        /// GetAvailableDevice and DoFirstUpdate skip their drive checks while this is above 0.
        /// </summary>
        public int CurrentTransCount()
        {
            if (AppManager.Instance.MainViewModel.TransferInfoList == null)
            {
                return 0;
            }

            return AppManager.Instance.MainViewModel.TransferInfoList.Count(s => {

                return ((s.TransDir == EmTransDir.SEND_TO_PHONE || s.TransDir == EmTransDir.UPDATE_TO_PHONE) &&
                (s.TranState == EmTransState.TRANSFER_DOING || s.TranState == EmTransState.TRANSFER_WAITING));
            });
        }

        /// <summary>
        /// Counts only sends to the phone that are actually running, not waiting ones and not
        /// updates; UpdateFileList switches to cache-only listing while this is above 0.
        /// </summary>
        public int CurrentToPhoneTransCount()
        {
            if (AppManager.Instance.MainViewModel.TransferInfoList == null)
            {
                return 0;
            }

            return AppManager.Instance.MainViewModel.TransferInfoList.Count(s => {

                return s.TransDir == EmTransDir.SEND_TO_PHONE && s.TranState == EmTransState.TRANSFER_DOING;
            });
        }

        /// <summary>
        /// 由 PC至 手机 列表的DragDrop
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Grid_PreviewDrop(Object sender, DragEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            //首先记录上传路径，上传路径必须转码
            string uploadPath = ("sdcard/" + currentADBPath);
            _logger.Info(string.Format("Grid_PreviewDrop = currentADBPath = {0}", currentADBPath));

            string[] files = null;
            ListViewItem item = e.Source as ListViewItem;
            if (item != null)
            {
                FolderInfo info = (FolderInfo)item.DataContext;
                if (info != null)
                {
                    if (info.Type == (int)EmArtManage.EM_DIR)
                    {
                        uploadPath = info.FullName;
                    }
                }
            }

            // Only file drops are accepted; the cursor is released on both branches so it does not
            // stay captured.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                List<string> imgFiles = new List<string>();

                files = e.Data.GetData(DataFormats.FileDrop, true) as string[];
                AppManager.Instance.MainView.ReleaseCursor();
                if (files == null || files.Length == 0)
                {
                    return;
                }

            }
            else
            {
                AppManager.Instance.MainView.ReleaseCursor();
                return;
            }

      
            UploadMultipleFiles_Wrap(uploadPath, files);
        }

        /// <summary>
        /// Escapes brackets in the phone target and starts the upload. It does nothing while a
        /// press in this list is still down, so a drag out of the list cannot start an upload.
        /// fileDrops[0] is read for logging before the try block.
        /// </summary>
        private void UploadMultipleFiles_Wrap(string uploadPath , string[] fileDrops,bool isToScreen = false)
        {
            //就算文件夹为""  uploadPath还是会有斜杠"\"  所以要测试文件夹的长度，来判断传输目录
            string newUploadPath = uploadPath.Replace("(", "\\(").Replace(")", "\\)");
            _logger.Info(string.Format("=====  UploadMultipleFiles_Wrap ==== newUploadPath = {0} {1} {2} {3}",
                newUploadPath,fileDrops[0], rootList.Items.Count, dirCount));

            _logger.Info(string.Format(" isMouseDown = {0}", isMouseDown));
            if (isMouseDown)
            {
                return;
            }
            try
            {
                // After escaping, the path is empty only when the caller passed an empty string.
                if ("".Equals(newUploadPath))
                {
                    _logger.Info("== uploadPath  is null == ");
                    return;
                }
                UploadMultipleFiles(newUploadPath, fileDrops);
            }
            catch (Exception ee)
            {
                _logger.Error(ee);
            }
        }
        /// <summary>
        /// 判断是否是重复条目
        /// </summary>
        /// <param name="tInfo"></param>
        /// <returns></returns>
        private bool IsHaveClickInfo(FolderInfo tInfo)
        {

            // Duplicate test by name, first against clickItems and then against currentSelects.
            foreach (var item in clickItems)
            {
                if (item.Name.Equals(tInfo.Name))
                {
                    return true;
                }
            }

            foreach (var item in currentSelects)
            {
                if (item.Name.Equals(tInfo.Name))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A right-click without Ctrl or Shift on a row that is not already picked makes that row
        /// the only picked item, with its highlight, so the context menu acts on it.
        /// </summary>
        private void RootList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            BigDataMethod.clickEvent("AU8008");
            // Modifier state is read from WinForms because this handler's event data does not
            // carry it.
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != System.Windows.Forms.Keys.Control
                && (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != System.Windows.Forms.Keys.Shift)
            {
                ListViewItem item1 = e.Source as ListViewItem;
                if (item1 != null)
                {
                    //选中后才能右击，必须添加item1的选中背景
                    FolderInfo item3 = item1.DataContext as FolderInfo;
                    if (item3 != null && !IsHaveClickInfo(item3))
                    {
                        CleanSelectItems();
                        clickItems.Clear();
                        clickItems.Add(item3);
                        item1.Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x5C, 0x5C, 0x5F));
                    }
                }
            }
        }

      
        /// <summary>
        /// Handles left presses on the list: clicks whose source is a Shape are ignored, the
        /// pressed row is highlighted and recorded, a quick second press marks a double press, and
        /// otherwise a check 150 ms later turns a still-held press into a drag of the picked files
        /// to the PC.
        /// </summary>
        private void RootList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                _logger.Info(string.Format("  = DOWN  count = {0}", rootList.SelectedItems.Count));

                if (e.OriginalSource is System.Windows.Shapes.Shape)
                    return;

                //单选时，若最后没有按下shift键或Ctril键，则弃退选中之前的键
                if (rootList.SelectedItems.Count == 1
                    && (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != System.Windows.Forms.Keys.Control
                    && (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != System.Windows.Forms.Keys.Shift)
                {
                    CleanSelectItems();
                    clickItems.Clear();
                }

                ListViewItem sItem = e.Source as ListViewItem;
                if (sItem != null)
                {
                    sItem.Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x5C, 0x5C, 0x5F));
                    FolderInfo iInfo = sItem.DataContext as FolderInfo;
                    if (iInfo != null)
                    {
                        clickItems.Add(iInfo);
                    }

                    tempInfo = iInfo;
                }

            
                //记录为第一次点击即可
                if (e.Timestamp - lastTime < 300 && !isFirstClick)
                {
                    isDoubleClick = true;
                    _logger.Info("  === double click === ");
                    isFirstClick = true;
                    return;
                }
                else
                {
                    // If the button is still down 150 ms later, mouse-up has not cleared
                    // isMouseDown yet, and the press is treated as a drag to the PC.
                    DelayWorker.DelayInvoke(150, new Action(()=>
                     {
                         _logger.Info(string.Format("  === isMouseDown = {0}", isMouseDown));
                         if (isMouseDown)
                         {
                             isDoubleClick = false;

                             ListViewItem item3 = rootList.SelectedItem as ListViewItem;
                             if (item3 == null)
                             {
                                 return;
                             }
                             FolderInfo info = item3.DataContext as FolderInfo;
                             if (info == null)
                             {
                                 return;
                             }

                             int selcetCount = rootList.SelectedItems.Count;

                             bool isNotDropDirs = false;
                             //发送拖拽广播
                             AppManager.Instance.IsDragFolder = false;
                             // IsDragNotFiles also empties clickItems, which is why clickItems is
                             // not read again in this callback.
                             if (IsDragNotFiles())
                             {
                                 isNotDropDirs = true;
                                 AppManager.Instance.IsDragFolder = true;
                                 ShowToastUI("暂不支持文件夹传输");
                             }

                             //消除其它整四屏
                             AppManager.Instance.MainView.tip_pc_show_other();
                             AppManager.Instance.DropMode = EmDropMode.DropToPc;

                             string str = Path.GetFileNameWithoutExtension(info.FullName);

                             //文件管理获取拖拽
                             string fileDrop = FileDDWatcher.Instance.GetFileDrop(str, isNotDropDirs);

                             _logger.Info("ReleaseCursor start");
                             AppManager.Instance.DropMode = EmDropMode.None;
                             AppManager.Instance.MainView.ReleaseCursor();
                             isMouseDown = false;

                             if (fileDrop == null)
                             {
                                 //传输失败无需清除
                                 UpdateSelectItem(sItem);
                                 return;
                             }

                             //直接取父目录
                             string savePath = Directory.GetParent(fileDrop).FullName;
                             transInfos.Clear();

                             foreach (ListViewItem item1 in rootList.SelectedItems)
                             {

                                 if (item1 != null)
                                 {
                                     var info1 = item1.DataContext as FolderInfo;
                                     if (info1 != null && info1.Type == (int)EmArtManage.EM_FILE)
                                     {
                                         //手动点击了，鼠标就会触发拖拽事件，左键Click触发 ，而左键Click，又会触发单选事件，即都会入列表
                                         //实现单人选中未移动的状态即可
                                         _logger.Info(string.Format("  click Name = {0} , selsct name = {1}",tempInfo.Name,info1.Name));
                                         // When exactly one row is selected but it is not the row
                                         // just pressed, the pressed row is downloaded instead and
                                         // the loop stops.
                                         if (rootList.SelectedItems.Count == 1 && !tempInfo.Name.Equals(info1.Name))
                                         {
                                             TransWorkInfo tInfo1 = new TransWorkInfo();
                                             tInfo1.originalPath = tempInfo.FullName;
                                             tInfo1.destinationPath = savePath + string.Format("\\{0}", tempInfo.Name);
                                             transInfos.Add(tInfo1);
                                             break;
                                         }

                                         TransWorkInfo tInfo = new TransWorkInfo();
                                         tInfo.originalPath = info1.FullName;
                                         tInfo.destinationPath = savePath + string.Format("\\{0}", info1.Name);
                                         transInfos.Add(tInfo); 
                                     }
                                 }

                             }

                             // When currentSelects holds a different number of items than the jobs
                             // built above, the jobs are rebuilt from it, files only.
                             if (currentSelects.Count > 0 && currentSelects.Count != transInfos.Count)
                             {
                                 transInfos.Clear();
                                 foreach (var item in currentSelects)
                                 {
                                    

                                     if (item != null)
                                     {
                                         if (item.Type == (int)EmArtManage.EM_FILE)
                                         {
                                             TransWorkInfo info1 = new TransWorkInfo();
                                             info1.originalPath = item.FullName;
                                             info1.destinationPath = savePath + string.Format("\\{0}", item.Name);
                                             transInfos.Add(info1);
                                         }

                                         _logger.Info(string.Format("  === currentSelects  === Name = {0}", item.Name));
                                     }
                                 }

                             }

                              
               
                             BigDataMethod.clickEvent("AU8011", "EndType", "Phone_To_PC");
                             DownloadMultipleFiles();
                             currentSelects.Clear();

                             CleanSelectItems();
                             clickItems.Clear();

                         }
                     }));


                    // Set after scheduling the check: the delayed callback reads it 150 ms later,
                    // and the mouse-up handler clears it if the button is released first.
                    isMouseDown = true;
                    lastTime = e.Timestamp;
                    isFirstClick = false;

                }
            }
            catch (Exception ee)
            {
                _logger.Error(ee);
                AppManager.Instance.DropMode = EmDropMode.None;
                AppManager.Instance.MainView.ReleaseCursor();
            }
          
        }

        /// <summary>
        /// Returns true when no picked item is a file, including when the list is null. It empties
        /// clickItems on every return except the null case.
        /// </summary>
        private bool IsDragNotFiles()
        {
            if (clickItems == null)
            {
                return true;
            }

            for (int i = 0; i < clickItems.Count; i++)
            {
                if (clickItems[i].Type == (int)EmArtManage.EM_FILE)
                {
                    clickItems.Clear();
                    return false;
                }
            }
            clickItems.Clear();
            return true;
        }

        /// <summary>
        /// Tests write access by creating "&lt;path&gt;\.temp\" and schedules its removal 10 ms
        /// later. Any exception while creating it gives false.
        /// </summary>
        public static bool HasCallPermission(string path)
        {
            try
            {
                string filename = path + "\\.temp\\";
                DirectoryInfo di = new DirectoryInfo(filename);
                di.Create();
                DelayWorker.DelayInvoke(10, new Action(() => {
                    DirectoryInfo di1 = new DirectoryInfo(filename);
                    if (di1.Exists)
                    {
                        di1.Delete(true);
                    }
                 
                }));
            }
            catch(Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Queues a USB download of the jobs in transInfos. When no transfer to the phone is
        /// active, the transfer name list and the message window count are reset first. One job
        /// becomes a single-file package, and several become one multi-file package whose sizes
        /// come from filesListInfo. The message window is then shown and the transfer started.
        /// </summary>
        private void DownloadMultipleFiles()
        {
            try
            {
                if(transInfos.Count == 0)
                {
                    _logger.Error(" DownloadMultipleFiles count is 0, return");
                    return;
                }

                if (CurrentTransCount() == 0)
                {
                    AppManager.Instance.MainViewModel.CurrentTransferInfoList.Clear();
                    if(AppManager.Instance.messageWindow != null)
                        AppManager.Instance.messageWindow.FileCount  = 0;

                }

                PackageBase ss = null;
                if (transInfos.Count == 1)
                {
                    string phonePath = transInfos[0].originalPath;
                    string pcPath = Communication.Common.EvritraBusiness.GetLocalStorePath(Path.GetDirectoryName(transInfos[0].destinationPath), transInfos[0].destinationPath);

                    // GetFilesSize returns null for a single file whose size is unknown or 0, and
                    // 0 is then passed as the size.
                    var info = GetFilesSize(new string[] { phonePath });
                    //XXX.txt(1)名称解析错误
                    string name1 = Path.GetFileName(pcPath);
                    AppManager.Instance.MainViewModel.CurrentTransferInfoList.Add(name1);
                    _logger.Info(string.Format(" DownloadMultipleFiles --->>> sourcePath = {0}, DownloadPath = {1}, name = {2}",phonePath,pcPath,name1));
                    ss = AppManager.Instance.CreateUSBPackageFrom("", phonePath, pcPath, info == null ? 0 : info[0]); 
                }
                else if (transInfos.Count > 1)
                {
                    string[] infoPath = new string[transInfos.Count];
                    string[] savePath = new string[transInfos.Count];
                    for (var i = 0; i < transInfos.Count; i++)
                    {
                        infoPath[i] = transInfos[i].originalPath;
                        // All jobs share one destination folder, so the first job's folder is used
                        // as the base for every local name.
                        savePath[i] = Communication.Common.EvritraBusiness.GetLocalStorePath(Path.GetDirectoryName(transInfos[0].destinationPath), transInfos[i].destinationPath);
                        string name1 = Path.GetFileName(savePath[i]);
                        AppManager.Instance.MainViewModel.CurrentTransferInfoList.Add(name1);
                        _logger.Info(string.Format(" DownloadMultipleFiles --->>> sourcePath = {0}, DownloadPath = {1}, name = {2}", infoPath[i], savePath[i], name1));
                    }
                    ss = AppManager.Instance.CreateUSBPackageFrom(null, infoPath, savePath, GetFilesSize(infoPath));
                }

                AppManager.Instance.MainView.ShowMessageWindow(EmEndType.EM_PHONE, transInfos.Count);
                AppManager.Instance.USBSendFileToPC(AppManager.Instance.MainViewModel.SelectEndUser, ss);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Shows the read-failure state on the UI thread: failure image and message, spinner
        /// stopped. It also clears the preload flag and the device cache, so the next load detects
        /// the device again.
        /// </summary>
        private void ResetToast()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ToastView != null)
                {
                    ToastView.Text = ToastText;
                    image.Visibility = Visibility.Collapsed;
                    imageFiled.Visibility = Visibility.Visible;
                }

                if (story != null)
                {
                    story.Stop();
                }

                IsPreloading = false;
                _mediaDevice = null;
                _driveses = null;
                _logger.Info("ResetToast > device is NULL ");
            }));
        }


        /// <summary>
        /// 上传多个文件
        /// </summary>
        private void UploadMultipleFiles(string uploadPath, string[] files)
        {
            // Sends PC files to a phone folder. Spaces are removed from each destination name,
            // e.g. "my file.txt" becomes "myfile.txt". A single file is refused with a toast when
            // a send of the same name is already running or waiting; several files go as one
            // package with sizes from GetFilesSize. The transfer list is reset when idle before
            // the names are added.
            try
            {
              
                FileIsLoadSucceed = false;
                int taskCount = CurrentTransCount();
                _logger.Info(string.Format("taskCount = {0}", taskCount));
                PackageBase sendPack = null;
                string newPath1 = files[0].Trim('\n').Trim('\r');

                //XXX.txt(1)名称解析错误
                string fileName = Path.GetFileName(newPath1);
                // For one file the separator is "/", e.g. "sdcard/DCIM" + "/myfile.txt"; for
                // several files the loop below joins with "\".
                string fPath = uploadPath + string.Format("/{0}", fileName.Replace(" ", ""));
                //判断几个文件 是1个 大于1个 还是文件夹
                if (CurrentTransCount() == 0)
                {
                    AppManager.Instance.MainViewModel.CurrentTransferInfoList.Clear();
                    if(AppManager.Instance.messageWindow != null)
                        AppManager.Instance.messageWindow.FileCount = 0;
                }

                if (files.Length == 1)
                {
                    string title = Path.GetFileName(fPath);
                    AppManager.Instance.MainViewModel.CurrentTransferInfoList.Add(title);

                    // The title is added to the transfer list before this check, so a refused file
                    // still appears in the name list.
                    if (IsSameFile(Path.GetFileName(fPath)))
                    {
                        _logger.Info("UploadMultipleFiles ===== Same file return ====");
                        AppManager.Instance.MainView.transControl.ShowToastUI("同名文件正在传输");
                        return;
                    }

                    _logger.Info(string.Format(" UploadMultipleFiles --->>> sourcePath = {0}, uploadPath = {1}",newPath1,uploadPath));

                    sendPack = AppManager.Instance.CreateUSBPackageFrom(files[0], newPath1, fPath, 0);
                }
                else if (files.Length > 1)
                {
                    String[] destPath = new String[files.Length];
                    String[] sourcePath = new String[files.Length];
                    for (var i = 0; i < files.Length; i++)
                    {
                        sourcePath[i] = files[i].Trim('\n').Trim('\r');
                        string fileName1 = Path.GetFileName(sourcePath[i]);
                        destPath[i] = uploadPath + string.Format("\\{0}", fileName1.Replace(" ", ""));

                        string title = Path.GetFileName(destPath[i]);
                        AppManager.Instance.MainViewModel.CurrentTransferInfoList.Add(title);
                        _logger.Info(string.Format(" UploadMultipleFiles --->>> sourcePath = {0}, uploadPath = {1}", sourcePath[i], destPath[i]));

                    }

                    //手机端服务已处理，此处无需改名
                    sendPack = AppManager.Instance.CreateUSBPackageFrom(files, sourcePath, destPath, GetFilesSize(files));
                }
      
                BigDataMethod.clickEvent("AU8011", "EndType", "PC_To_Phone");
                //左上角显示传输进度
                AppManager.Instance.MainView.ShowMessageWindow(EmEndType.EM_PC, files.Length);
                AppManager.Instance.SendFile(AppManager.Instance.MainViewModel.SelectEndUser, sendPack);

                _logger.Info("  GPreviewDrop  -> Is OK");

            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Finds a free name on the device by appending (1) up to (499) before the extension. For
        /// example, when a.txt and a(1).txt exist it returns a(2).txt. If every candidate exists,
        /// the last one tried is returned, and on an error the path as it stands is returned.
        /// </summary>
        private string getNewPath(string filefullname)
        {
            string path = filefullname;
            try
            {
                var device = CurrentMediaDevice;
                if (device == null)
                {
                    return filefullname;
                }

                string name = Path.GetFileName(filefullname);
                string fileName = Path.GetFileNameWithoutExtension(name);
                string ext = Path.GetExtension(name);

                _logger.Info(string.Format(" filefullname = {0}", filefullname));

                if (device.FileExists(filefullname))
                {
                    _logger.Info(" is have file");
                    for (var i = 1; i < 500; i++)
                    {                   
                        path = Path.Combine(Path.GetDirectoryName(filefullname), fileName + "(" + i + ")" + ext);

                        if (!device.FileExists(path))
                        {
                            break;
                        }
                    }
                }

            }
            catch (Exception e)
            {
                _logger.Info(e);
            }

            return path;
        }

        /// <summary>
        /// Maps an MTP folder path to an adb path: the first segment becomes "/sdcard", backslashes
        /// become "/", and brackets are escaped, e.g. "\S\DCIM(2)" becomes "/sdcard/DCIM\(2\)". A
        /// path with no separator after index 0 becomes "/sdcard".
        /// </summary>
        private string ADBConvertStr(string filefullname)
        {
            string path = filefullname;
            try
            {              
                int index = 0;
                index = path.IndexOf(@"\", index + 1);

                //换取，拼接新的路径
                if (index > 0)
                {
                    path = @"/sdcard" + path.Substring(index);
                }
                else
                {
                    path = @"/sdcard";
                }
                path = path.Replace("\\", "/");

                //手机中括号要加\进行转义
                path = path.Replace("(", "\\(");
                path = path.Replace(")", "\\)");
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            return path;
        }

        /// <summary>
        /// True when a send to the phone that is running or waiting carries the same file name with
        /// all spaces ignored.
        /// </summary>
        public bool IsSameFile(string fileName)
        {
            if (AppManager.Instance.MainViewModel.TransferInfoList == null)
            {
                return false;
            }

            foreach (TransferInfo info in AppManager.Instance.MainViewModel.TransferInfoList)
            {
                _logger.Info(string.Format("info.name ={0}, name ={1}", info.Package.Name, fileName));
                if (info.TransDir == EmTransDir.SEND_TO_PHONE &&
                    (info.TranState == EmTransState.TRANSFER_DOING ||
                    info.TranState == EmTransState.TRANSFER_WAITING)
                 )
                {
                    if (info.Package.Name.Replace(" ", "").Equals(fileName.Replace(" ", "")))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Picks the next numbered name through adb. It counts the phone files matching name + "*"
        /// + extension in the target folder, with spaces removed from the name; a count N above 0
        /// gives name(N)ext. Example: with a.txt and a(1).txt present, N is 2, giving a(2).txt.
        /// Empty or non-numeric output, or any error, keeps the original path.
        /// </summary>
        private string getNewPathForADB(string filefullname)
        {
            string name = Path.GetFileName(filefullname);
            string fileName = Path.GetFileNameWithoutExtension(name);
            string fillPath = Path.GetFileNameWithoutExtension(filefullname);
            string deviceID = AppManager.Instance.MainViewModel.SelectEndUser.DeviceId;
            string ext = Path.GetExtension(filefullname);
            try
            {
                string path = ADBConvertStr(Path.GetDirectoryName(filefullname));

                string filePath = (path + "/" + fillPath.Replace(" ","") + "*" + ext).Replace("(", "\\(").Replace(")", "\\)");
               
                string command = string.Format("adb  -s {0} shell \" ls -all {1} | wc -l\" ", deviceID, filePath);

                _logger.Info(string.Format("getNewPathForADB  > command = {0}", command));

                string res = AppManager.Instance.RunResult(command);

                _logger.Info(string.Format(" getNewPathForADB > adbRes = {0}" ,res));
                if (!res.Equals(""))
                {

                    int fileCount = int.Parse(res);
                    _logger.Info(string.Format(" getNewPathForADB > fileCount = {0}", fileCount));

                    if (fileCount == 0)
                    {
                        return filefullname;
                    }

                    fileName = fillPath + "(" + fileCount + ")" + ext;
                    return Path.Combine(Path.GetDirectoryName(filefullname), fileName);
                }

                return filefullname;
            }

            catch (Exception e)
            {
                _logger.Error(e);
            }

            return filefullname;
        }
        /// <summary>
        /// 本地拖拽至MTP手机上，获取传输文件的大小
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public long[] GetFilesSize(string[] path)
        {
            if (path == null)
            {
                return null;
            }
            // Each path gets the FileSize of a row in filesListInfo with the same FullName;
            // unknown paths keep 0. A single-path result is turned into null when its size is 0,
            // while longer arrays are returned with their zeros.
            long[] size = new long[path.Length];

            try
            {
                for (int i = 0; i < path.Length; i++)
                {
                    foreach (var item in filesListInfo)
                    {
                        if (item != null && path[i].Equals(item.FullName))
                        {
                            size[i] = item.FileSize;
                        }
                    }
                }

                return size.Length == 1 ? (size[0] > 0 ? size : null) : size;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            return null;
        }

        /// <summary>
        /// Deletes every job in deleteInfos. For each one the row is removed from the list first,
        /// the cached parent count is adjusted, and `rm -r` is sent to the device on a pool thread
        /// without waiting. The job list, the picks and the selection snapshot are cleared at the
        /// end.
        /// </summary>
        public void DeleteMultipleFiles()
        {
            try
            {
                _logger.Info(string.Format("==== DeleteMultipleFiles ==== task count = {0}", deleteInfos.Count));

                for (int i = 0; i < deleteInfos.Count; i++)
                {
                    string path = deleteInfos[i].originalPath;
                    _logger.Info(string.Format("  DeleteMultipleFiles ---> path = {0}", path));

                    DeleteItem(path);

                    UpdateFolderCount(path,true,deleteInfos[i].Type);

                    // The command is built inside the task, and path is declared inside the loop
                    // body, so each task quotes its own path.
                    Task.Run(() => {

                        string deviceID = AppManager.Instance.MainViewModel.SelectEndUser.DeviceId;
                        path = ToShellArg(path);
                        // ToShellArg makes one single-quoted shell word, and the format wraps it
                        // again in double quotes in the command text.
                        string command = string.Format("adb  -s {0} shell rm -r \"{1}\"", deviceID, path);
                        _logger.Info(string.Format("  DeleteFile  -> commond = {0}", command));
                        AppManager.Instance.RunResult(command);

                    });
                }

                _logger.Info("  DeleteFile  -> Is OK");
                clickItems.Clear();
                deleteInfos.Clear();
                //刷新列表
                currentSelects.Clear();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// 先快速更新列表，再用后台更新
        /// </summary>
        /// <param name="path"></param>
        private void DeleteItem(string path)
        {
            try
            {
                // Removes the first row whose FullName matches and returns at once. Continuing the
                // foreach after changing Items would throw on the next step.
                Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                    foreach (ListViewItem item in rootList.Items)
                    {
                        if (item != null)
                        {
                            var info = item.DataContext as FolderInfo;
                            if (info != null && path.Equals(info.FullName))
                            {
                                rootList.Items.Remove(item);
                                rootList.UpdateLayout();
                                return;
                            }
                        }
                    }

                }));

            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

        }

        /// <summary>
        /// Ends a press: clearing isMouseDown cancels a pending drag check. A release off any row
        /// clears the selection. currentSelects is rebuilt from the selection. If the press was a
        /// double press on a folder, that folder is listed through adb and navigation state
        /// advances one level.
        /// </summary>
        private async void RootList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {   
                isMouseDown = false;

                ListViewItem sItem = e.Source as ListViewItem;
                if (sItem == null)
                {
                    rootList.SelectedItems.Clear();
                }

                UpdateSelectItem(sItem);

                currentSelects.Clear();
                foreach (ListViewItem item1 in rootList.SelectedItems)
                {
                    if (item1 != null)
                    {
                        FolderInfo info1 = item1.DataContext as FolderInfo;
                        currentSelects.Add(info1);
                    }
                }

                _logger.Info(string.Format("  === up ===  isDoubleClick = {0}", isDoubleClick));
                if (isDoubleClick)
                {
                    isDoubleClick = false;

                    ListViewItem item3 = rootList.SelectedItem as ListViewItem;
                    if (item3 == null)
                    {
                        return;
                    }
                    FolderInfo info = item3.DataContext as FolderInfo;
                    if (info == null)
                    {
                        return;
                    }

                    if (info.Type == (int)EmArtManage.EM_DIR)
                    {
                        // isDoubleClick true makes ADB_ShowItem append the name to the old
                        // currentADBPath, so the path is updated only after the listing. Example:
                        // "DCIM/" with "Camera" lists "/DCIM/Camera", then currentADBPath becomes
                        // "DCIM/Camera/".
                        await Task.Run(() => { ADB_ShowItem(info.Name, true); });
                        clickItems.Clear();
                        currentADBPath = currentADBPath + info.Name + "/";
                        currentPath = info.FullName;
                        dirCount++;
                        //更新顶部列表
                        PathInfo pInfo = new PathInfo();
                        pInfo.FullPath = info.FullName;
                        pInfo.Name = info.Name;
                        topListInfo.Add(pInfo);
                        UpdateTopListUi();
                    }
                }

            }
            catch (Exception ee)
            {
                _logger.Info(ee);
            }
        }

        /// <summary>
        /// 更新UI
        /// </summary>
        private void UpdateTopListUi()
        {
            try
            {
                // Refills the breadcrumb from topListInfo. curText ends up with the last entry's
                // name, the strip scrolls to its last entry, and topText shows only while the
                // strip is empty, with topText_more otherwise.
                Top_FolderList.Items.Clear();
                foreach (var item in topListInfo)
                {
                    Top_FolderList.Items.Add(item);
                    curText.Text = item.Name;
                }

                if (Top_FolderList.Items.Count > 1)
                    Top_FolderList.ScrollIntoView(Top_FolderList.Items[Top_FolderList.Items.Count-1]);

                Top_FolderList.UpdateLayout();

                topText.Visibility = Top_FolderList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                topText_more.Visibility = Top_FolderList.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        #region 传输进度条

        /// <summary>
        /// Progress callback from AppManager; it always returns true and does nothing else.
        /// </summary>
        public bool FileProgressPreChange(int progress)
        {
            return true;
        }

        private void DateSort_Click(object sender, RoutedEventArgs e)
        {
            // Sets the date rule directly; the next adb listing reads the stored index again.
            SortBox.SelectedIndex = 1;
          
            AppManager.Instance.ListSortRule = EmSortRule.DATE_SORT;

        }

        private void SizeSort_Click(object sender, RoutedEventArgs e)
        {
            SortBox.SelectedIndex = 2;
           
            AppManager.Instance.ListSortRule = EmSortRule.SIZE_SORT;
        }


        private void NameSort_Click(object sender, RoutedEventArgs e)
        {
            SortBox.SelectedIndex = 0;
          
            AppManager.Instance.ListSortRule = EmSortRule.NAME_SORT;
        }
        #endregion

        /// <summary>
        /// 这里做by screen的处理
        /// 检查/sdcard/ZalreFenLite 是否存在该文件，没有就创建，有就不变
        /// 用时将所有文件穿过去
        /// </summary>
        /// <param name="files"></param>
        public void DropScreenToPhone(string[] files)
        {
            try {
                // Fixed upload folder under sdcard. A `ls -A sdcard | grep` for its name decides
                // whether it must be created; empty output or a "No such file" message leads to
                // mkdir.
                string path = "sdcard/ZalreFenLite/";
      
                string deviceID = AppManager.Instance.MainViewModel.SelectEndUser.DeviceId;

                string command = string.Format("adb  -s {0} shell \" ls -A sdcard | grep 'ZalreFenLite'", deviceID);
                _logger.Info(string.Format(" DropScreenToPhone > commond = {0}", command));
               
                string res = AppManager.Instance.RunResult(command);
                _logger.Info(string.Format(" DropScreenToPhone > res = {0}", res));
                if (res.Contains("No such file") ||
                    "".Equals(res))
                {
               
                    string commond1 = string.Format("adb -s {0} shell mkdir {1}", deviceID, path);
                    AppManager.Instance.RunResult(commond1);
                    _logger.Info(string.Format(" mkdir  mcommond = {0}", commond1));
                }
                //释放目标鼠标光标回原位置开始传输再向手机推送
                AppManager.Instance.MainView.ReleaseCursor();

                // The upload itself goes through the same wrapper as a drop on the list, so it is
                // skipped while a press in the list is still down.
                UploadMultipleFiles_Wrap(path, files, true);

                // Afterwards the transfer name list is reset when no send to the phone is running
                // or waiting.
                if (CurrentTransCount() == 0)
                {
                    AppManager.Instance.MainViewModel.CurrentTransferInfoList.Clear();
                    if(AppManager.Instance.messageWindow != null)
                        AppManager.Instance.messageWindow.FileCount = 0;
                }
            }
            catch (Exception e)
            {
                _logger.Info(e);
            }
          
        }

        /// <summary>
        /// 获取被选中的文件数
        /// </summary>
        /// <returns></returns>
        public int GetSelectFilesCount()
        {
            // Number of rows selected in the list; 0 when the list or its selection is missing, or
            // on an error.
            int count = 0;
            try
            {
                if (rootList == null)
                {
                    return 0;
                }

                if (rootList.SelectedItems == null)
                {
                    return 0;
                }

                count = rootList.SelectedItems.Count;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            return count;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            CloseSelf();
        }

        public void CloseSelf()
        {
            // Hides the file manager and tells the main view model.
            AppManager.Instance.MainViewModel.ShowFileManager = false;
            AppManager.Instance.MainViewModel.FileManagerClick();

            //清除目录条目
            if (dirCount > 0 && rootList.Items.Count == 0)
            {
                dirCount = 0;
                topListInfo.Clear();
                Top_FolderList.Items.Clear();
            }

        }

        /// <summary>
        /// Applies a sort choice from the header, but only while rows are shown: 0 name, 1 date, 2
        /// size. The choice is recorded as a click event and the open folder is relisted.
        /// </summary>
        private void SortFileList(int index)
        {
            try
            {
                //头部的sortList
                if (rootList.Items != null && rootList.Items.Count != 0)
                {
                    if (index == 0)
                    {
                        BigDataMethod.clickEvent("AU8007", "type", "name");
                        AppManager.Instance.ListSortRule = EmSortRule.NAME_SORT;
                    }
                    else if (index == 1)
                    {
                        BigDataMethod.clickEvent("AU8007", "type", "date");
                        AppManager.Instance.ListSortRule = EmSortRule.DATE_SORT;

                    }
                    else if (index == 2)
                    {
                        BigDataMethod.clickEvent("AU8007", "type", "size");
                        AppManager.Instance.ListSortRule = EmSortRule.SIZE_SORT;

                    }

                    _logger.Info(string.Format("SortFileList > currentADBPath = {0}", currentADBPath));


                    // ADB_ShowItem reads the stored index from the registry when it builds
                    // ListSortRule.
                    ADB_ShowItem(currentADBPath);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var temp = sender as ComboBox;
            if (temp == null)
            {
                return;
            }

            int index = temp.SelectedIndex;
            // Stored in the settings view model before the relist.
            AppManager.Instance.MainViewModel.SettingVM.AToWSortFiles = index;

            SortFileList(index);

            // Restores the highlight and scroll position after the relist.
            if (rootList.Items.Count > 0)
                ScrollListToSelect();
        }

        /// <summary>
        /// Makes the first breadcrumb entry the row to highlight once the root is listed, so the
        /// top-level folder just left is marked.
        /// </summary>
        private void InitClick()
        {
            if (Top_FolderList != null && Top_FolderList.Items != null && Top_FolderList.Items.Count > 0)
            {
                PathInfo item3 = Top_FolderList.Items[0] as PathInfo;
                if (item3 != null)
                {
                    LastFolderName = item3.Name;
                    _logger.Info(string.Format("NavigationTitle_MouseLeftButtonDown > LastFolderName = {0}", LastFolderName));
                }
            }
        }

        //文管的顶部目录
        private  async void NavigationTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (topListInfo == null)
            {
                return;
            }

            // A click on the title returns to the root: path and depth are reset, the root is
            // listed on a pool thread, and only after that is the breadcrumb cleared. With an
            // empty breadcrumb nothing happens.
            if (topListInfo.Count > 0)
            {
                currentPath = InitFloderName;
                currentADBPath = "";
                dirCount = 0;
                InitClick();

                await Task.Run(()=> { ADB_ShowItem(); });
                //只剩第一个了
                topListInfo.Clear();
                UpdateTopListUi();
            }

            _logger.Info(string.Format(" topListInfo  count = {0}", topListInfo.Count));
        }

        /// <summary>
        /// Depth-first search of the visual tree; it returns the first descendant of type T, or
        /// null when there is none or obj is null.
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            if (obj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                    if (child != null && child is T)
                    {
                        return (T)child;
                    }
                    else
                    {
                        T childItem = FindVisualChild<T>(child);
                        if (childItem != null) return childItem;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Turns the vertical wheel into horizontal breadcrumb scrolling: wheel up moves left,
        /// wheel down moves right, and ScrollToTop keeps the vertical offset at zero.
        /// </summary>
        private void List_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer sv = FindVisualChild<ScrollViewer>(sender as ItemsControl);

            if (sv != null)
            {
                int count = e.Delta;
                if (count > 0)
                {
                    sv.LineLeft();
                }
                if (count < 0)
                {
                    sv.LineRight();
                }

                sv.ScrollToTop();
            }
        }

        /// <summary>
        /// 点击顶部list 跳转路径
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Top_FolderList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Jumps to a breadcrumb entry. The entry after the clicked one becomes the row to
            // highlight, the clicked folder is listed through adb, and the breadcrumb is cut back
            // to the clicked entry.
            try
            {                 
                ListBox box = e.OriginalSource as ListBox;
                if (box == null)
                {
                    return;
                }
                PathInfo info = box.SelectedItem as PathInfo;
                if (info == null)
                {
                    return;
                }

                if (Top_FolderList != null && Top_FolderList.Items != null)
                {
                    // Example: with DCIM and Camera shown, clicking DCIM sets LastFolderName to
                    // "Camera", so Camera is highlighted in the DCIM listing.
                    for (int i = 0; i < Top_FolderList.Items.Count; i++)
                    {
                        PathInfo item3 = Top_FolderList.Items[i] as PathInfo;
                        if (item3 != null && info.Name.Equals(item3.Name) 
                            && i + 1 < Top_FolderList.Items.Count)
                        {
                            PathInfo item4 = Top_FolderList.Items[i + 1] as PathInfo;
                            if (item4 != null)
                            {
                                LastFolderName = item4.Name;
                                _logger.Info(string.Format("Top_FolderList_SelectionChanged >>>>> LastFolderName {0}", LastFolderName));
                            }
                        }
                    }
                }
                _logger.Info(string.Format("  Top_FolderList_SelectionChanged currentADBPath = {0}, clickPath = {1}",currentADBPath,info.FullPath));

                if (!currentPath.Equals(info.FullPath))
                {
                    await Task.Run(()=> {
                        string path = "";
                        if (!info.FullPath.Equals("sdcard"))
                        {
                            // Breadcrumb paths start with "sdcard/", so dropping 7 characters
                            // gives a path relative to sdcard, e.g. "sdcard/DCIM/" becomes
                            // "DCIM/".
                            path = info.FullPath.Substring(7);
                        }
                        currentADBPath = path + "/";

                        _logger.Info(string.Format("Top_FolderList_SelectionChanged > newPath = {0}", path));
                        ADB_ShowItem(path);
                    });

                    // The depth becomes the clicked position plus one and the breadcrumb keeps
                    // that many entries; clicking the second entry (index 1) gives dirCount 2 and
                    // keeps two entries.
                    dirCount = box.SelectedIndex + 1;
                
                    _logger.Info(string.Format("  index = {0}" , dirCount));
                    topListInfo = topListInfo.Take(dirCount).ToList();
                    UpdateTopListUi();
                
                }
            }
            catch (Exception ee)
            {
                _logger.Error(ee);
            }

        }

        private void SortBox_IsMouseDirectlyOverChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            
            // Closes the open sort dropdown whenever the pointer moves on or off the box itself.
            if (SortBox.IsDropDownOpen)
            {
                SortBox.IsDropDownOpen = false;
            }
        }

        private void image_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                if (story != null)
                {
                    // The spinner runs only while the loading image is visible; becoming visible
                    // also restores the loading text and hides the failure image.
                    if ((bool)e.NewValue)
                    {
                        story.Begin();

                        image.Visibility = Visibility.Visible;
                        imageFiled.Visibility = Visibility.Collapsed;
                        ToastView.Text = "努力加载中...";
                    }
                    else
                    {
                        story.Stop();
                    }
                }


            }
            catch (Exception ee)
            {
                _logger.Error(ee);
            }
        }

        /// <summary>
        /// 处理UI
        /// </summary>
        /// <param name="PhoneDesireRect"></param>
        public void UpdateUISize(RectN PhoneDesireRect)
        {
            // Only logs the requested rectangle; the layout is left unchanged.
            try
            {
                _logger.Info(string.Format(" UpdateUISize = {0}", PhoneDesireRect));
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Enter on a folder row opens it the same way a double press does: it lists through adb,
        /// then updates the current path, the depth and the breadcrumb.
        /// </summary>
        private async void rootList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                ListViewItem item3 = e.Source as ListViewItem;
                if (item3 != null)
                {
                    FolderInfo info = item3.DataContext as FolderInfo;
                    if (e.Key == Key.Return && info.Type == (int)EmArtManage.EM_DIR)
                    {
                        // Listed before currentADBPath changes, because ADB_ShowItem appends the
                        // name to its old value.
                        await Task.Run(() => { ADB_ShowItem(info.Name, true); });
                        currentADBPath = currentADBPath + info.Name + "/";
                        dirCount++;
                        //更新顶部列表
                        PathInfo pInfo = new PathInfo();
                        pInfo.FullPath = info.FullName;
                        pInfo.Name = info.Name;
                        topListInfo.Add(pInfo);
                        UpdateTopListUi();
                    }
                }

            }
            catch (Exception ee)
            {
                _logger.Error(ee);
            }
        }

        /// <summary>
        /// 滑动多选时，其它项目取消选中效果
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RootList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When at most one item is picked, the rows whose name matches the selected row are
            // highlighted and all others are cleared. With several picked items the highlight is
            // left as it is, so a drag-selection keeps its highlight.
            try
            {
                if (clickItems != null && clickItems.Count > 1)
                {
                    return;
                }

                foreach (ListViewItem item in rootList.Items)
                {
                    FolderInfo iInfo = item.DataContext as FolderInfo;
                    ListViewItem sItem = rootList.SelectedItem as ListViewItem;
                    if (sItem != null)
                    {
                        sItem.Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x5C, 0x5C, 0x5F));
                        FolderInfo sInfo = sItem.DataContext as FolderInfo;

                        if (iInfo.Name.Equals(sInfo.Name))
                        {
                            item.Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x5C, 0x5C, 0x5F));
                        }
                        else
                        {
                            item.Background = Brushes.Transparent;
                        }
                    }
                }
            }
            catch (Exception ee)
            {
                _logger.Error(ee);
            }
        }
    }
}
