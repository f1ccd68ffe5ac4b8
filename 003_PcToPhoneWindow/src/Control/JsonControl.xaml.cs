/*
 * Dialog window for configuring one key mapping: it fills a key combo box and reports the file
 * name, comment, chosen key and confirmation to its owner through events rather than return
 * values. The constructor picks which layouts to show and fills the combo box once. Each text or
 * selection change raises the matching event right away, and OK raises SetButtonOk with the
 * long-click checkbox state. OK and Cancel hide the window rather than close it, so the window
 * object stays alive. Subscribers must be attached before the user edits anything, because the
 * handlers raise the events directly.
 */
namespace PcToPhoneWindow.Control
{
    using PcToPhoneWindow.ViewModel;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// JsonControl.xaml 的交互逻辑
    /// </summary>
    public partial class JsonControl : Window
    {
        /// <summary>
        /// 文件名 事件
        /// </summary>
        public event SetFileNameHandle SetFileName;

        /// <summary>
        /// 备注 事件
        /// </summary>
        public event SetCommentHandle SetComment;

        /// <summary>
        /// 按键映射 事件
        /// </summary>
        public event SetKeyHandle SetKey;

        /// <summary>
        /// 弹出框类型： 鼠标 还是 键盘
        /// </summary>
        private EmKMType showType;

        /// <summary>
        /// Shared buffer that getKeyByType clears and refills on every call; the method returns
        /// this same list, and LoadItemKeyValue iterates it right away.
        /// </summary>
        private List<string> keyList = new List<string>();

        /// <summary>
        /// isFirst shows the file-name layout and hides the content layout unless type is KEYBOARD;
        /// otherwise only the content layout is shown. repeatList holds keys already in use, which
        /// are left out of the combo box.
        /// </summary>
        public JsonControl(bool isFirst, EmKMType type, List<string> repeatList)
        {
            this.InitializeComponent();
            this.showType = type;
            if (isFirst)
            {
                if (type != EmKMType.KEYBOARD)
                {
                    this.contentLayout.Visibility = Visibility.Hidden;
                }

                this.fileNameLayout.Visibility = Visibility.Visible;
            }
            else
            {
                this.contentLayout.Visibility = Visibility.Visible;
                this.fileNameLayout.Visibility = Visibility.Hidden;
            }


            // 设置按键下拉列表
            this.LoadItemKeyValue(type, repeatList);
        }

        /// <summary>
        /// 设置按键下拉列表
        /// </summary>
        /// <param name="type"></param>
        private void LoadItemKeyValue(EmKMType type, List<string> repeatList)
        {
            ComboBoxItem item = new ComboBoxItem();

            // Each remaining key becomes one ComboBoxItem whose Content is the key text, which
            // keyChange later reads back.
            foreach (string keyStr in this.getKeyByType(type, repeatList))
            {
                item = new ComboBoxItem();
                item.Content = keyStr;
                this.jkey.Items.Add(item);
            }
        }

        private void JsonControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 文件名
        /// </summary>
        private void fileNameChange(object sender, System.EventArgs e)
        {
            this.SetFileName(this.fileName.Text.ToString());
        }

        /// <summary>
        /// 备注
        /// </summary>
        private void commentChange(object sender, System.EventArgs e)
        {
            this.SetComment(this.jcomment.Text.ToString());
        }

        /// <summary>
        /// 按键
        /// </summary>
        private void keyChange(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ComboBoxItem item = this.jkey.SelectedItem as System.Windows.Controls.ComboBoxItem;
            // Reads back the Content string set in LoadItemKeyValue and passes it to SetKey
            // subscribers.
            this.SetKey(item.Content.ToString());
        }

        public delegate void SetCommentHandle(string comment);
        public delegate void SetFileNameHandle(string fileName);
        public delegate void SetKeyHandle(string key);

        #region 确定 或 取消

        /// <summary>
        /// 触发确定代理
        /// </summary>
        public event SetButtonOkHandle SetButtonOk;

        /// <summary>
        /// 回调 确定代理
        /// </summary>
        public delegate void SetButtonOkHandle(bool isLongClick);

        /// <summary>
        /// 确定
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
            bool isCheck = this.longClick.IsChecked.Value;
            // The long-click flag is read after hiding and is the only data SetButtonOk receives.
            this.SetButtonOk(isCheck);
        }

        /// <summary>
        /// 取消
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel only hides the window and raises no event, so the owner gets no confirmation.
            this.Hide();
        }

        #endregion

        /// <summary>
        /// Only KEYBOARD produces keys; any other type leaves the list empty. Example with
        /// repeatList = {"B", "TAB"}: the list starts as A–Z, TAB, SPACE, 0–9 (38 entries), drops B
        /// and TAB (36), then drops A, W, S and D (32).
        /// </summary>
        private List<string> getKeyByType(EmKMType type, List<string> repeatList)
        {
            keyList.Clear();
            switch (type)
            {
                case EmKMType.KEYBOARD:
                    // Character codes 65 to 90 are 'A' to 'Z'.
                    for (int i = 65, length = 90; i <= length; i++)
                    {
                        keyList.Add(((char)i).ToString());
                    }

                    keyList.Add("TAB");
                    keyList.Add("SPACE");
                    for (int i = 0; i < 10; i++)
                    {
                        keyList.Add(i + "");
                    }

                    break;
            }

            // Walks backwards so removing an entry does not shift the indices still to be checked;
            // the inner break stops at the first match.
            for (int i = keyList.Count - 1; i >= 0; i--)
            {
                for (int j = 0; j < repeatList.Count; j++)
                {
                    if (keyList[i].Equals(repeatList[j]))
                    {
                        keyList.Remove(keyList[i]);
                        break;
                    }
                }
            }

            // Remove returns false without error when repeatList already dropped the key.
            keyList.Remove("A"); // 跟键盘上的A W S D 冲突
            keyList.Remove("W");
            keyList.Remove("S");
            keyList.Remove("D");

            return this.keyList;
        }
    }
}
