/*
 * Runs the key-mapping editor overlay for the phone game on screen. It finds a per-package mapping
 * file in the device folder, parses its "mapping" array into KeyMapItem records and draws each one
 * as a draggable Thumb on gridroot, placed by percentage coordinates. Dragging a thumb, pressing a
 * new key on it or adding a control changes the working JSON held in newArray and jmap. Save, or a
 * button on the confirmation toast, writes that JSON back to disk through updateJsonFile.
 * ApplyMap, Reload_file and QuitKeyMapModel hand the file path to the native layer through
 * WraperAPI.scr_do_action. Most edit handlers expect newArray to hold the array from the last
 * load, which comes from rulefile_load, ShowKeyMapViewUI, doAddAction or a reset.
 */
using Communication.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// KeyMapControl.xaml 的交互逻辑
    /// </summary>
    public partial class KeyMapControl : UserControl, IViewChanged
    {
        JObject jroot;

        /// <summary>
        /// Set once the control has loaded. SizeChanged ignores resizes before then, because
        /// gridroot has no measured size yet.
        /// </summary>
        bool isload = false;

        private static Logger _logger = LogManager.GetCurrentClassLogger();
        string currentfile = string.Empty;

        /// <summary>
        /// Parsed items for the current layout, one for each entry that can be drawn. parser_item
        /// appends to it and show_items turns each item into a Thumb, so it must be cleared before
        /// parsing again or items are drawn twice.
        /// </summary>
        List<KeyMapItem> list_uilayout = new List<KeyMapItem>();

        /// <summary>
        /// DragCompleted compares this path with the temp file name and saves jroot to it.
        /// </summary>
        string Json_filefullname = string.Empty;
        /// <summary>
        /// Root object of the mapping file loaded last. updateJsonFile, updateNewJson and
        /// updateTempJson empty and refill it before saving, and updateJsonData writes positions
        /// into its mapping array by index.
        /// </summary>
        JObject jmap = new JObject();

        /// <summary>
        /// Working mapping array, replaced by the mapping array of each load. Add, delete, rekey
        /// and save all operate on it, and Layout_Clear empties it.
        /// </summary>
        JArray newArray = new JArray();

        /// <summary>
        /// Control type the user asked for while edits were unsaved. The toast's save or cancel
        /// handler adds it afterwards and sets it back to NULL.
        /// </summary>
        EmKMType currentNewType = EmKMType.NULL;

        /// <summary>
        /// Measured size of gridroot, refreshed on load and on resize. The drag handlers use it to
        /// clamp thumbs and to turn pixel margins into percentages.
        /// </summary>
        Size Window_Size;

        /// <summary>
        /// The one adorner currently shown over a thumb. It is replaced on each MouseEnter and
        /// hidden before drags, saves and confirmation toasts.
        /// </summary>
        ThumbAdorner lastAdorner = null;

        /// <summary>
        /// Registry subkey under the current user that holds the toast flag and the mouse speed.
        /// </summary>
        string _KeyPath = "Software\\Evritra\\ZalreFenLite";
        /// <summary>
        /// Set by drags, deletes and adds. While it is true, adding or quitting shows the Toast
        /// confirmation instead of acting at once. Save, Reset, Delete and the toast buttons clear
        /// it.
        /// </summary>
        bool IsModify = false;

        JObject jcurrentMap = new JObject();

        /// <summary>
        /// Type that showNewItem passes to updateNewJson.
        /// </summary>
        private EmKMType tempType;

        /// <summary>
        /// True while the layout can be edited. show_items attaches the drag, hover and key
        /// handlers only when it is set, and direction pads pick the editable variant of their
        /// style.
        /// </summary>
        public bool isSettingModel;


        /// <summary>
        /// SizeChanged is wired in code here. Its handler does nothing until Loaded sets isload.
        /// </summary>
        public KeyMapControl()
        {
            InitializeComponent();
            this.SizeChanged += KeyMapControl_SizeChanged;
        }
        /// <summary>
        /// Records the first grid size, fills both combo boxes and registers with AppManager, so
        /// that PreviewVideoChanged receives orientation changes.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            isload = true;
            Window_Size = new Size(gridroot.ActualWidth, gridroot.ActualHeight);

            LoadComboxItem();
            LoadNewViewItem();

            // Index 0 is the placeholder entry that LoadNewViewItem inserts first.
            itemView.SelectedIndex = 0;

            AppManager.Instance.ViewChangeRegister(this);
        }
        /// <summary>
        /// Thumb margins are absolute pixels computed when the layout is drawn, while the mapping
        /// stores percentages. Redrawing after a resize places the same points on the new size.
        /// </summary>
        private void KeyMapControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (isload)
            {
                Window_Size = new Size(gridroot.ActualWidth, gridroot.ActualHeight);
                updateMap();
            }
        }
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
        /// <summary>
        /// Hands the resolved mapping file to the native layer to turn mapping on. It returns
        /// without action when no package is running, when the derived name contains "launch", or
        /// when the file does not exist.
        /// </summary>
        public void ApplyMap()
        {
            string path = getJsonPath(false);

            if ("".Equals(path))
            {
                return;
            }

            if (!File.Exists(path))
            {
                return;
            }

            // The flag is set before the native call, so it reads true even if scr_do_action
            // reports an error in _err.
            AppManager.Instance.MainViewModel.IsOpenKeyMapModel = true;
            string _err = "";

            WraperAPI.scr_do_action(AppManager.Instance.MainViewHandle,
                (int)EmScreenShot.OPEN_MAP, path, ref _err);

            _logger.Info($"re ===  ApplyMap ===  value = {path}");

            // The input-method window is switched off, and focus is moved with the KEYMAP_OPEN
            // reason, only when that window was on.
            if (AppManager.Instance.MainViewModel.OpenIME)
            {
                AppManager.Instance.MainViewModel.OpenIME = false;
                AppManager.Instance.MainViewModel.SetInputWinFocus((int)EmInputFocus.KEYMAP_OPEN);
            }

            /// 埋点：开启游戏包名
            string gamePackageName = AppManager.Instance.getCurrentPackageName();
            // Analytics event that carries the current package name.
            BigDataMethod.clickEvent("AU3010", "packageName", gamePackageName);
        }
        /// <summary>
        /// Asks the native layer to read the same mapping file again. It has the same early returns
        /// as ApplyMap but leaves IsOpenKeyMapModel and the IME alone.
        /// </summary>
        public void Reload_file()
        {
            string path = getJsonPath(false);

            if ("".Equals(path))
            {
                return;
            }

            if (!File.Exists(path))
            {
                return;
            }

            string _err = "";

            WraperAPI.scr_do_action(AppManager.Instance.MainViewHandle,
                (int)EmScreenShot.RELOAD_MAP, path, ref _err);

            _logger.Info($"re ===  Reload_file ===  value = {path}");
        }

        /// <summary>
        /// Closes mapping on the native side, passing an empty path.
        /// </summary>
        public void QuitKeyMapModel()
        {
            string _err = "";

            WraperAPI.scr_do_action(AppManager.Instance.MainViewHandle,
                (int)EmScreenShot.QUIT_MAP, "", ref _err);

            _logger.Info($"QuitKeyMapModel -> open ime");
            // Input method and focus are restored 50 ms later through DelayWorker, using the
            // KEYMAP_QUIT reason, rather than straight away.
            DelayWorker.DelayInvoke(50, new Action(() => {
                AppManager.Instance.MainViewModel.OpenIME = true;
                AppManager.Instance.MainViewModel.SetInputWinFocus((int)EmInputFocus.KEYMAP_QUIT);
            }));
        }
        /// <summary>
        /// 1. 加载map  //通知游戏开始工作  
        /// 2. 全屏模式下加载操作层
        /// </summary>
        public void updateMap()
        {
            /// 清理已加载数据
            Layout_Clear();

            // Reads the file from disk again, so edits that exist only in newArray are discarded.
            rulefile_load();
        }
        /// <summary>
        /// Shows or hides the editing toolbar. Both paths clear the drawn layout and newArray, so
        /// the caller must load again to see thumbs.
        /// </summary>
        public void updateViewState(bool isShow)
        {
            if (isShow)
            {
                workbench.Visibility = Visibility.Visible;

                updateMouseSpeedUI();
            }
            else
            {
                workbench.Visibility = Visibility.Hidden;
            }

            Layout_Clear();
        }

        /// <summary>
        /// Shows the toolbar without clearing the layout, unlike the overload that takes a bool.
        /// </summary>
        public void updateViewState()
        {
            workbench.Visibility = Visibility.Visible;

            updateMouseSpeedUI();
        }
        #region  Json file 

        /// <summary>
        /// Fills cmbFile with a placeholder whose Tag is null, then one entry per .json file next
        /// to the executable, with the full path in Tag. Combo index i+1 therefore matches file i.
        /// </summary>
        private void LoadComboxItem()
        {
            try
            {
                cmbFile.Items.Clear();
                string[] filefullname = JsonFile_load();

                ComboBoxItem item0 = new ComboBoxItem();
                item0.Content = "未选择";
                item0.Tag = null;
                cmbFile.Items.Add(item0);
                for (int i = 0; i < filefullname.Length; i++)
                {
                    ComboBoxItem item = new ComboBoxItem();
                    string val = filefullname[i];
                    item.Content = Path.GetFileName(val);
                    item.Tag = val;
                    cmbFile.Items.Add(item);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Uses the location of the calling assembly, so the result depends on which assembly makes
        /// the call.
        /// </summary>
        public static string GetExePath()
        {
            return Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
        }

        /// <summary>
        /// Returns the full paths of the .json files next to the executable, in the order
        /// Directory.GetFiles gives them. showNewItem relies on this being the same order used to
        /// fill cmbFile.
        /// </summary>
        public string[] JsonFile_load()
        {
            string dirpath = GetExePath();
            return Directory.GetFiles(dirpath, "*.json");
        }

        /// <summary>
        /// Overwrites jsonName with indented JSON; File.CreateText truncates a file that already
        /// exists. Errors are logged rather than thrown, including the NullReferenceException from
        /// a null obj.
        /// </summary>
        public void JsonFile_Save(JObject obj, string jsonName)
        {
            try
            {
                using (StreamWriter file = File.CreateText(jsonName))
                {
                    using (JsonTextWriter writer = new JsonTextWriter(file))
                    {
                        writer.Formatting = Formatting.Indented;
                        obj.WriteTo(writer);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }
        #endregion

        /// <summary>
        /// Starts a Move drag-drop that carries the label's content as its data.
        /// </summary>
        private void label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Label lb = (Label)sender;
            DragDrop.DoDragDrop(lb, lb.Content, DragDropEffects.Move);

        }

        #region Thumb drag event


        /// <summary>
        /// Whitens the thumb being dragged and hides any adorner, so the adorner does not stay at
        /// the old position.
        /// </summary>
        private void DragStarted(object sender, DragStartedEventArgs e)
        {
            (sender as Thumb).Background = Brushes.White;
            if (lastAdorner != null)
            {
                lastAdorner.HideImage();
            }
        }
        /// <summary>
        /// Alignment is Top/Left, so the margin is the thumb's position. Adding each drag delta to
        /// it moves the thumb with the pointer.
        /// </summary>
        private void DragDelta(object sender, DragDeltaEventArgs e)
        {

            Thumb thumb = sender as Thumb;
            Thickness thickness = thumb.Margin;
            thickness.Left += e.HorizontalChange;
            thickness.Top += e.VerticalChange;
            thumb.Margin = thickness;
        }
        /// <summary>
        /// 拖拽结束，记录位置信息
        /// </summary>
        /// <param name="sender"></param>
        private void DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // Drop handler for thumbs drawn with isNewJson false. It clamps the drop point,
            // converts the thumb centre to percentages, writes them into the linked JSON token,
            // works out a swipe end point for the four swipe types, and saves.
            Thumb thumb = sender as Thumb;
            KeyMapItem item = thumb.Tag as KeyMapItem;
            if (item == null)
            {
                return;
            }

            // Keeps the top-left corner inside the grid, leaving 30 px at the right and bottom
            // edges.
            Thickness thickness = thumb.Margin;
            if (thickness.Left < 0)
            {
                thickness.Left = 0;
            }
            if (thickness.Left > Window_Size.Width - 30)
            {
                thickness.Left = Window_Size.Width - 30;
            }

            if (thickness.Top < 0)
            {
                thickness.Top = 0;
            }
            if (thickness.Top > Window_Size.Height - 30)
            {
                thickness.Top = Window_Size.Height - 30 - 60;
            }

            thumb.Margin = thickness;

            // Stores the thumb centre as a percentage of the grid. Example: a 1000x500 grid with a
            // 30 px thumb at Left 485, Top 235 gives x = (485+15)/1000*100 = 50 and y =
            // (235+15)/500*100 = 50.
            double x = (thickness.Left + thumb.Width / 2) / Window_Size.Width * 100;
            double y = (thickness.Top + thumb.Height / 2) / Window_Size.Height * 100;

            // LinkToken is the JSON object the item was parsed from, so these writes go straight
            // into the loaded mapping.
            JToken token = item.LinkToken;
            JToken jstartpos = token["startpos"];
            jstartpos["x"] = Math.Round(x, 2);
            jstartpos["y"] = Math.Round(y, 2);

            /***
             * 如果是滑动轮类型,处理endpos  Up/Down/Left/Right
             */
            JToken jendpos = token["endpos"];
            // For swipe types the end point lies 20 percentage points from the start, in the swipe
            // direction, clamped to 0..100. Example: KeyUP starting at y = 15 gives endY = 0.
            // Swipe entries are expected to carry an endpos object.
            if (item.Type == EmKMType.KeyUP)
            {
                double endY = y - 20;
                if (endY < 0) endY = 0;

                jendpos["x"] = Math.Round(x, 2);
                jendpos["y"] = Math.Round(endY, 2);
            }
            else if (item.Type == EmKMType.KeyDown)
            {
                double endY = y + 20;
                if (endY > 100) endY = 100;

                jendpos["x"] = Math.Round(x, 2);
                jendpos["y"] = Math.Round(endY, 2);
            }
            else if (item.Type == EmKMType.KeyLeft)
            {
                double endX = x - 20;
                if (endX < 0) endX = 0;

                jendpos["x"] = Math.Round(endX, 2);
                jendpos["y"] = Math.Round(y, 2);
            }
            else if (item.Type == EmKMType.KeyRight)
            {
                double endX = x + 20;
                if (endX > 100) endX = 100;

                jendpos["x"] = Math.Round(endX, 2);
                jendpos["y"] = Math.Round(y, 2);
            }

            // Falls back to the default name "temp" so the check below works before any new item
            // has been created.
            if(tempFileName.Equals(string.Empty))
            {
                tempFileName = "temp";
            }
            // New coordinates are also copied into newArray and jmap by key, through
            // updateJsonData, only when the current file is the temp JSON.
            if (Json_filefullname.Contains(tempFileName + ".json"))
            {
                if (item.Type == EmKMType.KeyUP || item.Type == EmKMType.KeyDown || item.Type == EmKMType.KeyLeft || item.Type == EmKMType.KeyRight)
                {
                    updateJsonData(item.Type, item.Key, (double)jstartpos["x"], (double)jstartpos["y"], (double)jendpos["x"], (double)jendpos["y"]);
                }
                else
                {
                    updateJsonData(item.Type, item.Key, (double)jstartpos["x"], (double)jstartpos["y"], 0, 0);
                }
            }
            // Write errors are logged inside JsonFile_Save and not passed on.
            JsonFile_Save(jroot, Json_filefullname);
        }
        #endregion

        /// <summary>
        /// Loads the mapping file for the current package, rebuilds the item list and the thumbs,
        /// and makes the file's mapping array the working newArray. A missing path or file leaves
        /// the earlier state. Parse errors are logged and leave the grid cleared.
        /// </summary>
        private void rulefile_load()
        {
            string path = getJsonPath(false);

            if ("".Equals(path))
            {
                return;
            }

            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                list_uilayout.Clear();
                gridroot.Children.Clear();

                string json = File.ReadAllText(path);
                jmap = JObject.Parse(json);
                // A file without a mapping array throws here, and the catch below handles it.
                JArray array = jmap["mapping"].Value<JArray>();
                parser_item(array);
                // Passing true routes drops to DragNewCompleted, which updates newArray and jmap
                // and does not write to disk.
                show_items(true);

                newArray = array;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Creates one Thumb per parsed item. Its size and style come from the item type and key
        /// length, and its centre sits on the item's start point. Types with no case are skipped by
        /// the default continue, and isNewJson selects which DragCompleted handler is attached.
        /// </summary>
        private void show_items(bool isNewJson)
        {
            foreach (var item in list_uilayout)
            {
                Size itemSize = new Size(20, 20);
                Thumb thumb = new Thumb();

                thumb.VerticalAlignment = VerticalAlignment.Top;
                thumb.HorizontalAlignment = HorizontalAlignment.Left;

                switch (item.Type)
                {
                    case EmKMType.KeyClick:
                    case EmKMType.KeyDoubleClick:

                        // key是不是方向键，是方向键显示特殊样式
                        if (IsArrowKey(item.Key))
                        {
                            // Click items bound to an arrow key get the matching arrow style and
                            // skip the length-based styles below.
                            thumb.Margin = GetRealMargin(item, 30);
                            thumb.Width = 30;
                            thumb.Height = 30;
                            UpdateArrowStyle(item.Key, thumb);
                            break;
                        }
                        // Key width follows label length: empty keys and keys of up to 2
                        // characters use 30 px, 3 characters use 45 px, and more than 3 use 52 px.
                        // For example "TAB" is 45 px wide and "SPACE" 52 px.
                        string ss = item.Key == null ? "" : item.Key;
                        if (ss.Length == 0)
                        {
                            thumb.Margin = GetRealMargin(item, 30);
                            thumb.Width = 30;
                            thumb.Height = 30;
                            thumb.Style = FindResource("ThumbStyleNewKey") as Style;
                        }
                        else if (ss.Length <= 2)
                        {
                            thumb.Margin = GetRealMargin(item, 30);
                            thumb.Width = 30;
                            thumb.Height = 30;
                            thumb.Style = FindResource("ThumbStyleKey") as Style;
                        }
                        else if (ss.Length == 3)
                        {
                            thumb.Margin = GetRealMargin(item, 45);
                            thumb.Width = 45;
                            thumb.Height = 30;
                            thumb.Style = FindResource("ThumbNormalStyleKey") as Style;
                        }
                        else if (ss.Length > 3)
                        {
                            thumb.Margin = GetRealMargin(item, 52);
                            thumb.Width = 52;
                            thumb.Height = 30;
                            thumb.Style = FindResource("ThumbLongStyleKey") as Style;
                        }
                        break;
                    case EmKMType.MouseLeftClick:
                    case EmKMType.MouseLeftDoubleClick:

                        thumb.Margin = GetRealMargin(item, 30);
                        thumb.Width = 30;
                        thumb.Height = 30;
                        thumb.Style = FindResource("ThumbStyleClickLeft") as Style;
                        break;
                    case EmKMType.MouseRightClick:
                    case EmKMType.MouseRightDoubleClick:

                        thumb.Margin = GetRealMargin(item, 30);
                        thumb.Width = 30;
                        thumb.Height = 30;
                        thumb.Style = FindResource("ThumbStyleClickRight") as Style;
                        break;
                    case EmKMType.KeyDirection:
                        // Direction pads are 122 px square. Their style depends on the shared size
                        // level and on whether editing is on.
                        thumb.Margin = GetRealMargin(item, 122);
                        thumb.Width = 122;
                        thumb.Height = 122;

                        int tlevel = AppManager.Instance.Directionlevel;
                        UpdateDirectionStyle(thumb, isSettingModel, tlevel);
                        break;
                    case EmKMType.MouseMove:
                        thumb.Margin = GetRealMargin(item, 30);
                        thumb.Width = 30;
                        thumb.Height = 30;
                        thumb.Style = FindResource("ThumbStyleMouseMove") as Style;
                        break;
                    case EmKMType.KeyUP:
                        thumb.Margin = GetRealMargin(item, 30);
                        thumb.Width = 30;
                        thumb.Height = 30;
                        thumb.Style = FindResource("ThumbStyleKeyUP") as Style;
                        break;
                    case EmKMType.KeyDown:
                        thumb.Margin = GetRealMargin(item, 30);
                        thumb.Width = 30;
                        thumb.Height = 30;
                        thumb.Style = FindResource("ThumbStyleKeyDown") as Style;
                        break;
                    case EmKMType.KeyLeft:
                        thumb.Margin = GetRealMargin(item, 30);
                        thumb.Width = 30;
                        thumb.Height = 30;
                        thumb.Style = FindResource("ThumbStyleKeyLeft") as Style;
                        break;
                    case EmKMType.KeyRight:
                        thumb.Margin = GetRealMargin(item, 30);
                        thumb.Width = 30;
                        thumb.Height = 30;
                        thumb.Style = FindResource("ThumbStyleKeyRight") as Style;
                        break;
                    // Unknown types get no thumb, and the tooltip and handler setup below is
                    // skipped for them.
                    default:
                        continue;
                }

                // The tooltip is the type label followed by the key, with the comment on a new
                // line when there is one.
                string toolTip = ToolTip_Get(item.Type) + item.Key;
                if (!string.IsNullOrEmpty(item.Comment))
                {
                    toolTip += "\r" + item.Comment;
                }
                thumb.ToolTip = toolTip;
                // Tag links the thumb back to its KeyMapItem. The drag, key and hover handlers all
                // read it.
                thumb.Tag = item;

                thumb.Focusable = true;

                // Arrow keys are drawn from styles, so only other keys receive the key text as
                // DataContext.
                if (!IsArrowKey(item.Key))
                {
                    thumb.DataContext = item.Key;
                }
                // Edit handlers are attached only in setting mode. A DragCompleted handler is
                // attached in both modes.
                if (isSettingModel)
                {
                    thumb.DragStarted += DragStarted;
                    thumb.DragDelta += DragDelta;
                    thumb.MouseEnter += Thumb_MouseEnter;
                    thumb.PreviewKeyDown += Thumb_PreviewKeyDown;
                }
                if (isNewJson)
                {
                    thumb.DragCompleted += DragNewCompleted;
                }
                else
                {
                    thumb.DragCompleted += DragCompleted;
                }

                //禁用输入法
                System.Windows.Input.InputMethod.SetIsInputMethodEnabled(thumb, false);

                // Thumbs are added in list order, so a later item draws on top of an earlier one
                // where they overlap.
                gridroot.Children.Add(thumb);
            }
        }

        /// <summary>
        /// Upper-cases the key so that arrow names in any case still pick a style. A key that is
        /// not an arrow leaves the style as it was.
        /// </summary>
        private void UpdateArrowStyle(string key, Thumb thumb)
        {
            key = key.ToUpper();
            if ("UP".Equals(key))
            {
                thumb.Style = FindResource("ThumbStyleKeyUP") as Style;
            }
            else if ("DOWN".Equals(key))
            {
                thumb.Style = FindResource("ThumbStyleKeyDown") as Style;
            }
            else if ("LEFT".Equals(key))
            {
                thumb.Style = FindResource("ThumbStyleKeyLeft") as Style;
            }
            else if ("RIGHT".Equals(key))
            {
                thumb.Style = FindResource("ThumbStyleKeyRight") as Style;
            }
        }
        /// <summary>
        /// Levels 0, 1 and 2 map to the small, normal and big pad styles, each with an editable and
        /// a display-only variant. Any other level leaves the style unset.
        /// </summary>
        private void UpdateDirectionStyle(Thumb thumb, bool isSettingModel, int level)
        {
            if (level == 0)
            {
                if (isSettingModel)
                {
                    thumb.Style = FindResource("ThumbStyleDirectionSmall") as Style;
                }
                else
                {
                    thumb.Style = FindResource("DirectionSmall") as Style;
                }
            }

            else if (level == 1)
            {
                if (isSettingModel)
                {
                    thumb.Style = FindResource("ThumbStyleDirectionNormal") as Style;
                }
                else
                {
                    thumb.Style = FindResource("DirectionNormal") as Style;
                }
            }
            else if (level == 2)
            {
                if (isSettingModel)
                {
                    thumb.Style = FindResource("ThumbStyleDirectionBig") as Style;
                }
                else
                {
                    thumb.Style = FindResource("DirectionBig") as Style;
                }
            }
        }
        /// <summary>
        /// Binds a thumb to the key just pressed. The key name is normalised by convertKeyStr. If
        /// an entry in newArray already uses it, or it is F8 or F10, a tip is shown and nothing
        /// changes.
        /// </summary>
        private void Thumb_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // if a same shortcut existed, display a information;
            // else modify the key mapping;
            if (sender != null)
            {
                var thumb = sender as Thumb;
                var tag = thumb.Tag as KeyMapItem;
                // Example: pressing the 5 key gives Key.D5, which convertKeyStr turns into "5".
                string keyVal = convertKeyStr(e.Key.ToString());

                string oldKey = tag.Key;
                if (IsHaveKey(keyVal))
                {
                    TipsAction("键位已被使用");
                }
                else
                {
                    // An arrow key switches the thumb to the matching arrow style, whatever the
                    // item's type.
                    if (IsArrowKey(keyVal))
                    {
                        updateKeyStyle(keyVal, thumb, tag);
                        tag.Key = convertKeyStr(e.Key.ToString());
                        // updateJsonKey renames the newArray entries whose key equals the old key,
                        // so the JSON follows the UI.
                        updateJsonKey(oldKey, keyVal);
                    }
                    else
                    {
                        // Keys that are not arrows apply only to plain key-click items; other
                        // types ignore the press.
                        if (EmKMType.KeyClick.Equals(tag.Type))
                        {
                            thumb.DataContext = keyVal;
                            string toolTip = ToolTip_Get(tag.Type) + "  " + keyVal + "\r" + tag.Comment;
                            thumb.ToolTip = toolTip;
                            tag.Key = convertKeyStr(e.Key.ToString());
                            updateJsonKey(oldKey, keyVal);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike UpdateArrowStyle, each test here runs on its own, though at most one can match.
        /// </summary>
        private void updateKeyStyle(string key, Thumb thumb, KeyMapItem item)
        {
            if ("UP".Equals(key.ToUpper()))
            {
                thumb.Style = FindResource("ThumbStyleKeyUP") as Style;
            }
            if ("DOWN".Equals(key.ToUpper()))
            {
                thumb.Style = FindResource("ThumbStyleKeyDown") as Style;
            }
            if ("LEFT".Equals(key.ToUpper()))
            {
                thumb.Style = FindResource("ThumbStyleKeyLeft") as Style;
            }
            if ("RIGHT".Equals(key.ToUpper()))
            {
                thumb.Style = FindResource("ThumbStyleKeyRight") as Style;
            }
        }

        /// <summary>
        /// Case-insensitive check for UP, DOWN, LEFT or RIGHT. It expects a key that is not null,
        /// because ToUpper is called on it.
        /// </summary>
        private bool IsArrowKey(string key)
        {
            key = key.ToUpper();
            if (("UP".Equals(key)) || ("DOWN".Equals(key)) || ("LEFT".Equals(key)) || ("RIGHT".Equals(key)))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Replaces the previous adorner with a new one on this thumb. Direction pads, whose key is
        /// DIRECTION, are flagged through updateisDirectionKey.
        /// </summary>
        private void Thumb_MouseEnter(object sender, MouseEventArgs e)
        {
            Thumb thumb = (sender as Thumb);
            KeyMapItem item = thumb.Tag as KeyMapItem;

            AdornerLayer adorners = AdornerLayer.GetAdornerLayer(thumb);

            if (lastAdorner != null)
            {
                // The previous adorner is removed from this thumb's adorner layer before the new
                // one is added.
                adorners.Remove(lastAdorner);
            }

            ThumbAdorner adorner = new ThumbAdorner(thumb, this);
            if ("DIRECTION".Equals(item.Key))
            {
                adorner.updateisDirectionKey(true);
            }
            else
            {
                adorner.updateisDirectionKey(false);
            }

            lastAdorner = adorner;

            adorners.Add(adorner);
            adorner.ShowImage();
        }

        /// <summary>
        /// Display label for each type, used for tooltips, the add-type list and default comments.
        /// Types with no label give an empty string.
        /// </summary>
        private String ToolTip_Get(EmKMType type)
        {
            switch (type)
            {
                case EmKMType.KeyClick: return "普通按键";
                case EmKMType.KeyDoubleClick: return "两次按键";
                case EmKMType.KeyDirection: return "方向键";
                case EmKMType.MouseLeftClick: return "鼠标左键";
                case EmKMType.MouseRightClick: return "鼠标右键";
                case EmKMType.MouseLeftDoubleClick: return "左键双击";
                case EmKMType.MouseRightDoubleClick: return "右键双击";
                case EmKMType.MouseMove: return "鼠标移动";
                case EmKMType.KeyUP: return "向上滑动";
                case EmKMType.KeyDown: return "向下滑动";
                case EmKMType.KeyLeft: return "向左滑动";
                case EmKMType.KeyRight: return "向右滑动";

                default: return string.Empty;
            }
        }

        /// <summary>
        /// Turns a percentage start point into a top-left margin. It scales by the control's own
        /// size and subtracts half the width on both axes. Example: a 1000x500 control, point
        /// (50,50) and width 30 give (485, 235). Both offsets use the width, so a 52 px key is
        /// raised by 26 px.
        /// </summary>
        private Thickness GetRealMargin(KeyMapItem item, int width)
        {
            double x = this.ActualWidth * (item.startpos.X / 100);
            double y = this.ActualHeight * (item.startpos.Y / 100);
            //设定按键表达的Margin = 实际位置信息 - 控件宽度的一半
            double thickx = x - width / 2.0;
            y = y - width / 2.0;

            return new Thickness(thickx, y, 0, 0);
        }

        /// <summary>
        /// 解析json数据，按不同的类型加入显示队列
        /// </summary>
        /// <param name="arr"></param>
        private void parser_item(JArray arr)
        {
            /// 设置虚拟按键位置
            foreach (var item in arr)
            {
                // An entry is kept only if it has a type and a startpos. The key and comment are
                // optional and default to empty.
                if (item["type"] == null)
                {
                    continue;
                }
                string key = string.Empty;
                if (item["key"] != null)
                    key = item["key"].Value<string>();

                if (item["startpos"] == null)
                {
                    continue;
                }

                // Start coordinates are clamped to 0..100, so x = 120 becomes 100 and -5 becomes
                // 0. The x and y values must be present.
                JToken jpos = item["startpos"];
                double x = jpos["x"].Value<double>();
                double y = jpos["y"].Value<double>();

                x = Math.Max(0, Math.Min(x, 100));
                y = Math.Max(0, Math.Min(y, 100));

                string comment = string.Empty;
                if (item["comment"] != null)
                    comment = item["comment"].Value<string>();

                EmKMType from = EmKMType.KeyClick;

                // Type names are matched without regard to case, and the swipe types use the
                // key_drag_ names. An unknown name skips the entry through continue.
                switch (item["type"].Value<string>().ToLower())
                {
                    case "keyclick":
                        from = EmKMType.KeyClick; break;
                    case "mouseleftclick":
                        from = EmKMType.MouseLeftClick; break;
                    case "mouserightclick":
                        from = EmKMType.MouseRightClick; break;
                    case "mouseleftdoubleclick":
                        from = EmKMType.MouseLeftDoubleClick; break;
                    case "mouserightdoubleclick":
                        from = EmKMType.MouseRightDoubleClick; break;
                    case "mousemove":
                        from = EmKMType.MouseMove; break;
                    case "keydirection":
                        from = EmKMType.KeyDirection; break;
                    case "key_drag_up":
                        from = EmKMType.KeyUP; break;
                    case "key_drag_down":
                        from = EmKMType.KeyDown; break;
                    case "key_drag_left":
                        from = EmKMType.KeyLeft; break;
                    case "key_drag_right":
                        from = EmKMType.KeyRight; break;

                    default:
                        continue;
                }

                // Direction pads get the KeyMapItemDirection subtype; every other type gets
                // KeyMapItem.
                KeyMapItem keyitem = null;
                if (from == EmKMType.KeyDirection)
                {
                    keyitem = new KeyMapItemDirection();
                }
                else
                {
                    keyitem = new KeyMapItem();
                }

                keyitem.Key = key;
                keyitem.Comment = comment;
                keyitem.Type = from;

                keyitem.startpos = new POINTF
                {
                    X = x,
                    Y = y
                };

                // The end point is optional and is clamped the same way as the start point.
                if (item["endpos"] != null)
                {
                    JToken jendpos = item["endpos"];
                    double endx = jendpos["x"].Value<double>();
                    double endy = jendpos["y"].Value<double>();

                    endx = Math.Max(0, Math.Min(endx, 100));
                    endy = Math.Max(0, Math.Min(endy, 100));

                    keyitem.endpos = new POINTF
                    {
                        X = endx,
                        Y = endy
                    };
                }

                // Keeping the source token lets the drag handlers write positions back into the
                // same JSON object.
                keyitem.LinkToken = item;
                list_uilayout.Add(keyitem);
            }
        }
        private void cmbFile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// 1. 清除缓存
        /// 2. 刷新UI
        /// </summary>
        public void Layout_Clear()
        {
            /// 清理已加载数据
            newArray.Clear();
            // Clears the working array, the parsed items and the drawn thumbs. jmap and the files
            // on disk are left as they are.
            list_uilayout.Clear();
            gridroot.Children.Clear();

        }

        private void itemView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Name of the scratch JSON without its extension. Empty means the default "temp" is used.
        /// </summary>
        private string tempFileName = string.Empty;
        private string tempComm = string.Empty;
        private string tempKey = string.Empty;
        /// <summary>
        /// Fixed key names for types that have no keyboard key; KeyClick and the double-click types
        /// get an empty string. AddItemView uses this name to refuse a second control of the same
        /// fixed type.
        /// </summary>
        private string getSpecialKey(EmKMType type)
        {
            string keyStr = "";
            if (type == EmKMType.KeyUP)
            {
                keyStr = "UP";
            }
            else if (type == EmKMType.KeyDown)
            {
                keyStr = "DOWN";
            }
            else if (type == EmKMType.KeyLeft)
            {
                keyStr = "LEFT";
            }
            else if (type == EmKMType.KeyRight)
            {
                keyStr = "RIGHT";
            }
            else if (type == EmKMType.MouseLeftClick)
            {
                keyStr = "MOUSELEFT";
            }
            else if (type == EmKMType.MouseRightClick)
            {
                keyStr = "MOUSERIGHT";
            }
            else if (type == EmKMType.MouseMove)
            {
                keyStr = "MOUSEMOVE";
            }
            else if (type == EmKMType.KeyDirection)
            {
                keyStr = "DIRECTION";
            }
            return keyStr;
        }
        /// <summary>
        /// Writes the scratch entry and reloads the layout. If anything loaded, it refreshes the
        /// file list and selects the scratch file.
        /// </summary>
        private void showNewItem(string key)
        {
            updateNewJson(tempComm, tempType, key);

            Layout_Clear();
            if (tempFileName.Equals(string.Empty))
            {
                tempFileName = "temp";
            }
            rulefile_load();
            if (newArray.Count > 0)
            {
                LoadComboxItem();
                string[] filefullname = JsonFile_load();
                // The index is i+1 because cmbFile keeps its placeholder at index 0. If several
                // paths contain the name, the last one wins.
                for (int i = 0; i < filefullname.Length; i++)
                {
                    if (filefullname[i].Contains(tempFileName + ".json"))
                    {
                        cmbFile.SelectedIndex = i + 1;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the placeholder first, then one entry for each type that can be added, with the
        /// type stored in Tag. Double-click types are not offered.
        /// </summary>
        private void LoadNewViewItem()
        {
            try
            {
                itemView.Items.Clear();

                ComboBoxItem item0 = new ComboBoxItem();
                item0.Content = "未选择";
                item0.Tag = null;
                this.itemView.Items.Add(item0);

                ComboBoxItem tempClick = new ComboBoxItem();
                tempClick.Content = ToolTip_Get(EmKMType.KeyClick);
                tempClick.Tag = EmKMType.KeyClick;
                this.itemView.Items.Add(tempClick);

                ComboBoxItem tempUp = new ComboBoxItem();
                tempUp.Content = ToolTip_Get(EmKMType.KeyUP);
                tempUp.Tag = EmKMType.KeyUP;
                this.itemView.Items.Add(tempUp);

                ComboBoxItem tempDown = new ComboBoxItem();
                tempDown.Content = ToolTip_Get(EmKMType.KeyDown);
                tempDown.Tag = EmKMType.KeyDown;
                this.itemView.Items.Add(tempDown);

                ComboBoxItem tempLeft = new ComboBoxItem();
                tempLeft.Content = ToolTip_Get(EmKMType.KeyLeft);
                tempLeft.Tag = EmKMType.KeyLeft;
                this.itemView.Items.Add(tempLeft);

                ComboBoxItem tempRight = new ComboBoxItem();
                tempRight.Content = ToolTip_Get(EmKMType.KeyRight);
                tempRight.Tag = EmKMType.KeyRight;
                this.itemView.Items.Add(tempRight);

                ComboBoxItem direction = new ComboBoxItem();
                direction.Content = ToolTip_Get(EmKMType.KeyDirection);
                direction.Tag = EmKMType.KeyDirection;
                this.itemView.Items.Add(direction);

                ComboBoxItem mousemove = new ComboBoxItem();
                mousemove.Content = ToolTip_Get(EmKMType.MouseMove);
                mousemove.Tag = EmKMType.MouseMove;
                this.itemView.Items.Add(mousemove);

                ComboBoxItem leftClick = new ComboBoxItem();
                leftClick.Content = ToolTip_Get(EmKMType.MouseLeftClick);
                leftClick.Tag = EmKMType.MouseLeftClick;
                this.itemView.Items.Add(leftClick);

                ComboBoxItem rightClick = new ComboBoxItem();
                rightClick.Content = ToolTip_Get(EmKMType.MouseRightClick);
                rightClick.Tag = EmKMType.MouseRightClick;
                this.itemView.Items.Add(rightClick);

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
        /// <summary>
        /// When true, new key-click entries made by makeJsonStr carry an islongclick flag.
        /// </summary>
        private bool isLongClick = false;
        /// <summary>
        /// Builds one entry at (50,50), appends it to newArray and returns newArray itself. The
        /// comment falls back to the type label unless a non-empty comment comes with a KeyClick.
        /// Swipe types get an endpos equal to the start, MouseMove gets openperspective true with
        /// rate 5, and direction pads get A/D/W/S sub-keys with len 0.1.
        /// </summary>
        public JArray makeJsonStr(string comment, EmKMType type, string key)
        {
            JObject parent = new JObject();

            JObject startpos = new JObject();
            parent.Add("type", getConvertType(type));
            if (comment.Equals(string.Empty) || comment.Equals("") || type != EmKMType.KeyClick)
            {
                comment = ToolTip_Get(type);
            }
            parent.Add("comment", comment);
            parent.Add("key", key);

            if (EmKMType.KeyClick.Equals(type) && isLongClick)
            {
                parent.Add("islongclick", isLongClick);
            }
            startpos.Add("x", 50.0);
            startpos.Add("y", 50.0);
            parent.Add("startpos", startpos);

            if (type == EmKMType.KeyUP || type == EmKMType.KeyDown
                || type == EmKMType.KeyLeft || type == EmKMType.KeyRight)
            {
                JObject endpos = new JObject();
                endpos.Add("x", 50.0);
                endpos.Add("y", 50.0);
                parent.Add("endpos", endpos);
            }
            if (type == EmKMType.MouseMove)
            {
                parent.Add("openperspective", true);
                parent.Add("rate", 5);
            }
            if (type == EmKMType.KeyDirection)
            {
                JObject moveleft = new JObject();
                moveleft.Add("key", "A");
                moveleft.Add("len", 0.1);
                parent.Add("moveleft", moveleft);

                JObject moveright = new JObject();
                moveright.Add("key", "D");
                moveright.Add("len", 0.1);
                parent.Add("moveright", moveright);

                JObject movetop = new JObject();
                movetop.Add("key", "W");
                movetop.Add("len", 0.1);
                parent.Add("movetop", movetop);

                JObject movedown = new JObject();
                movedown.Add("key", "S");
                movedown.Add("len", 0.1);
                parent.Add("movedown", movedown);
            }

            newArray.Add(parent);

            return newArray;
        }

        /// <summary>
        /// Creates the scratch file in the startup folder if it is missing, fills jmap with the
        /// working array plus one new entry, and saves it. With tempFileName empty the path is
        /// StartupPath\temp.json.
        /// </summary>
        private void updateNewJson(string comment, EmKMType type, string key)
        {
            if (tempFileName.Equals(string.Empty))
            {
                tempFileName = "temp";
            }
            string jsonPath = System.Windows.Forms.Application.StartupPath + "\\" + tempFileName + ".json";

            if (!File.Exists(jsonPath))
            {
                new FileStream(jsonPath, FileMode.Create, FileAccess.ReadWrite).Close();
            }
            // jmap is emptied first because JObject.Add rejects a property name that is already
            // present.
            jmap.RemoveAll();
            jmap.Add("mapping", makeJsonStr(comment, type, key));
            JsonFile_Save(jmap, jsonPath);
        }

        /// <summary>
        /// Reverse of the switch in parser_item. Types with no case, NULL among them, give an empty
        /// string.
        /// </summary>
        private string getConvertType(EmKMType type)
        {

            string typeName = "";

            switch (type)
            {
                case EmKMType.KeyClick:
                    typeName = "keyclick"; break;
                case EmKMType.MouseLeftClick:
                    typeName = "mouseleftclick"; break;
                case EmKMType.MouseRightClick:
                    typeName = "mouserightclick"; break;
                case EmKMType.MouseLeftDoubleClick:
                    typeName = "mouseleftdoubleclick"; break;
                case EmKMType.MouseRightDoubleClick:
                    typeName = "mouserightdoubleclick"; break;
                case EmKMType.MouseMove:
                    typeName = "mousemove"; break;
                case EmKMType.KeyDirection:
                    typeName = "keydirection"; break;

                case EmKMType.KeyUP: typeName = "key_drag_up"; break;
                case EmKMType.KeyDown: typeName = "key_drag_down"; break;
                case EmKMType.KeyLeft: typeName = "key_drag_left"; break;
                case EmKMType.KeyRight: typeName = "key_drag_right"; break;

            }

            return typeName;
        }

        /// <summary>
        /// Drop handler for layouts drawn with isNewJson true. It marks the layout modified, clamps
        /// with a 20 px margin, writes percentages to the linked token and copies them into
        /// newArray and jmap by key. Nothing reaches disk until a save.
        /// </summary>
        private void DragNewCompleted(object sender, DragCompletedEventArgs e)
        {
            IsModify = true;
            Thumb thumb = sender as Thumb;
            KeyMapItem item = thumb.Tag as KeyMapItem;
            if (item == null)
            {
                return;
            }

            Thickness thickness = thumb.Margin;
            if (thickness.Left < 0)
            {
                thickness.Left = 0;
            }
            if (thickness.Left > Window_Size.Width - 20)
            {
                thickness.Left = Window_Size.Width - 20;
            }

            if (thickness.Top < 0)
            {
                thickness.Top = 0;
            }
            if (thickness.Top > Window_Size.Height - 20)
            {
                thickness.Top = Window_Size.Height - 20;
            }

            thumb.Margin = thickness;

            // Same centre-to-percentage conversion as DragCompleted. Example: an 800 px wide grid
            // with a 30 px thumb at Left 385 gives x = 400/800*100 = 50.
            double x = (thickness.Left + thumb.Width / 2) / Window_Size.Width * 100;
            double y = (thickness.Top + thumb.Height / 2) / Window_Size.Height * 100;

            JToken token = item.LinkToken;
            JToken jstartpos = token["startpos"];
            jstartpos["x"] = Math.Round(x, 2);
            jstartpos["y"] = Math.Round(y, 2);

            JToken jendpos = token["endpos"];
            if (item.Type == EmKMType.KeyUP)
            {
                double endY = y - 20;
                if (endY < 0) endY = 0;

                jendpos["x"] = Math.Round(x, 2);
                jendpos["y"] = Math.Round(endY, 2);
            }
            else if (item.Type == EmKMType.KeyDown)
            {
                double endY = y + 20;
                if (endY > 100) endY = 100;

                jendpos["x"] = Math.Round(x, 2);
                jendpos["y"] = Math.Round(endY, 2);
            }
            else if (item.Type == EmKMType.KeyLeft)
            {
                double endX = x - 20;
                if (endX < 0) endX = 0;

                jendpos["x"] = Math.Round(endX, 2);
                jendpos["y"] = Math.Round(y, 2);
            }
            else if (item.Type == EmKMType.KeyRight)
            {
                double endX = x + 20;
                if (endX > 100) endX = 100;

                jendpos["x"] = Math.Round(endX, 2);
                jendpos["y"] = Math.Round(y, 2);
            }

            // Non-swipe types pass zeros for the end point; updateJsonData leaves endpos alone for
            // them.
            if (item.Type == EmKMType.KeyUP || item.Type == EmKMType.KeyDown || item.Type == EmKMType.KeyLeft || item.Type == EmKMType.KeyRight)
            {
                updateJsonData(item.Type, item.Key, (double)jstartpos["x"], (double)jstartpos["y"], (double)jendpos["x"], (double)jendpos["y"]);
            }
            else
            {
                updateJsonData(item.Type, item.Key, (double)jstartpos["x"], (double)jstartpos["y"], 0, 0);
            }
        }

        private void Thumb_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {

        }
        /// <summary>
        /// Removes the thumb and the newArray entries whose key matches, marks the layout modified,
        /// and forces a layout pass on this control and its parent. The parent must be a UIElement.
        /// </summary>
        public void doDeleteItem(string key, Thumb thumb)
        {
            IsModify = true;
            var tag = thumb.Tag;
            gridroot.Children.Remove(thumb);
            for (int i = 0; i < newArray.Count; i++)
            {
                JToken val = newArray[i];
                if (key.Equals((string)val["key"]))
                {
                    newArray.Remove(val);
                }
            }
            this.UpdateLayout();
            (this.Parent as UIElement).UpdateLayout();
        }

        /// <summary>
        /// 过滤空键
        /// 保存本地文件夹
        /// </summary>
        private void updateJsonFile()
        {

            // Writes newArray as the mapping of the current package's file, creating the file if
            // needed. Entries whose key is an empty string are dropped first.
            string file = getJsonPath(false);

            if ("".Equals(file))
            {
                return;
            }

            if (!File.Exists(file))
            {
                new FileStream(file, FileMode.Create, FileAccess.ReadWrite).Close();
            }

            jmap.RemoveAll();
            // Runs backwards so that removing an entry does not shift the ones still to be
            // checked. An entry with no key casts to null, which does not equal "", so it is kept.
            for (int i = newArray.Count - 1; i >= 0; i--)
            {
                if ("".Equals((string)newArray[i]["key"]))
                {
                    newArray.Remove(newArray[i]);
                }
            }
            jmap.Add("mapping", newArray);
            JsonFile_Save(jmap, file);
        }



        /// <summary>
        /// For each newArray entry whose key matches, sets its start point, and for swipe types its
        /// end point. The same values go into jmap's mapping at the same index, so the two arrays
        /// are expected to be in the same order.
        /// </summary>
        private void updateJsonData(EmKMType type, string key, double startposX, double startposY, double endposX, double endposY)
        {
            JArray array = newArray;
            for (int i = 0; i < array.Count; i++)
            {
                JToken token = array[i];
                if(key.Equals((string)token["key"])) {
                    token["startpos"]["x"] = startposX;
                    token["startpos"]["y"] = startposY;
                    jmap["mapping"][i]["startpos"]["x"] = startposX;
                    jmap["mapping"][i]["startpos"]["y"] = startposY;
                    
                    if (type == EmKMType.KeyUP || type == EmKMType.KeyDown || type == EmKMType.KeyLeft || type == EmKMType.KeyRight)
                    {
                        token["endpos"]["x"] = endposX;
                        token["endpos"]["y"] = endposY;
                        jmap["mapping"][i]["endpos"]["x"] = endposX;
                        jmap["mapping"][i]["endpos"]["y"] = endposY;
                    }
                
                }
            }
        }

        private void RightButtonDown(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Creates the file if it is missing, then saves jmap holding the working array plus one
        /// blank entry of the given type.
        /// </summary>
        private void updateTempJson(string path, EmKMType type)
        {
            if (!File.Exists(path))
            {
                FileStream fs = File.Create(path);
                fs.Close();
            }
            jmap.RemoveAll();
            jmap.Add("mapping", makeJsonStr("", type, ""));
            JsonFile_Save(jmap, path);
        }

        /// <summary>
        /// Counts items added in this editing session. Each new item starts 3.4 points further
        /// right, and quitting resets the count to 0.
        /// </summary>
        int newItemCount = 0;

        /// <summary>
        /// Builds one entry without adding it anywhere. With an empty key it uses the type's fixed
        /// key from getSpecialKey, and a KeyClick also gets an endpos at (50,50). The start is x =
        /// 46 + 3.4 * newItemCount, y = 70, so the third new item (count 2) starts at x = 52.8.
        /// MouseMove and direction pads get the same extra fields as in makeJsonStr.
        /// </summary>
        public JObject makeNewItemJson(string comment, EmKMType type, string key)
        {
            JObject parent = new JObject();
            JObject startpos = new JObject();

            parent.Add("type", getConvertType(type));
            if (comment.Equals(string.Empty) || comment.Equals("") || type != EmKMType.KeyClick)
            {
                comment = ToolTip_Get(type);
            }
            parent.Add("comment", comment);
            if ("".Equals(key))
            {
                parent.Add("key", getSpecialKey(type));
                if (type == EmKMType.KeyClick)
                {
                    JObject endpos = new JObject();
                    endpos.Add("x", 50.0);
                    endpos.Add("y", 50.0);
                    parent.Add("endpos", endpos);
                }
            }
            else
            {
                parent.Add("key", key);
            }

            startpos.Add("x", 46 + newItemCount * 3.4);
            startpos.Add("y", 70.0);
            parent.Add("startpos", startpos);

            if (type == EmKMType.MouseMove)
            {
                parent.Add("openperspective", true);
                parent.Add("rate", 5);
            }
            if (type == EmKMType.KeyDirection)
            {
                JObject moveleft = new JObject();
                moveleft.Add("key", "A");
                moveleft.Add("len", 0.1);
                parent.Add("moveleft", moveleft);

                JObject moveright = new JObject();
                moveright.Add("key", "D");
                moveright.Add("len", 0.1);
                parent.Add("moveright", moveright);

                JObject movetop = new JObject();
                movetop.Add("key", "W");
                movetop.Add("len", 0.1);
                parent.Add("movetop", movetop);

                JObject movedown = new JObject();
                movedown.Add("key", "S");
                movedown.Add("len", 0.1);
                parent.Add("movedown", movedown);
            }
            newItemCount++;
            return parent;
        }

        /// <summary>
        /// Shows the text in text_repeat and hides it again after 1000 ms through DelayWorker.
        /// </summary>
        void TipsAction(string text)
        {
            text_repeat.Content = text;
            text_repeat.Visibility = Visibility.Visible;

            //1s钟之后自动消失
            DelayWorker.DelayInvoke(1000, new Action(() => {

                text_repeat.Visibility = Visibility.Collapsed;
            }));
        }

        /// <summary>
        /// Refuses a type whose fixed key is already in use. For KeyClick the fixed key is empty,
        /// so the add is refused while any entry has an empty key. With no unsaved edits the item
        /// is added at once. Otherwise the type is remembered and the Toast is shown. Either way
        /// the layout counts as modified afterwards.
        /// </summary>
        private void AddItemView(EmKMType type)
        {
            if (IsHaveKey(getSpecialKey(type)))
            {
                TipsAction("键位已被使用");
                return;
            }
            currentNewType = type;
            if (IsModify == false)
            {
                doAddAction(type);
            }
            else
            {
                Toast.Visibility = Visibility.Visible;
                if (lastAdorner != null)
                {
                    lastAdorner.HideImage();
                }
            }
            IsModify = true;
        }

        /// <summary>
        /// Reads the package file again, or common.data when that file is missing, appends a new
        /// entry and redraws. The result becomes newArray but is not saved. Because it reads from
        /// disk, unsaved edits are dropped, and AddItemView shows the Toast first when IsModify is
        /// set.
        /// </summary>
        private void doAddAction(EmKMType type)
        {
            string json_file = getJsonPath(false);
            if ("".Equals(json_file))
            {
                return;
            }
            try
            {
                if (File.Exists(json_file))
                {
                    _logger.Info("this is have json data action");
                    /// 数据处理
                    list_uilayout.Clear();
                    gridroot.Children.Clear();

                    string json = File.ReadAllText(json_file);
                    jmap = JObject.Parse(json);
                    JArray array = jmap["mapping"].Value<JArray>();
                    array.Add(makeNewItemJson("", type, ""));
                    parser_item(array);
                    show_items(true);

                    newArray = array;
                }
                else
                {
                    _logger.Info("this is new common game action");
                    // Falls back to the shared common.data layout when this package has no file
                    // yet. If that file is also missing, nothing changes.
                    string commonFile = EvritraBusiness.PathForDeviceInfo() + "common.data";
                    if (File.Exists(commonFile))
                    {
                        /// 数据处理
                        list_uilayout.Clear();
                        gridroot.Children.Clear();

                        string json = File.ReadAllText(commonFile);
                        jmap = JObject.Parse(json);
                        JArray array = jmap["mapping"].Value<JArray>();
                        array.Add(makeNewItemJson("", type, ""));
                        parser_item(array);
                        show_items(true);

                        newArray = array;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// With unsaved edits, shows the Toast tagged QUIT so that a toast button finishes the
        /// quit. Otherwise it quits at once.
        /// </summary>
        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AU7018");
            if (IsModify)
            {
                Toast.Visibility = Visibility.Visible;
                Toast.Tag = "QUIT";
                if (lastAdorner != null)
                {
                    lastAdorner.HideImage();
                }
            }
            else
            {
                QuitAction();
            }
        }

        /// <summary>
        /// Leaves editing. It closes the full-screen or normal key-map UI, hides the toolbar, asks
        /// the native layer to reload the file, writes a common file if edits were made, and resets
        /// the new-item counter.
        /// </summary>
        private void QuitAction()
        {
            _logger.Info($"QuitAction ");
            if (AppManager.Instance.LayoutMode == EmLayoutMode.FullScreen)
            {
                AppManager.Instance.MainViewModel.quitFullScreenKeyMapUI(false);
                Layout_Clear();
            }
            workbench.Visibility = Visibility.Hidden;
            AppManager.Instance.MainViewModel.QuitCommonKeyMapUI(false);

            isSettingModel = false;
            Reload_file();

            //保持commnon.data和具体的应用游戏数据一致
            if (IsModify)
            {
                SaveCommonGameFile();
            }

            ResetType();
            newItemCount = 0;
        }

        /// <summary>
        /// Recognises three package families by substring. getJsonPath gives these device-specific
        /// file names; every other package gets a common_ prefix.
        /// </summary>
        private bool IsUserGamePackage(string currentPackage)
        {
            if (currentPackage.Contains("pubgmhd") || currentPackage.Contains("sgame") || currentPackage.Contains("speedmobile"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets GAMETYPE to 0, 1 or 2 when the package equals one of three exact names. Any other
        /// name leaves it unchanged.
        /// </summary>
        private void DoFirstCheck(string name)
        {
            _logger.Info("==== DoFirstCheck =====");

            if ("com.tencent.tmgp.pubgmhd".Equals(name))
            {
                AppManager.Instance.GAMETYPE = 0;
            }
            else if ("com.tencent.tmgp.sgame".Equals(name))
            {
                AppManager.Instance.GAMETYPE = 1;
            }
            else if ("com.tencent.tmgp.speedmobile".Equals(name))
            {
                AppManager.Instance.GAMETYPE = 2;
            }
        }


        /// <summary>
        /// Builds the mapping file path from the last dotted segment of the running package.
        /// Recognised packages use that segment, or a device-prefixed name when a file with that
        /// name exists; other packages get common_ plus the segment. isReset uses the init folder
        /// beside the executable instead of the device folder. Example: package a.b.game gives
        /// &lt;deviceDir&gt;common_game.data.
        /// </summary>
        private string getJsonPath(bool isReset, bool isDefaultGame = false)
        {
            try
            {
                /// 1 获取当前运行游戏包名
                /// 接收当前包名，用以判断加载所使用的游戏包名
                string currentPackage = AppManager.Instance.getCurrentPackageName();

                string PubGm_str = "";
                // With no dot, LastIndexOf returns -1 and Substring(0) keeps the whole name.
                int lastIndex = currentPackage.LastIndexOf(".");

                // An empty package name means nothing is running. Every caller treats "" as a
                // signal to do nothing.
                if ("".Equals(currentPackage))
                {
                    return "";
                }

                if (isDefaultGame)
                {
                    DoFirstCheck(currentPackage);
                }

                if (IsUserGamePackage(currentPackage))
                {
                    PubGm_str = currentPackage.Substring(lastIndex + 1);
                    string newName = geNewName(PubGm_str);
                    // The prefixed name is used only if its file exists in the device folder, even
                    // when isReset later switches the folder to init.
                    if (File.Exists(EvritraBusiness.PathForDeviceInfo() + newName + ".data"))
                    {
                        PubGm_str = newName;
                    }
                }
                else
                {
                    PubGm_str = "common_" + currentPackage.Substring(lastIndex + 1);
                }
                /// 获取操作文件
                if (PubGm_str.Contains("launch"))
                {
                    // Names containing "launch" yield no path, so no mapping is loaded for them.
                    return "";
                }

                string initFile = System.Windows.Forms.Application.StartupPath + "\\init\\";
                string file = EvritraBusiness.PathForDeviceInfo();

                if (isReset)
                {
                    file = initFile;
                }
                string json_file = file + PubGm_str + ".data";
                _logger.Info($" getJsonPath > = file ={json_file} ");
                return json_file;
            }
            catch (Exception ex) {
                _logger.Error(ex);
            }
            return "";
        }

        /// <summary>
        /// Picks a two-letter prefix from substrings of the selected device's user name. Tests run
        /// in order using substring matching, so the first match wins; a name that matches none
        /// keeps the plain name.
        /// </summary>
        private string geNewName(string name)
        {
            string newName = "";
            string phoneName = AppManager.Instance.MainViewModel.SelectEndUser.UserName;
            if (phoneName.ToUpper().Contains("EVRITRA") || phoneName.Contains("联想"))
            {
                newName = "lx_" + name;
            }
            else if (phoneName.ToUpper().Contains("MI") || phoneName.Contains("小米"))
            {
                newName = "xm_" + name;
            }
            else if (phoneName.ToUpper().Contains("HUAWEI") || phoneName.Contains("华为"))
            {
                newName = "hw_" + name;
            }
            else if (phoneName.ToUpper().Contains("VIVO"))
            {
                newName = "vo_" + name;
            }
            else if (phoneName.ToUpper().Contains("OPPO"))
            {
                newName = "op_" + name;
            }
            else {
                newName = name;
            }

            _logger.Info($" geNewName > = phoneName ={phoneName}     newName = {newName}");
            return newName;
        }

        /// <summary>
        /// Like QuitAction, but it passes true to QuitCommonKeyMapUI and neither reloads nor saves.
        /// The package type is reset only when isDefaultGame is false.
        /// </summary>
        private void Delete_QuitAction(bool isDefaultGame = false)
        {
            if (AppManager.Instance.LayoutMode == EmLayoutMode.FullScreen)
            {
                AppManager.Instance.MainViewModel.quitFullScreenKeyMapUI(false);
                Layout_Clear();
            }

            workbench.Visibility = Visibility.Hidden;
            AppManager.Instance.MainViewModel.QuitCommonKeyMapUI(true);

            isSettingModel = false;
            _logger.Info($"isDefaultGame = {isDefaultGame}");
            if (!isDefaultGame)
            {
                ResetType();
            }
            newItemCount = 0;
        }
        /// <summary>
        /// Copies the mapping from the init folder's file into the package's file in the device
        /// folder, without redrawing. A missing init file makes ReadAllText throw, and the error is
        /// logged.
        /// </summary>
        private void ResetAction()
        {
            _logger.Info(" ResetAction > ");
            try
            {

                string json_file = getJsonPath(true);
                if ("".Equals(json_file))
                {
                    return;
                }
                list_uilayout.Clear();
                gridroot.Children.Clear();

                string json = File.ReadAllText(json_file);
                jmap = JObject.Parse(json);
                JArray array = jmap["mapping"].Value<JArray>();

                newArray = array;

                // updateJsonFile resolves the path without isReset, so the init mapping is written
                // to the device copy.
                updateJsonFile();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

        }
        /// <summary>
        /// For common_ layouts the package file is deleted, so later loads fall back to
        /// common.data. For recognised packages the file is reset from the init folder instead.
        /// Editing and native mapping are then closed.
        /// </summary>
        private void DeleteJsonFile()
        {
            IsModify = false;

            /// 1 判断文件是否存在
            bool isFirst = false;
            int game = AppManager.Instance.GAMETYPE;
            // A GAMETYPE of -1 makes getJsonPath run DoFirstCheck, which sets the type for the
            // three recognised package names.
            if (game == -1)
            {
                isFirst = true;
            }
            _logger.Info($"DeleteJsonFile > file = {game} isFirst = {isFirst}");
            string json_file = getJsonPath(false, isFirst);

            _logger.Info($"DeleteJsonFile > file = {json_file}");
            if ("".Equals(json_file))
            {
                return;
            }

            BigDataMethod.clickEvent("AU7023");

            try
            {
                bool isCommonGame = json_file.Contains("common");
                _logger.Info($"DeleteJsonFile > isCommonGame = {isCommonGame}");
                if (isCommonGame)
                {
                    if (File.Exists(json_file))
                    {
                        File.Delete(json_file);
                        _logger.Info($" Delete path = {json_file}");
                    }
                }
                else
                {
                    /// 点击删除 删除当前应用游戏保存的json文件  则执行重置逻辑action
                    ResetAction();
                }

                AppManager.Instance.MainViewModel.IsOpenKeyMapModel = false;



                // isDefaultGame is true for recognised packages, which skips ResetType inside
                // Delete_QuitAction.
                Delete_QuitAction(!isCommonGame);
                QuitKeyMapModel();

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Only shows the confirmation dialog; toast_delete_Click does the delete.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            Toast_Delete.Visibility = Visibility.Visible;

        }

        /// <summary>
        /// For recognised packages it loads the init layout, draws it and saves it to the device
        /// file. Paths containing "common" are handed to ResetCommonGame, which does the same from
        /// common.data. IsModify is cleared in both cases.
        /// </summary>
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AU7019");
            IsModify = false;
            string json_file = getJsonPath(true);
            if ("".Equals(json_file))
            {
                return;
            }

            // The reset path still carries the common_ prefix, so this branch catches the layouts
            // of packages that are not recognised.
            if (json_file.Contains("common"))
            {
                ResetCommonGame();
                return;
            }
            try
            {
                list_uilayout.Clear();
                gridroot.Children.Clear();

                string json = File.ReadAllText(json_file);
                jmap = JObject.Parse(json);
                JArray array = jmap["mapping"].Value<JArray>();
                parser_item(array);
                show_items(true);

                newArray = array;

                updateJsonFile();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Saves newArray to the package file and shows a confirmation for 1000 ms, then makes sure
        /// a common_ package has its own file.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AU7020");
            IsModify = false;
            text_tosat.Visibility = Visibility.Visible;

            updateJsonFile();

            DelayWorker.DelayInvoke(1000, new Action(() => {

                text_tosat.Visibility = Visibility.Collapsed;
            }));
            /// 保存通用游戏数据
            SaveCommonGameFile();
            if (lastAdorner != null)
            {
                lastAdorner.HideImage();
            }
        }

        /// <summary>
        /// Each add button logs an analytics event tagged with the control kind, then goes through
        /// AddItemView.
        /// </summary>
        private void NormalKey_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BigDataMethod.clickEvent("AU7012", "type", "click");
            AddItemView(EmKMType.KeyClick);

        }

        private void Wheel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BigDataMethod.clickEvent("AU7012", "type", "wheel");
            AddItemView(EmKMType.KeyDirection);
        }

        private void MouseLeft_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BigDataMethod.clickEvent("AU7012", "type", "lclick");
            AddItemView(EmKMType.MouseLeftClick);
        }

        private void MouseRight_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BigDataMethod.clickEvent("AU7012", "type", "rclick");
            AddItemView(EmKMType.MouseRightClick);
        }

        private void VisualAngle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BigDataMethod.clickEvent("AU7012", "type", "eye");
            AddItemView(EmKMType.MouseMove);
        }

        /// <summary>
        /// Maps the swipe types to their JSON names and every other type to keyclick.
        /// </summary>
        string convertTypeStr(EmKMType type)
        {
            string typeStr = "";

            if (type == EmKMType.KeyUP)
            {
                typeStr = "key_drag_up";
            }
            else if (type == EmKMType.KeyDown)
            {
                typeStr = "key_drag_down";
            }
            else if (type == EmKMType.KeyLeft)
            {
                typeStr = "key_drag_left";
            }
            else if (type == EmKMType.KeyRight)
            {
                typeStr = "key_drag_right";
            }
            else
            {
                typeStr = "keyclick";
            }
            return typeStr;
        }
        /// <summary>
        /// 转换键盘按键值
        /// </summary>
        /// <param name="originStr"></param>
        /// <returns></returns>
        string convertKeyStr(string originStr)
        {
            // Turns a WPF Key name into the key text used in mapping files. Rules apply in order,
            // the first match wins, and a name that matches none gives "". Examples: A stays A, F5
            // and F12 stay, LEFTSHIFT becomes LSHIFT, NUMPAD3 becomes X3 and RETURN becomes ENTER.
            try
            {
                string endStr = "";
                originStr = originStr.ToUpper().Trim();
                if (originStr.Length == 1)
                {
                    endStr = originStr;
                }
                else if (originStr.Length == 2 && originStr.Contains("D"))
                {
                    endStr = originStr.Substring(1);
                }
                else if ((originStr.Length == 2 || originStr.Length == 3) && originStr.Contains("F"))
                {
                    endStr = originStr;
                }
                else if (IsSpecialStr(originStr))
                {
                    endStr = originStr;
                }
                else if (originStr.Contains("LEFT"))
                {
                    endStr = originStr.Replace("LEFT", "L");
                }
                else if (originStr.Contains("RIGHT"))
                {
                    endStr = originStr.Replace("RIGHT", "R");
                }
                else if (originStr.Contains("SYSTEM"))
                {
                    endStr = originStr.Replace("SYSTEM", "LALT");
                }
                else if (originStr.Contains("NUMPAD"))
                {
                    endStr = originStr.Replace("NUMPAD", "X");
                }
                else if (originStr.Contains("ADD"))
                {
                    endStr = originStr.Replace("ADD", "+");
                }
                else if (originStr.Contains("SUBTRACT"))
                {
                    endStr = "MINUS";
                }
                else if (originStr.Contains("DECIMAL"))
                {
                    endStr = "SPOT";
                }
                else if (originStr.Contains("MINUS"))
                {
                    endStr = "-";
                }
                else if (originStr.Contains("RETURN"))
                {
                    endStr = "ENTER";
                }
                return endStr;
            }
            catch (Exception eX)
            {
                _logger.Error(eX);
            }
            return "";
        }

        /// <summary>
        /// Names kept as they are: SPACE, TAB and the four arrows. This test runs before the LEFT
        /// and RIGHT replacements, so LEFT and RIGHT are not shortened to L and R.
        /// </summary>
        bool IsSpecialStr(string str)
        {
            if ("SPACE".Equals(str)
                || "TAB".Equals(str)
                || "UP".Equals(str)
                || "LEFT".Equals(str)
                || "DOWN".Equals(str)
                || "RIGHT".Equals(str))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Renames each newArray entry whose key equals oldKey. Every entry is expected to carry a
        /// key, since the cast value is dereferenced.
        /// </summary>
        private void updateJsonKey(string oldKey, string newKey)
        {
            JArray array = newArray;
            for (int i = 0; i < array.Count; i++)
            {
                JToken token = array[i];
                if (((string)token["key"]).Equals(oldKey)) {
                    token["key"] = newKey;
                }
            }
        }

        /// <summary>
        /// Reads the shared common.data layout from the device folder and returns its mapping. A
        /// missing file or missing property throws to the caller.
        /// </summary>
        private JArray getInitCommonArray()
        {
            JObject commonjroot;
            string json = File.ReadAllText(EvritraBusiness.PathForDeviceInfo() + "common.data");

            commonjroot = JObject.Parse(json);
            JArray array = commonjroot["mapping"].Value<JArray>();

            return array;
        }

        /// <summary>
        /// Acts only for common_ packages that have no file yet. It writes one from newArray, or
        /// from common.data's mapping when newArray is empty. Files that already exist are left as
        /// they are.
        /// </summary>
        private void SaveCommonGameFile()
        {
            string cp = getJsonPath(false);
            if (cp.Contains("common"))
            {

                if (!File.Exists(cp))
                {
                    if (newArray.Count == 0)
                    {
                        newArray = getInitCommonArray();
                    }
                    /// 过滤空按键，存储特殊键位
                    updateJsonFile();
                }
            }
        }

        /// <summary>
        /// Resets the package type only while mapping is not open on the native side.
        /// </summary>
        private void ResetType()
        {
            if (!AppManager.Instance.MainViewModel.IsOpenKeyMapModel)
            {
                AppManager.Instance.ResetPackageType();
            }
        }
        /// <summary>
        /// Loads and draws the layout for the current package. The path is resolved on a new
        /// thread, and the rest runs on the UI thread through Dispatcher.Invoke. isFirst gives a
        /// view-only layout with the toolbar collapsed; otherwise editing is turned on and IsModify
        /// is cleared. A common_ package with no file shows common.data.
        /// </summary>
        public void ShowKeyMapViewUI(bool isFirst)
        {
            if (AppManager.Instance.LayoutMode == EmLayoutMode.FullScreen)
            {
                gridroot.Background = Brushes.Transparent;
            }
            else
            {
                // Alpha 102 of 255 gives black at about 40 percent opacity.
                gridroot.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(102, 0, 0, 0));
            }
            Thread thread = new Thread(new ThreadStart(() =>
            {
                string path = getJsonPath(false);

                if ("".Equals(path))
                {
                    return;
                }
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (isFirst)
                    {
                        BigDataMethod.clickEvent("AU7008");
                        workbench.Visibility = Visibility.Collapsed;
                        isSettingModel = false;
                        // With hit testing off, the background takes no mouse input in view-only
                        // mode.
                        BackgroundContainer.IsHitTestVisible = false;
                    }
                    else
                    {
                        BigDataMethod.clickEvent("AU7011");
                        workbench.Visibility = Visibility.Visible;
                        updateMouseSpeedUI();
                        isSettingModel = true;
                        IsModify = false;
                        BackgroundContainer.IsHitTestVisible = true;
                    }
                    if (path.Contains("common"))
                    {
                        if (!File.Exists(path))
                        {
                            string commonFile = EvritraBusiness.PathForDeviceInfo() + "common.data";
                            path = commonFile;
                        }
                    }
                    try
                    {
                        if (!File.Exists(path))
                        {
                            return;
                        }
                        list_uilayout.Clear();
                        gridroot.Children.Clear();

                        string json = File.ReadAllText(path);
                        jmap = JObject.Parse(json);
                        JArray array = jmap["mapping"].Value<JArray>();

                        parser_item(array);
                        show_items(true);

                        newArray = array;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }
                }));
            }));
            thread.Start();
        }
        List<string> repeatList = new List<string>();
        /// <summary>
        /// Ignored while the toolbar is already showing. Otherwise it opens editing on the click
        /// path rather than the hot-key path.
        /// </summary>
        private void Setting_Click(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AU7009");
            if (workbench.IsVisible)
            {
                return;
            }

            ShowSetting(false);
        }
        /// <summary>
        /// isHotKey = F7弹出editUI
        /// </summary>
        /// <param name="isHotKey"></param>
        public void ShowSetting(bool isHotKey)
        {
            // The click path clears the current layout first; the hot-key path keeps it.
            if (!isHotKey)
            {
                Layout_Clear();
            }
            isSettingModel = true;
            // When the registry value ToastContralIsShow is 1, intoKeyMapEdit or IntoKeyMapUI is
            // called for the current layout mode. Any other value, including the default 0, shows
            // the toast variants instead.
            bool value = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "ToastContralIsShow", 0) == 1;
            if (AppManager.Instance.LayoutMode == EmLayoutMode.FullScreen)
            {
                if (value)
                {
                    AppManager.Instance.MainViewModel.intoKeyMapEdit();
                }
                else
                {
                    AppManager.Instance.MainViewModel.updateFullScreenKeyMapUI(true, true, false);
                }
            }
            else
            {
                if (value)
                {
                    AppManager.Instance.MainViewModel.IntoKeyMapUI(false);
                }
                else
                {
                    AppManager.Instance.MainViewModel.ShowKeyMapToastUI(true, false, false);
                    AppManager.Instance.MainViewModel.IsShowBackground_Screenshots = true;
                }
            }
        }

        /// <summary>
        /// Shows a tip only while editing with unsaved changes; otherwise the call does nothing.
        /// </summary>
        public void DoSpecialKeyDown()
        {
            if (isSettingModel && IsModify)
            {
                TipsAction("不可用功能键");
            }
        }

        /// <summary>
        /// Closes the key-map UI, records the package in game.data, and resets the package type and
        /// the new-item counter.
        /// </summary>
        private void Hide_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.MainViewModel.OpenKeyMapUI = false;
            HideUI();
            RecordGameName();
            ResetType();
            newItemCount = 0;
        }

        public void HideAdornerUI()
        {
            if (lastAdorner != null)
            {
                lastAdorner.HideImage();
            }
        }

        /// <summary>
        /// With unsaved edits it shows the QUIT toast instead of hiding. Otherwise it leaves
        /// editing, asks the native side to reload if the toolbar was visible, and either exits
        /// full screen or hides the toolbar.
        /// </summary>
        public void HideUI()
        {
            if (IsModify)
            {
                Toast.Visibility = Visibility.Visible;
                Toast.Tag = "QUIT";
                if (lastAdorner != null)
                {
                    lastAdorner.HideImage();
                }
            }
            else
            {
                isSettingModel = false;
                if (workbench.IsVisible)
                {
                    //退出动作时刷新map操作提示方案
                    Reload_file();
                }
                if (AppManager.Instance.LayoutMode == EmLayoutMode.FullScreen)
                {
                    AppManager.Instance.MainViewModel.quitFullScreen();
                    Layout_Clear();
                }
                else
                {
                    workbench.Visibility = Visibility.Hidden;
                }

                AppManager.Instance.MainViewModel.QuitCommonKeyMapUI(false);
            }
        }
        /// <summary>
        /// Keeps game.data in the form {"GameInfo":[{"package":...}]} and adds the current package
        /// at most once. A missing file is created holding only the current package, and the file
        /// is rewritten in compact form on every call.
        /// </summary>
        public void RecordGameName()
        {
            /// game.data数据
            JObject parent = new JObject();
            JArray array = new JArray();

            string currentPackage = AppManager.Instance.getCurrentPackageName();

            string file = EvritraBusiness.PathForDeviceInfo() + "game.data";

            if (!File.Exists(file))
            {
                FileStream fs = File.Create(file);
                fs.Close();


                JObject jppinfo = new JObject();
                jppinfo.Add("package", currentPackage);
                array.Add(jppinfo);
                parent.Add("GameInfo", array);

            }
            else {
                array = JObject.Parse(File.ReadAllText(file))["GameInfo"].Value<JArray>();
                bool    isexists = false;
                // Linear scan over the list, so a repeated call with the same package leaves it
                // unchanged.
                for(int i = 0;i < array.Count;i++) {
                    _logger.Info($" ==== GameInfo ===== - ---->{(string)array[i]["package"]}");
                    if (currentPackage.Equals((string)array[i]["package"])) {
                         isexists = true;
                     }
                }
                if (!isexists)
                {
                    JObject item = new JObject();
                    item.Add("package", currentPackage);

                    array.Add(item);
                }
                parent.Add("GameInfo", array);
            }
            File.WriteAllText(file, JsonConvert.SerializeObject(parent));
        }
        ///是否处理完当前数据
        private bool DoCommonGame(string currenPackageName)
        {
            // Returns true only when the given file's mapping is empty. In that case common.data's
            // mapping is loaded, drawn and saved through updateJsonFile. Otherwise, and on any
            // error, it returns false.
            try
            {
                string json = File.ReadAllText(currenPackageName);
                jmap = JObject.Parse(json);

                JArray array = jmap["mapping"].Value<JArray>();
                if (array.Count == 0)
                {
                    string commonGameFile = EvritraBusiness.PathForDeviceInfo() + "common.data";
                    string commonStr = File.ReadAllText(commonGameFile);
                    jmap = JObject.Parse(commonStr);

                    JArray jarray = jmap["mapping"].Value<JArray>();

                    parser_item(jarray);
                    show_items(true);

                    newArray = jarray;

                    updateJsonFile();

                    return true;
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Replaces the layout with common.data's mapping, draws it and saves it to the package
        /// file.
        /// </summary>
        private void ResetCommonGame()
        {
            ///重置json数据
            string commonFile = EvritraBusiness.PathForDeviceInfo() + "common.data";
            try
            {
                list_uilayout.Clear();
                gridroot.Children.Clear();

                string json = File.ReadAllText(commonFile);
                jmap = JObject.Parse(json);
                JArray array = jmap["mapping"].Value<JArray>();

                parser_item(array);
                show_items(true);

                newArray = array;

                updateJsonFile();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }


        /// <summary>
        /// Raises the shared pad size level, capped at 2; at the cap the image is left as it is.
        /// The wheel image is taken to be the third child of the button's parent Grid.
        /// </summary>
        private void btn_add_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.Directionlevel++;
            if (AppManager.Instance.Directionlevel > 2)
            {
                AppManager.Instance.Directionlevel = 2;
            }
            else
            {
                Image image = (((sender as Button).Parent as Grid).Children)[2] as Image;
                changeStyle(image, AppManager.Instance.Directionlevel);
            }
        }

        /// <summary>
        /// Lowers the level with a floor of 0. The image is updated only in setting mode.
        /// </summary>
        private void btn_reduce_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.Directionlevel--;
            if (AppManager.Instance.Directionlevel < 0)
            {
                AppManager.Instance.Directionlevel = 0;
            }
            else
            {
                if (isSettingModel)
                {
                    Image image = (((sender as Button).Parent as Grid).Children)[2] as Image;

                    changeStyle(image, AppManager.Instance.Directionlevel);
                }
            }
        }

        /// <summary>
        /// Picks the wheel image for level 0, 1 or 2 from the application's resources. Any other
        /// level leaves the path empty, and the Uri constructor throws.
        /// </summary>
        private void changeStyle(Image img, int mlevel)
        {
            string baseImgPath = "pack://application:,,,/Images/KeyMap/";
            string imgPath = "";
            if (mlevel == 0)
            {
                imgPath = baseImgPath + "wheel_small.png";
            }
            if (mlevel == 1)
            {
                imgPath = baseImgPath + "wheel_normal.png";
            }
            if (mlevel == 2)
            {
                imgPath = baseImgPath + "wheel_big.png";
            }
            BitmapImage bi3 = new BitmapImage(new Uri(imgPath));

            img.Source = bi3;
        }

        /// <summary>
        /// Drops unsaved edits. It performs any pending add, which reads from disk again, clears
        /// IsModify and finishes a pending quit.
        /// </summary>
        private void toast_cancel_Click(object sender, RoutedEventArgs e)
        {
            Toast.Visibility = Visibility.Collapsed;
            if (EmKMType.NULL != currentNewType)
            {
                doAddAction(currentNewType);
            }
            currentNewType = EmKMType.NULL;
            IsModify = false;

            if ("QUIT".Equals(Toast.Tag))
            {
                Toast.Tag = "";
                QuitAction();
            }
        }

        /// <summary>
        /// Saves newArray first, so a pending add then reads a file that already holds these edits.
        /// It then syncs the common file and finishes a pending quit.
        /// </summary>
        private void toast_save_Click(object sender, RoutedEventArgs e)
        {
            updateJsonFile();

            Toast.Visibility = Visibility.Collapsed;
            if (EmKMType.NULL != currentNewType)
            {
                doAddAction(currentNewType);
            }
            IsModify = false;
            currentNewType = EmKMType.NULL;
            SaveCommonGameFile();
            if ("QUIT".Equals(Toast.Tag))
            {
                Toast.Tag = "";
                QuitAction();
            }
        }

        private void toast_delete_cancel_Click(object sender, RoutedEventArgs e)
        {
            Toast_Delete.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A confirmed delete hides the dialog and runs DeleteJsonFile.
        /// </summary>
        private void toast_delete_Click(object sender, RoutedEventArgs e)
        {
            Toast_Delete.Visibility = Visibility.Collapsed;
            DeleteJsonFile();
        }

        /// <summary>
        /// True when a newArray entry has exactly this key, compared with case, or when the key is
        /// F8 or F10, which count as always taken.
        /// </summary>
        private bool IsHaveKey(string key)
        {
            for (int i = 0; i < newArray.Count; i++)
            {
                JToken val = newArray[i];
                if (key.Equals((string)val["key"]))
                {
                    return true;
                }
            }

            if ("F8".Equals(key) || "F10".Equals(key))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Last pointer position, in window coordinates, during a toolbar drag. Each move adds only
        /// the change since then.
        /// </summary>
        Point pos;
        /// <summary>
        /// Captures the mouse so that move events keep arriving after the pointer leaves the
        /// toolbar.
        /// </summary>
        private void workbench_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UIElement _this = sender as UIElement;
            pos = e.GetPosition(null);
            _this.CaptureMouse();
        }
        Point lastPos;
        private void workbench_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                UIElement _this = sender as UIElement;
                // Only drags that start on the toolbar itself move it; drags that start on its
                // child controls do not.
                if (e.Source != workbench) return;

                if (lastAdorner != null)
                {
                    lastAdorner.HideImage();
                }

                var newpos = e.GetPosition(null);
                double x = newpos.X - pos.X;
                double y = newpos.Y - pos.Y;

                // RenderTransform must be a TranslateTransform, and the delta is added to it.
                // Example: the pointer goes from (100,50) to (112,47), so the toolbar moves by
                // +12, -3.
                TranslateTransform transform = _this.RenderTransform as TranslateTransform;
                transform.X += x;
                transform.Y += y;

                pos = newpos;

                lastPos.X = transform.X;
                lastPos.Y = transform.Y;
            }
        }

        /// <summary>
        /// On release it clamps the translation so that at least 30 px of the toolbar stays on
        /// screen horizontally and Y stays between -8 and height-60, then releases capture.
        /// Example: a 1000 px grid with a 400 px toolbar gives workWidth 300, so X is limited to
        /// plus or minus 670.
        /// </summary>
        private void workbench_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UIElement _this = sender as UIElement;
            if (e.Source != workbench) return;

            var transform = _this.RenderTransform as TranslateTransform;
            double workWidth = (Window_Size.Width - workbench.ActualWidth) / 2;

            if (transform.X < -(workbench.ActualWidth + workWidth - 30))
            {
                transform.X = -(workbench.ActualWidth + workWidth - 30);
            }

            if (transform.X > workbench.ActualWidth + workWidth - 30)
            {
                transform.X = workbench.ActualWidth + workWidth - 30;
            }

            if (transform.Y < 0)
            {
                transform.Y = -8;
            }

            if (transform.Y > Window_Size.Height - 60)
            {
                transform.Y = Window_Size.Height - 60;
            }

            _this.ReleaseMouseCapture();
        }

        #region IViewChanged
        /// <summary>
        /// AppManager calls this on orientation changes. When vertical, mapping is open and the
        /// game reports it has quit, mapping is closed and the mouse speed reset. When not
        /// vertical, the key-map timer is restarted. The package type is reset in every case and
        /// true is returned.
        /// </summary>
        public bool PreviewVideoChanged(bool isVertical)
        {
            if(isVertical) {
                //横屏检测
                if (AppManager.Instance.MainViewModel.IsOpenKeyMapModel)
                {
                    if (AppManager.Instance.GameIsQuit())
                    {
                        AppManager.Instance.KeyMapControl.QuitKeyMapModel();
                        AppManager.Instance.MainViewModel.IsOpenKeyMapModel = false;
                        AppManager.Instance.MainViewModel.ResetMouseSpeed();
                    }

                }
            } else {
                //启动横屏； 启动按键编辑
                AppManager.Instance.MainViewModel.LoginVM.StopKeyMapTimer();
                AppManager.Instance.MainViewModel.LoginVM.StartKeyMapTimer();
            }

            AppManager.Instance.ResetPackageType();
            return true;
        }
        #endregion

        #region MouseSpeed
        /// <summary>
        /// Maps the slider value to a speed of 1..10: the integer tenth, at least 1, and 10 from 98
        /// up. So 57 gives 5, 5 gives 1 and 99 gives 10. Nothing is shown or saved while SpeedValue
        /// is null.
        /// </summary>
        private void mSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                Slider slider = sender as Slider;
                if (slider != null)
                {
                    // The cast truncates before the division, so 59.9 gives 5.
                    int power = (int)slider.Value / 10;
                    if (power == 0)
                    {
                        power = 1;
                    }
                    if (slider.Value >= 98)
                    {
                        power = 10;
                    }
                    if (SpeedValue != null)
                    {
                        SpeedValue.Text = power + "";
                        SaveToRegedit("MouseSpeedValue", power + "");
                        if (lastMouseSpeed != power)
                        {
                            lastMouseSpeed = power;
                        }
                    }
                }
            }
            catch (Exception eX)
            {
                _logger.Error(eX);
            }
        }

        private void Slider_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            BigDataMethod.clickEvent("AU7017", "MouseSpeed", SpeedValue.Text ?? "");
        }

        /// <summary>
        /// Last speed set through the slider; -1 until the first change.
        /// </summary>
        int lastMouseSpeed = -1;
        /// <summary>
        /// Reads the stored speed, default 2, and sets the slider to ten times it, or to 1 for
        /// speeds of 1 or less. When that changes the value, mSlider_ValueChanged runs and writes
        /// the speed back; speed 4 gives slider 40, which maps back to 4.
        /// </summary>
        private void updateMouseSpeedUI()
        {
            int power = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "MouseSpeedValue", 2);
            SpeedValue.Text = power + "";
            if (power > 1)
            {
                mSlider.Value = power * 10;
            }
            else
            {
                mSlider.Value = 1;
            }
        }

        /// <summary>
        /// Logs, then writes the value under _KeyPath for the current user, as a DWORD unless
        /// another kind is passed.
        /// </summary>
        private void SaveToRegedit(string keyName, string sValue, Microsoft.Win32.RegistryValueKind kind = Microsoft.Win32.RegistryValueKind.DWord)
        {
            _logger.Info($"change keyName={keyName};_KeyPath={_KeyPath},value={sValue}");
            RegeditReadHelper.SetOrCreateCurrentUser(_KeyPath, keyName, sValue, kind);
        }
        #endregion MouseSpeed
    }
}
