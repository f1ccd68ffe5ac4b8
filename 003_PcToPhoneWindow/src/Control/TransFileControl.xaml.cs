/*
 * Shows file transfers in a WPF control. One shared TransferInfo collection is filtered by
 * direction through two radio buttons, and each row can be cancelled, removed from the list, or
 * opened in Explorer or the app's file-manager view. Data arrives through the TransferListSource
 * dependency property. Filter installs a predicate on that collection's default view, so any
 * control bound to the same collection sees the same filter. When the control's visibility
 * changes, it resyncs the radio buttons from MainViewModel.ToPC and reapplies the filter. Opening
 * a row branches on transfer state and direction, and several handlers catch and log exceptions
 * through NLog instead of letting them escape.
 */
using Communication;
using Communication.Common;
using Communication.Model;
using NLog;
using PcToPhoneWindow.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// TransFileControl.xaml 的交互逻辑
    /// </summary>
    public partial class TransFileControl : UserControl
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger ();
        /// <summary>
        /// Holds the full transfer collection: Filter narrows only its default view, while
        /// Button_Click_Hide removes rows from the collection itself.
        /// </summary>
        public static readonly DependencyProperty TransferListSourceProperty = DependencyProperty.Register ("TransferListSource", typeof (System.Collections.ObjectModel.ObservableCollection<TransferInfo>), typeof (TransFileControl));
        public static readonly DependencyProperty PhoneTransferListSourceProperty = DependencyProperty.Register ("PhoneTransferListSource", typeof (System.Collections.ObjectModel.ObservableCollection<TransferInfo>), typeof (TransFileControl));

        public TransFileControl ()
        {
            InitializeComponent ();
            // Returns before any AppManager.Instance access, so the designer can render the
            // control without the running application's singletons.
            if (IsInDesignMode)
                return;

            // Unsubscribing before subscribing keeps exactly one handler attached per instance.
            IsVisibleChanged -= TransFileControl_IsVisibleChanged;
            IsVisibleChanged += TransFileControl_IsVisibleChanged;
            // The border around the each-other list is shown only when TestStatus.ShowEachOther is
            // set. It is read once here, so later changes to the flag do not affect an existing
            // control.
            border_EachOther.Visibility = AppManager.Instance.MainViewModel.TestStatus.ShowEachOther ? Visibility.Visible : Visibility.Collapsed;
        }

        private void transFile_Loaded (object sender, RoutedEventArgs e)
        {
            // Runs on every Loaded event; because WPF can raise Loaded again when the control
            // re-enters the visual tree, the list is re-fetched from AppManager each time.
            eachOtherTransferList.ItemsSource = AppManager.Instance.GetLeagueTransferList ();
        }

        private bool IsInDesignMode
        {
            get
            {
                bool result;
                // The designer overrides this metadata default on DependencyObject, so the value
                // is true only inside a design surface and false at run time.
                result = (bool)DesignerProperties.IsInDesignModeProperty.GetMetadata (typeof (DependencyObject)).DefaultValue;

                return result;
            }
        }

        private void TransFileControl_IsVisibleChanged (object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // Tests the control's own Visibility property, not e.NewValue. The resync
                // therefore runs on any IsVisible change while this control is set Visible,
                // including when an ancestor hides it.
                if (Visibility == Visibility.Visible)
                {
                    SetCurrentSelect ();
                    // Queued on the dispatcher, so the log entry is written after this handler has
                    // returned.
                    Dispatcher.BeginInvoke (new Action (() =>
                    {
                        _logger.Info ($"TransFileControl set background");
                    }));
                }
            }
            catch (Exception ex)
            {
                _logger.Error (ex.Message);
            }
        }

        /// <summary>
        /// Copies MainViewModel.ToPC onto the radio buttons so exactly one is checked, then
        /// reapplies the filter. Setting IsChecked from code does not raise Click, so the
        /// Rbtn_*_Click handlers would not refilter on their own.
        /// </summary>
        public void SetCurrentSelect ()
        {
            try
            {
                rbtn_ToPC.IsChecked = AppManager.Instance.MainViewModel.ToPC;
                rbtn_ToPhone.IsChecked = !AppManager.Instance.MainViewModel.ToPC;

                Filter ();
            }
            catch (Exception ex)
            {
                _logger.Error (ex);
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<TransferInfo> TransferListSource
        {
            get
            {
                return (System.Collections.ObjectModel.ObservableCollection<TransferInfo>)GetValue (TransferListSourceProperty);
            }
            set
            {
                SetValue (TransferListSourceProperty, value);
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<TransferInfo> PhoneTransferListSource
        {
            get
            {
                return (System.Collections.ObjectModel.ObservableCollection<TransferInfo>)GetValue (PhoneTransferListSourceProperty);
            }
            set
            {
                SetValue (PhoneTransferListSourceProperty, value);
            }
        }

        private void Button_Click (object sender, RoutedEventArgs e)
        {
            CloseTransFile ();
        }

        /// <summary>
        /// Closing goes through MainViewModel.ShowTransFile and TransFileClick instead of this
        /// control's Visibility, so the view model stays the owner of which panel is shown.
        /// </summary>
        private void CloseTransFile ()
        {
            AppManager.Instance.MainViewModel.ShowTransFile = false;
            AppManager.Instance.MainViewModel.TransFileClick (true);
        }

        private void suspend_Click (object sender, RoutedEventArgs e)
        {
            // Each row's buttons inherit the row's TransferInfo as their DataContext, which is how
            // the handler finds the transfer; other senders or contexts are ignored.
            var button = sender as Button;
            if (button != null)
            {
                var info = button.DataContext as TransferInfo;
                if (info != null)
                {
                    _logger.Info ($"Cancel TransFile = {info.Package.Name};{DateTime.Now.ToString ("yyyy-MM-dd hh:mm:ss fff")}");
                    // Cancellation is handed to USBCommLayer with the same TransferInfo object,
                    // and this handler does not change the row itself.
                    USBCommLayer.Instance.DoCancelTrans (info);
                }
            }
        }

        private void RadioButton_Click (object sender, RoutedEventArgs e)
        {

        }

        private void Button_Click_Hide (object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                var info = button.DataContext as TransferInfo;
                if (info != null)
                {
                    BigDataMethod.clickEvent ("AU8003");
                    _logger.Info ($"Delete TransFile = {info.Package.Name};{DateTime.Now.ToString ("yyyy-MM-dd hh:mm:ss fff")}");
                    // Removes the item from the source collection, not just from the filtered
                    // view, so it leaves every view of that collection; the transfer itself is not
                    // cancelled here.
                    TransferListSource.Remove (info);
                }
            }
        }

        /// <summary>
        /// Used for finished ToPhone single-file transfers. It takes the folder part of
        /// DestinationPath (or OriginalPath for ToPC), switches the main view to the file manager,
        /// then asks FileManagerControl to list that folder, passing the file name.
        /// </summary>
        private void OpenFileManagerUI (TransferInfo info)
        {
            // If TransDir is neither direction, path stays empty and is still passed on to
            // UpdateListForADB.
            string path = "";
            try
            {
                var packet = info.Package as PacketFile;

                if (info.TransDir == EmTransDir.ToPhone)
                {
                    path = Path.GetDirectoryName (packet.DestinationPath);
                }
                else if (info.TransDir == EmTransDir.ToPC)
                {
                    path = Path.GetDirectoryName (packet.OriginalPath);
                }

                _logger.Info ($" need OpenFileManagerUI path  = {path}, OriginalPath = {packet.OriginalPath}, DestinationPath = {packet.DestinationPath} , dir = {info.TransDir}");
                AppManager.Instance.MainViewModel.ShowFileManager = true;
                AppManager.Instance.MainViewModel.FileManagerClick ();
                AppManager.Instance.FileManagerControl.UpdateListForADB (path, packet.Name);
            }
            catch (Exception ex)
            {
                _logger.Error (ex);
            }
        }

        /// <summary>
        /// Handles cancelled transfers. For ToPhone, the local source file is selected in Explorer
        /// if it still exists; for ToPC, the file manager is opened at the folder of OriginalPath.
        /// </summary>
        private void OpenFileManagerUIByCancel (TransferInfo info)
        {
            if (info == null)
                return;
            try
            {
                var packet = info.Package as PacketFile;
                string path = "";
                _logger.Info ($" OpenFileManagerUIByCancel  OriginalPath = {packet.OriginalPath}, DestinationPath = {packet.DestinationPath} , dir = {info.TransDir}");
                if (info.TransDir == EmTransDir.ToPhone)
                {
                    var pack = info.Package as Communication.Model.PacketFile;
                    _logger.Info ($"OpenDir TransFile = {pack.Name};{DateTime.Now.ToString ("yyyy-MM-dd hh:mm:ss fff")}");

                    if (!File.Exists (pack.FileFullPath))
                    {
                        ShowToastUI ("该文件已被移除");
                        return;
                    }
                    // The "/select," argument opens Explorer at the containing folder with the
                    // file highlighted, and the quotes keep a path with spaces as one argument.
                    string arg = "/select ," + "\"" + pack.FileFullPath + "\"";
                    Process.Start ("explorer.exe", arg);
                }
                else if (info.TransDir == EmTransDir.ToPC)
                {
                    path = Path.GetDirectoryName (packet.OriginalPath);
                    AppManager.Instance.MainViewModel.ShowFileManager = true;
                    // The cancel flag is set on AppManager before the view switch, and the listing
                    // request uses EmUpdateType.UpdateForTransCancel instead of the
                    // UpdateListForADB call used for finished transfers.
                    AppManager.Instance.IsCancelWorking = true;
                    AppManager.Instance.MainViewModel.FileManagerClick ();
                    // Deferred by 50 ms through DelayWorker, so the list update runs after
                    // FileManagerClick has switched views instead of inside this click handler.
                    DelayWorker.DelayInvoke (50, new Action (() =>
                    {
                        AppManager.Instance.FileManagerControl.UpdateFileList (path, EmUpdateType.UpdateForTransCancel, packet.Name);
                    }));
                }
            }
            catch (Exception ex)
            {
                _logger.Error (ex);
            }
        }

        /// <summary>
        /// Puts the text into the toast overlay and schedules it to collapse 2000 ms later through
        /// DelayWorker.
        /// </summary>
        public void ShowToastUI (string text)
        {
            ToastTitle.Text = text;
            ShowToast.Visibility = Visibility.Visible;
            DelayWorker.DelayInvoke (2000, new Action (() =>
            {
                ShowToast.Visibility = Visibility.Collapsed;
            }));
        }

        /// <summary>
        /// Picks the action from the transfer state. SUCCESS or ALREADY_EXIST opens the result;
        /// CANCEL goes to OpenFileManagerUIByCancel; NOT_EXIST selects the local file in Explorer
        /// if it is still on disk; any other state does nothing. The click is reported to
        /// BigDataMethod before the row is checked.
        /// </summary>
        private void Button_Click_OpenDir (object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent ("AU8004");
            var button = sender as Button;
            var info = button.DataContext as TransferInfo;
            if (info == null)
                return;
            if (info.TranState == EmTransState.SUCCESS || info.TranState == EmTransState.ALREADY_EXIST)
            {
                // Single-file packages are tested before multi-file ones, and a package of neither
                // type leads to no action.
                if (info.Package as PacketFile != null)
                {
                    // Finished ToPhone files live on the phone side, so they open in the in-app
                    // file manager instead of Explorer.
                    if (info.TransDir == EmTransDir.ToPhone)
                    {
                        OpenFileManagerUI (info);
                        return;
                    }

                    var pack = info.Package as Communication.Model.PacketFile;
                    _logger.Info ($"OpenDir TransFile = {pack.Name};{DateTime.Now.ToString ("yyyy-MM-dd hh:mm:ss fff")}");

                    // Shows the "file has been removed" toast instead of launching Explorer on a
                    // path that no longer exists.
                    if (!File.Exists (pack.FileFullPath))
                    {
                        ShowToastUI ("该文件已被移除");
                        return;
                    }
                    string arg = "/select ," + "\"" + pack.FileFullPath + "\"";
                    Process.Start ("explorer.exe", arg);
                }
                else if (info.Package as PacketMultiFile != null)
                {
                    var pack = info.Package as PacketMultiFile;
                    // With at least one inner file, Explorer selects SavePath itself and only the
                    // first inner file's name is logged; with none, SavePath is opened directly as
                    // a folder.
                    if (pack.InnerFiles.Count > 0)
                    {
                        _logger.Info ($"OpenDir TransFile = {pack.InnerFiles[0].Name};{DateTime.Now.ToString ("yyyy-MM-dd hh:mm:ss fff")}");

                        string arg = "/select ," + "\"" + info.SavePath + "\"";
                        Process.Start ("explorer.exe", arg);
                    }
                    else
                    {
                        var temp = info.SavePath;
                        Process.Start ("explorer.exe", temp);
                    }
                }
            }
            else if (info.TranState == EmTransState.CANCEL)
            {
                OpenFileManagerUIByCancel (info);
            }
            else if (info.TranState == EmTransState.NOT_EXIST)
            {
                var pack = info.Package as PacketFile;
                if (pack == null)
                    return;
                _logger.Info ($"OpenDir TransFile = {pack.Name};{DateTime.Now.ToString ("yyyy-MM-dd hh:mm:ss fff")}");

                if (!File.Exists (pack.FileFullPath))
                {
                    ShowToastUI ("该文件已被移除");
                    return;
                }
                string arg = "/select ," + "\"" + pack.FileFullPath + "\"";
                Process.Start ("explorer.exe", arg);
            }
        }

        private void Rbtn_ToPC_Click (object sender, RoutedEventArgs e)
        {
            Filter ();
        }

        private void Rbtn_ToPhone_Click (object sender, RoutedEventArgs e)
        {
            Filter ();
        }

        private void Filter ()
        {
            // GetDefaultView returns null while TransferListSource is unset, and the cast yields
            // null for a view that is not a CollectionView; in both cases no filter is applied.
            var source = System.Windows.Data.CollectionViewSource.GetDefaultView (TransferListSource) as System.Windows.Data.CollectionView;
            if (source == null)
                return;

            // ToPC checked shows received (ToPC) items; anything else, including an unset check
            // state, shows sent (ToPhone) items.
            if (rbtn_ToPC.IsChecked == true)
            {
                source.Filter = FilterByReceive;
            }
            else
            {
                source.Filter = FilterBySend;
            }
            // Sorts by FinishTime descending, so the most recently finished transfers come first.
            source.SortDescriptions.Add (new SortDescription ("FinishTime", ListSortDirection.Descending));
        }

        /// <summary>
        /// Both direction filters reject every multi-file package, so multi-file transfers never
        /// appear in either tab; single items are kept by TransDir alone.
        /// </summary>
        private bool FilterBySend (object item)
        {
            var i = item as Communication.Model.TransferInfo;
            if (i.Package as Communication.Model.PacketMultiFile != null)
                return false;
            return i.TransDir == EmTransDir.ToPhone;
        }

        private bool FilterByReceive (object item)
        {
            var i = item as Communication.Model.TransferInfo;
            if (i.Package as Communication.Model.PacketMultiFile != null)
                return false;
            return i.TransDir == EmTransDir.ToPC;
        }

        /// <summary>
        /// Keeps single-file items of either direction and still rejects multi-file packages.
        /// </summary>
        private bool FilterByDataLine (object item)
        {
            var i = item as Communication.Model.TransferInfo;
            if (i.Package as Communication.Model.PacketMultiFile != null)
                return false;
            return i.TransDir == EmTransDir.ToPhone || i.TransDir == EmTransDir.ToPC;
        }


        /// <summary>
        /// Rejects every item, so a view using this predicate would be empty.
        /// </summary>
        private bool FilterByHCLM (object item)
        {
            return false;
        }
    }
}
