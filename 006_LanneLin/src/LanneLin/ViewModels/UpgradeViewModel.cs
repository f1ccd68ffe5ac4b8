/*
 * Shared singleton state for the upgrade window. Main calls SetUpgradeInfo before the window
 * exists. It picks either the new-version state (NeedUpgrade, InReady, a version heading and a
 * list of update notes) or the up-to-date state (InNoUpdate and the local version text). Every
 * property setter raises PropertyChanged with a name taken from a lambda. The upgrade command
 * moves from InReady to InUpgrade and starts the download on a worker thread; the cancel command
 * records a click event and shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using LanneLin.Common;
using LanneLin.Models;
using NLog;

namespace LanneLin.ViewModels
{
    
    public class UpgradeViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Created lazily by Instance without locking; Main and MainWindow both reach the same
        /// object through it.
        /// </summary>
        private static UpgradeViewModel _instance = null;

        /// <summary>
        /// Four flags describe which stage the window is in; SetUpgradeInfo sets all four, and
        /// UpgradeClick moves InReady to InUpgrade.
        /// </summary>
        private bool _needUpgrade = false;
        public bool NeedUpgrade {
            get { return _needUpgrade; }
            set
            {
                _needUpgrade = value;
                RaisePropertyChanged(() => NeedUpgrade);
            }
        }

        private bool _inNoUpdate = true;
        public bool InNoUpdate
        {
            get { return _inNoUpdate; }
            set
            {
                _inNoUpdate = value;
                RaisePropertyChanged(() => InNoUpdate);
            }
        }

        private bool _inReady = false;
        public bool InReady
        {
            get { return _inReady; }
            set
            {
                _inReady = value;
                RaisePropertyChanged(() => InReady);
            }
        }

        private bool inUpgrade = false;
        public bool InUpgrade
        {
            
            get { return inUpgrade; }
            set
            {
                inUpgrade = value;
                RaisePropertyChanged(() => InUpgrade);
            }
        }

        private double progress = 0;
        public double Progress{
            
            get { return progress; }
            set
            {
                progress = value;
                RaisePropertyChanged(() => Progress);
            }
        }

        private string updateVersion;
        public string UpdateVersion
        {
            
            get { return updateVersion; }
            set
            {
                updateVersion = value;
                RaisePropertyChanged(() => UpdateVersion);
            }
        }

        private string localVersion;
        public string LocalVersion{
            
            get { return localVersion; }
            set
            {
                localVersion = value;
                RaisePropertyChanged(() => LocalVersion);
            }
        }

        private string updataInfo;
        public string UpdateInfo
        {
            
            get { return updataInfo; }
            set
            {
                updataInfo = value;
                RaisePropertyChanged(() => UpdateInfo);
            }
        }

        private List<string> updataInfoSource;
        public List<string> UpdateInfoSource
        {
            get { return updataInfoSource; }
            set
            {
                updataInfoSource = value;
                this.RaisePropertyChanged(() => this.UpdateInfoSource);
            }
        }

        private UpgradeViewModel()
        {
        }

        public static UpgradeViewModel Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new UpgradeViewModel();
                return _instance;
            }
        }


        /// <summary>
        /// Turns a lambda such as () =&gt; NeedUpgrade into the string "NeedUpgrade", so a renamed
        /// property cannot leave a stale name behind.
        /// </summary>
        protected void RaisePropertyChanged<T>(Expression<Func<T>> action)
        {
            var propertyName = GetPropertyName(action);
            RaisePropertyChanged(propertyName);
        }

        private static string GetPropertyName<T>(Expression<Func<T>> action)
        {
            // The cast assumes the lambda body is a plain member access; a method call or
            // conversion there throws InvalidCastException.
            var expression = (MemberExpression)action.Body;
            string propertyName = expression.Member.Name;
            return propertyName;
        }

        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A new command is built on every read, with no CanExecute predicate, so the button is
        /// always enabled.
        /// </summary>
        public ICommand UpgradeBtnCommand
        {
            get{ return new CommandBase(UpgradeClick); }
        }
        public ICommand CancelBtnCommand
        {
            get { return new CommandBase(CancelClick); }
        }

        /// <summary>
        /// 升级
        /// </summary>
        private void UpgradeClick()
        {
            _logger.Info("点击升级按钮...");
            // The flags change on the UI thread before the worker starts, so the window leaves the
            // ready state before downloading begins.
            InReady = false;
            InUpgrade = true;
            // RequestHelper.UpgradeThread runs on a foreground thread, so the process stays alive
            // until it returns, even if the window closes.
            Thread upgradeThread = new Thread(()=> {
                RequestHelper.UpgradeThread();//下载升级
            });
            upgradeThread.Start();
        }

        /// <summary>
        /// 取消
        /// </summary>
        private void CancelClick()
        {
            // The click event is sent before Shutdown; its tracking thread is foreground, so the
            // process lingers until that report finishes.
            BigDataMethod.clickEvent(BigDataValue.ClickCheckTheUpdate_close);
            _logger.Info("点击取消/关闭...");
            Application.Current.Shutdown();
        }

        #region helper Method

        NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 转换绑定的String 到可视的list ,用换行符'\n'隔开
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        static List<string> StringToSource(string info){
            // Splits on '\n' only: "a\nb" gives ["a", "b"]. Text with "\r\n" keeps a trailing '\r'
            // on every line but the last, and an empty string gives one empty entry; info must not
            // be null.
            List<string> list = new List<string>();
            string[] result = info.Split('\n');
            if (result == null)
            {
                return list;
            }
            for (int i = 0, length = result.Length; i < length; i++)
            {
                list.Add(result[i]);
            }
            return list;
        }

        /// <summary>
        /// 初始化VM环境
        /// </summary>
        /// <param name="upInfo"></param>
        internal void SetUpgradeInfo(UpgradeInfo upInfo)
        {
            // upInfo must not be null. Instance and this are the same object here, since the
            // private constructor is called only from Instance.
            if (upInfo.locneedupdate)
            {
                Instance.NeedUpgrade = true;
                this.InNoUpdate = false;
                this.InReady = true;
                this.inUpgrade = false;
                // E.g. version "2.1" gives the heading 发现新版本v2.1; UpdateInfoSource comes from
                // updateinfo split into lines.
                Instance.UpdateVersion = String.Format("发现新版本v{0}",upInfo.version);
                Instance.UpdateInfoSource = UpgradeViewModel.StringToSource(upInfo.updateinfo);
                _logger.Info(String.Format("版本需要更新 local {0} < {1}", upInfo.locversion, upInfo.version));
            }
            else
            {
                Instance.NeedUpgrade = false;
                this.InNoUpdate = true;
                this.InReady = false;
                this.inUpgrade = false;
                // LocalVersion is filled only in this branch, while UpdateInfoSource is set only
                // when an update exists.
                Instance.UpdateVersion = "版本已最新";
                Instance.LocalVersion = "当前版本号:" + upInfo.locversion;
                _logger.Info(String.Format("版本不需要更新 local {0} = {1}", upInfo.locversion, upInfo.version));
                _logger.Info("no upgrade");
            }
        }
        #endregion
    }
}
