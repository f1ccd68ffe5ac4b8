/*
 * Drives the installer window from the first screen through completion. Installer.State acts as
 * the screen selector: for each state it handles, Installer_StateChangedEvent shows one of four
 * panels. Installing moves the state from BeforeInstall to Installing to Finish, or back to
 * BeforeInstall on failure. Whether installing is allowed depends on three inputs (the license
 * checkbox, free space and a valid path), and CanInstallChanged recombines them whenever one
 * changes. Clicking install runs the payload on a worker thread while a background thread animates
 * progressBarModel in two stages, and both threads watch installer.NsisState.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Install
{
    /// <summary>
    /// Interaction logic for InstallWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// This subdirectory name is appended to whatever folder the user picks, so files never
        /// land directly in the chosen folder.
        /// </summary>
        public const string ExtSubdirName = "ZalreFenLite";
        /// <summary>
        /// Used to add the temp folder holding the extracted DLLs to the process DLL search path.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetDllDirectory(string lpPathName);
        InstallMode mode;
        /// <summary>
        /// The setter recomputes CanInstall, so each space check updates the install button at
        /// once.
        /// </summary>
        bool SpaceEnough
        {
            get { return spaceEnough; }
            set
            {
                spaceEnough = value;
                CanInstallChanged();
            }
        }

        bool ProtocolEnable
        {
            get { return protocoEnable; }
            set
            {
                protocoEnable = value;
                CanInstallChanged();
            }
        }

        /// <summary>
        /// Unlike the other two flags, setting this one does not recompute CanInstall.
        /// </summary>
        bool RecoverInstall
        {
            get { return recoverInstall; }
            set
            {
                recoverInstall = value;
            }
        }

        private bool spaceEnough;
        private bool protocoEnable;
        private bool recoverInstall;

        /// <summary>
        /// 0x2800000 is 41,943,040 bytes, i.e. 40 MiB, the free-space minimum GetFree checks
        /// against.
        /// </summary>
        private long spaceNeed = 0x2800000; //40MB need


        /// <summary>
        /// Shared by the UI thread, the install thread and the progress thread; State and NsisState
        /// are its coordination points.
        /// </summary>
        Installer installer = new Installer();
        ProgressBarModel progressBarModel = new ProgressBarModel();

        public MainWindow()
        {
            InitializeComponent();
            this.Init();
        }


        enum InstallMode
        {
            defautalInstall,
            customizeInstall
        }

        /// <summary>
        /// All three conditions must hold, checked in order: license, space, path. For example,
        /// with the license checked and enough space, text "Apps\x" still yields false because it
        /// is not rooted.
        /// </summary>
        private void CanInstallChanged()
        {
            if (!this.ProtocolEnable)
            {
                progressBarModel.CanInstall = false;
                return;
            }

            if (!this.SpaceEnough)
            {
                progressBarModel.CanInstall = false;
                return;
            }

            if (!this.PathChng_Check(text.Text))
            {
                progressBarModel.CanInstall = false;
                return;
            }

            progressBarModel.CanInstall = true;
        }

        /// <summary>
        /// The order matters here. text.Text is assigned before GetFree, because GetFree sets
        /// SpaceEnough, which runs CanInstallChanged against text.Text. TextChanged is hooked last,
        /// so the initial assignment does not trigger it.
        /// </summary>
        private void Init()
        {
            this.DataContext = progressBarModel;
            // The handler is attached before State is first assigned below.
            installer.StateChangedEvent += this.Installer_StateChangedEvent;
            this.GetNeedSpace();
            this.RecoverInstall = installer.HasInstalled;
            text.Text = installer.InstallPath;
            GetFree(installer.InstallPath);
            installer.State = InstallState.BeforeInstall;
            hideGrid.Visibility = Visibility.Collapsed;
            btnCustom.Checked += BtnCustom_Checked;
            btnCustom.Unchecked += BtnCustom_Unchecked;
            // Both custom toggles share the handlers, as do both license checkboxes below, so
            // either control of a pair drives the same state.
            btnCustom_2.Checked += BtnCustom_Checked;
            btnCustom_2.Unchecked += BtnCustom_Unchecked;
            protocolv.Checked += this.Protocolv_Checked;
            protocolv.Unchecked += this.Protocolv_Unchecked;
            protocolh.Checked += this.Protocolv_Checked;
            protocolh.Unchecked += this.Protocolv_Unchecked;
            text.TextChanged += this.Text_TextChanged;
        }

        private void Text_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.CanInstallChanged();
        }

        /// <summary>
        /// Reads the whole stream into one buffer sized to its Length, then writes it out.
        /// FileMode.CreateNew throws if the target exists, which is why Window_Loaded deletes
        /// first.
        /// </summary>
        private void StreamToFile(Stream stream, string filepath)
        {
            //将流读入到字节数组中
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            //把数组保存到目标文件中去
            stream.Seek(0, SeekOrigin.Begin);
            FileStream fs = new FileStream(filepath, FileMode.CreateNew);
            BinaryWriter w = new BinaryWriter(fs);
            w.Write(buffer);
            w.Close();
            fs.Close();
        }

        /// <summary>
        /// Resource names take the form "Install.Resource.&lt;resname&gt;", for example
        /// "Install.Resource.ludp.dll". A missing resource throws instead of writing an empty file.
        /// </summary>
        private void ReleaseEmbeddedFile(string resname, string path)
        {
            Assembly curAsm = Assembly.GetExecutingAssembly();
            string assemblyName = "Install";
            string dir = "Resource";
            string file = resname;
            string fullResName = string.Format("{0}.{1}.{2}", assemblyName, dir, file);
            //从当前程序集中加载嵌入的资源文件
            Stream stream = curAsm.GetManifestResourceStream(fullResName);
            if (stream == null)
            {
                throw new Exception("嵌入NsisInstaller.exe资源没有找到");
            }
            this.StreamToFile(stream, path);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The folder is %TEMP%\setup_data\, reused across runs.
                var curFile = Environment.GetEnvironmentVariable("TEMP") + @"\setup_data\";
                if (!Directory.Exists(curFile))
                {
                    Directory.CreateDirectory(curFile); //创建临时目录
                }
                // Deleting first lets CreateNew succeed on a rerun; File.Delete does not throw
                // when the file is absent.
                File.Delete(curFile + "DataPlugin.dll");
                File.Delete(curFile + "ludp.dll");
                ReleaseEmbeddedFile("DataPlugin.dll", curFile + "DataPlugin.dll");
                ReleaseEmbeddedFile("ludp.dll", curFile + "ludp.dll");
                // The folder joins the DLL search path before BigDataMethod is initialized. Any
                // failure in this block is only logged, and the window stays usable.
                SetDllDirectory(curFile);
                BigDataMethod.Init();
                BigDataMethod.showEvent("AU9001");
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
            }
        }

        /// <summary>
        /// The guard skips the setter when the value would not change, sparing a redundant
        /// CanInstall recomputation.
        /// </summary>
        private void Protocolv_Unchecked(object sender, RoutedEventArgs e)
        {
            if (this.ProtocolEnable)
            {
                this.ProtocolEnable = false;
            }
        }

        private void Protocolv_Checked(object sender, RoutedEventArgs e)
        {
            if (!this.ProtocolEnable)
            {
                this.ProtocolEnable = true;
            }
        }

        /// <summary>
        /// Init and BeforeInstall share a layout. The close button is hidden only while Installing,
        /// and unhandled states leave visibility unchanged.
        /// </summary>
        private void Installer_StateChangedEvent(InstallState obj)
        {
            switch (obj)
            {
                case InstallState.Init:
                    isEvritra.Visibility = Visibility.Hidden;
                    beforeInstall.Visibility = Visibility.Visible;
                    installing.Visibility = Visibility.Hidden;
                    afterInstall.Visibility = Visibility.Hidden;

                    closer.Visibility = Visibility.Visible;
                    break;
                case InstallState.Init_NotEvritra:
                    isEvritra.Visibility = Visibility.Visible;
                    beforeInstall.Visibility = Visibility.Hidden;
                    installing.Visibility = Visibility.Hidden;
                    afterInstall.Visibility = Visibility.Hidden;

                    closer.Visibility = Visibility.Visible;
                    break;
                case InstallState.BeforeInstall:
                    isEvritra.Visibility = Visibility.Hidden;
                    beforeInstall.Visibility = Visibility.Visible;
                    installing.Visibility = Visibility.Hidden;
                    afterInstall.Visibility = Visibility.Hidden;

                    closer.Visibility = Visibility.Visible;
                    break;
                case InstallState.Installing:
                    isEvritra.Visibility = Visibility.Hidden;
                    beforeInstall.Visibility = Visibility.Hidden;
                    installing.Visibility = Visibility.Visible;
                    afterInstall.Visibility = Visibility.Hidden;

                    closer.Visibility = Visibility.Hidden;
                    break;
                case InstallState.Finish:
                    isEvritra.Visibility = Visibility.Hidden;
                    beforeInstall.Visibility = Visibility.Hidden;
                    installing.Visibility = Visibility.Hidden;
                    afterInstall.Visibility = Visibility.Visible;

                    closer.Visibility = Visibility.Visible;
                    break;
                default: break;
            }
        }


        private void BtnCustom_Unchecked(object sender, RoutedEventArgs e)
        {
            mode = InstallMode.defautalInstall;
            hideGrid.Visibility = Visibility.Collapsed;
            ButtonStack.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Each change is guarded, so a repeated Checked call leaves visibility as it is.
        /// </summary>
        private void BtnCustom_Checked(object sender, RoutedEventArgs e)
        {
            mode = InstallMode.customizeInstall;
            if (hideGrid.Visibility != Visibility.Visible)
            {
                hideGrid.Visibility = Visibility.Visible;
            }
            if (ButtonStack.Visibility != Visibility.Collapsed)
            {
                ButtonStack.Visibility = Visibility.Collapsed;
            }
        }

        private void Button_Click_install(object sender, RoutedEventArgs e)
        {

            BigDataMethod.clickEvent("AU9002");
            this.Install();
        }

        private const string link = "https://shop.example/";

        /// <summary>
        /// Appends ExtSubdirName unless it is already there, so "D:\Apps" becomes "D:\Apps\" +
        /// ExtSubdirName. Writing text.Text also rechecks CanInstall through TextChanged.
        /// </summary>
        void Install()
        {
            try
            {
                if (!this.text.Text.EndsWith(ExtSubdirName, StringComparison.OrdinalIgnoreCase))
                {
                    text.Text = Path.Combine(text.Text, ExtSubdirName); //每次安装到用户可选目录下的ZalreFenLite子目录下
                }
                installer.InstallPath = text.Text;
                // On an existing install, the RecoverWindow dialog must return true, and the
                // earlier install path then replaces the chosen one. If that path is null, the
                // user sees the failure message and nothing starts.
                if (installer.HasInstalled)
                {
                    if (!StartHasInstallWindow()) return;

                    if (installer.HasInstallPath != null)
                    {
                        installer.InstallPath = installer.HasInstallPath;
                    }
                    else
                    {
                        //error
                        Failure();
                        return;
                    }
                }
                this.StartInstallUI();
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
            }
        }

        private void Failure()
        {
            MessageBox.Show("安装失败");
        }

        /// <summary>
        /// The dialog result decides whether Install proceeds; a false result cancels quietly.
        /// </summary>
        private bool StartHasInstallWindow()
        {
            RecoverWindow win = null;
            win = new RecoverWindow(this);
            return ShowDialogHelper(win);
        }

        private bool ShowDialogHelper(Window win)
        {
            win.Owner = this;
            win.ShowInTaskbar = false;
            return (bool)win.ShowDialog();
        }

        /// <summary>
        /// Owner comes from the foreground window rather than this one; false means the user chose
        /// not to exit.
        /// </summary>
        private bool StartExit()
        {
            return DialogHelper.ShowDialog(new ExitWindow(this));
        }

        /// <summary>
        /// NsisState is set to Runing before the progress thread starts, because that thread's loop
        /// runs only while NsisState is Runing. Next(60, 80) picks a stage-one target from 60 to 79
        /// percent. The install thread is a foreground thread, so the process stays alive until it
        /// finishes.
        /// </summary>
        private void StartInstallUI()
        {
            installer.State = InstallState.Installing;
            installer.NsisState = RunNsisState.Runing; // the progress thread runs while the payload does
            var ran = new System.Random().Next(60, 80);
            ProgressBarMoveStageOne(ran);
            Action action = new Action(
                () =>
                {
                    this.StartInstall();
                });
            new Thread(new ThreadStart(action)).Start();
        }

        /// <summary>
        /// Runs on the install worker thread. The path fix-up is marshalled to the UI thread and
        /// completes before the payload is released.
        /// </summary>
        private void StartInstall()
        {
            try
            {
                this.Dispatcher.Invoke(new Action(
                    () =>
                    {
                        string dirName = installer.InstallPath;
                        // Catches a drive root. If the user chose "E:\", the created directory's
                        // root equals the path, and the path becomes "E:\" + ExtSubdirName.
                        if (Directory.CreateDirectory(dirName).Root.ToString() == dirName)
                        {
                            dirName += ExtSubdirName;
                        }
                        installer.InstallPath = dirName;
                    }));
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                BackToStartAfterFailure();
                return;
            }

            if (!installer.ReleaseEmbeddedFile())
            {
                BackToStartAfterFailure();
                return;
            }
            // Registry keys are written only after StartInstall returns, then the extracted
            // payload is removed. A NsisState other than finish sends the user back to the start
            // screen.
            installer.StartInstall();
            //写注册表(安装完成后再写)
            installer.WriteNsisUninstallKey();
            installer.WriteUnstallExeRegistryKey();
            installer.RemoveEmbeddedFile(); //删除嵌入的exe
            if (installer.NsisState != RunNsisState.finish)
            {
                BackToStartAfterFailure();
            }

        }

        /// <summary>
        /// Tells the user the install failed and shows the start screen again; runs on the install
        /// thread.
        /// </summary>
        private void BackToStartAfterFailure()
        {
            Failure();
            // State is set through the Dispatcher because the StateChangedEvent handler touches
            // WPF controls.
            this.Dispatcher.Invoke(new Action(() => { installer.State = InstallState.BeforeInstall; }));
        }

        /// <summary>
        /// Free space is measured on the chosen folder before the subdirectory is appended, which
        /// is the same drive. Setting text.Text then rechecks CanInstall; cancelling the dialog
        /// changes nothing.
        /// </summary>
        private void Button_Click_InstallDir(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.FolderBrowserDialog sfd = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string selectDir = sfd.SelectedPath;
                    //1.显示空间是否足够
                    GetFree(selectDir);
                    //2.主页面显示转发
                    selectDir = this.PathChngExtstion(selectDir);
                    text.Text = selectDir;
                }
            }
        }

        /// <summary>
        /// 转发安装指定的路径，如果不是则手动添加
        /// ZalreFenlite 到用户输入安装目录文件夹
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string PathChngExtstion(string path)
        {
            // The match ignores case, so a path already ending in the subdirectory name in any
            // casing is returned as it is.
            if (!path.EndsWith(ExtSubdirName, StringComparison.OrdinalIgnoreCase))
            {
                path = Path.Combine(path, ExtSubdirName); //每次安装到用户可选目录下的ZalreFenLite子目录下
            }
            return path;
        }

        /// <summary>
        /// A path passes only if it is rooted, matches the character regex, and its root exists.
        /// The regex allows an optional drive prefix and then rejects / : * ? " &lt; &gt; | and
        /// commas. So "D:\My Apps" passes, but "D:\a,b" and "D:\a:b" fail. Any exception counts as
        /// invalid.
        /// </summary>
        private bool PathChng_Check(string path)
        {
            try
            {
                if (!System.IO.Path.IsPathRooted(path))
                {
                    return false;
                }
                System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"^([a-zA-Z]:\\)?[^\/\:\*\?\""\<\>\|\,]*$");
                if (!r.Match(path).Success)
                {
                    return false;
                }
                var rootdir = Path.GetPathRoot(path);
                if (!Directory.Exists(rootdir))
                {
                    return false;
                }
                return true;
            }
            catch (System.ArgumentException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void GetNeedSpace()
        {
            // The label is fixed text and is not derived from spaceNeed.
            needSpace.Text = "所需磁盘空间：45MB";
        }

        private void Button_Click_Close(object sender, RoutedEventArgs e)
        {
            // The event code sent depends on whether the payload reported finish.
            if (installer.NsisState == RunNsisState.finish)
            {
                BigDataMethod.clickEvent("AU9007");
            }
            else
            {
                BigDataMethod.clickEvent("AU9003");
            }
            this.ExitApp();
        }

        /// <summary>
        /// Only the BeforeInstall state asks for confirmation, and a declined ExitWindow aborts the
        /// exit. Every other state closes straight away.
        /// </summary>
        private void ExitApp()
        {
            switch (installer.State)
            {
                case InstallState.BeforeInstall:
                    if (!StartExit()) return;
                    break;
                case InstallState.Installing:
                    break;
                default:
                    break;
            }
            Close();
            App.Current.Shutdown();
        }

        private void ProgressBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

        }

        /// <summary>
        /// Runs on a background thread. It steps InnerValue from 1 to stageValue, one step every
        /// ratio ms, so 70 at 500 ms reaches 70% in about 35 s. It then holds there, since the
        /// inner loop breaks at once, until NsisState leaves Runing. Only a finish state continues
        /// to stage two on the same thread, so a failure leaves the bar where it stopped.
        /// </summary>
        private void ProgressBarMoveStageOne(int stageValue, int ratio = 500, int ratioTwo = 50, int style = 0)
        {
            if (stageValue <= 0 && stageValue >= 99) return;
            new Thread(new ThreadStart(() =>
            {
                while (installer.NsisState == RunNsisState.Runing)
                {
                    for (var i = 1; i <= stageValue; i++)
                    {
                        if (installer.NsisState != RunNsisState.Runing)
                        {
                            break;
                        }
                        if (progressBarModel.InnerValue == stageValue) break;
                        progressBarModel.InnerValue = i;
                        progressBarModel.Text = string.Format("{0}%", i.ToString());
                        Thread.Sleep(ratio);
                    }
                }
                if (installer.NsisState == RunNsisState.finish)
                {
                    ProgressBarMoveStageTwo(ratioTwo);
                }
            }))
            {
                IsBackground = true,
            }.Start();
        }

        /// <summary>
        /// Continues from the current value to 100, one step every ratio ms. From 70 at 50 ms that
        /// is 30 steps, about 1.5 s; if the install finished early at 40, it is 60 steps, about 3
        /// s. Only then is State set to Finish.
        /// </summary>
        void ProgressBarMoveStageTwo(int ratio)
        {
            for (var i = (int)progressBarModel.InnerValue + 1; i <= 100; i++)
            {
                progressBarModel.InnerValue = i;
                progressBarModel.Text = string.Format("{0}%", i.ToString());
                Thread.Sleep(ratio);
            }
            this.Dispatcher.Invoke(new Action(() =>
            {
                installer.State = InstallState.Finish;
            }));
        }

        /// <summary>
        /// When called off the UI thread it re-invokes itself through the Dispatcher. The value is
        /// added as an increment rather than set, so 30 plus 5 shows "35%".
        /// </summary>
        private void SetProgressbarValue(int value)
        {
            if (this.Dispatcher.Thread.ManagedThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                this.Dispatcher.Invoke(new Action<int>(SetProgressbarValue), new object[] { value });
                return;
            }
            progressBar.Value = progressBar.Value + value;
            var str = progressBar.Value.ToString();
            valueTextB.Text = string.Format("{0}%", str);
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        /// <summary>
        /// Exits without confirmation unless State is still BeforeInstall.
        /// </summary>
        private void Button_Click_LaunchApp(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AU9006");
            installer.LaunchApp();
            this.ExitApp();
        }

        /// <summary>
        /// 跳转产品商城
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click_Shop(object sender, RoutedEventArgs e)
        {
            // The app exits right after the browser is opened, with the same confirmation rule as
            // ExitApp.
            CommonHelper.OpenUrlWithDefaultBrowser(link);
            this.ExitApp();
        }

        /// <summary>
        /// Anything below spaceNeed counts as insufficient, including the 0 that GetDiskFreeSpace
        /// returns for an empty path or a drive not found. For example, 30 MB free fails, hides the
        /// install button and shows the folder picker.
        /// </summary>
        private void GetFree(string path)
        {
            long disk = CommonHelper.GetDiskFreeSpace(path);
            if (disk < spaceNeed)
            {
                HaveEnoughSpace(false, "");
                HaveEnoughSpaceUI(false);
                return;
            }
            var freeStr = CommonHelper.ByteToHumanReadableValue(disk);
            HaveEnoughSpace(true, freeStr);
            HaveEnoughSpaceUI(true);
        }

        private void HaveEnoughSpace(bool enough, string value)
        {
            if (enough)
            {
                // 255 * 0.6 truncates to an alpha of 153, giving a semi-transparent white.
                freeSpace.Foreground = new SolidColorBrush(Color.FromArgb((byte)(255 * 0.6), 255, 255, 255));
                freeSpace.Text = "剩余空间：" + value;
                // Going through the property rather than the field recomputes CanInstall.
                SpaceEnough = true;
            }
            else
            {
                freeSpace.Foreground = new SolidColorBrush(Color.FromArgb(255, 252, 104, 104));
                freeSpace.Text = "剩余空间：空间不足，请修改路径";
                SpaceEnough = false;
            }
        }

        private void HaveEnoughSpaceUI(bool enough)
        {
            if (enough)
            {
                installBtn.Visibility = Visibility.Visible;
                dirBtn.Visibility = Visibility.Collapsed;
                dirText.Visibility = Visibility.Collapsed;
            }
            else
            {
                installBtn.Visibility = Visibility.Collapsed;
                dirBtn.Visibility = Visibility.Visible;
                dirText.Visibility = Visibility.Visible;
            }
        }

        private void UpdateCanInstall()
        {

        }

        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CommonHelper.OpenUrlWithDefaultBrowser("https://license.example/license.html");
        }
        private void TextBlock_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            CommonHelper.OpenUrlWithDefaultBrowser("https://privacy.example/products/e2504bb8f1407687.html");
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Null arguments are fine because the handler never reads them; the toggles' checked
            // state is left untouched.
            this.BtnCustom_Checked(null, null);
        }

        private enum InstallLanguage
        {
            Chinese,
            English,
        }
    }
}
