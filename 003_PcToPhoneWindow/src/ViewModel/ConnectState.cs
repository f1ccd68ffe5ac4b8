/*
 * Delegate types for view-model callbacks, plus the EmKMType codes that classify key-mapping
 * entries, from keyboard clicks to mouse buttons and movement.
 */
using PcToPhoneWindow;
using PcToPhoneWindow.Common;
using System.Windows;
using System.Windows.Media.Animation;

namespace PcToPhoneWindow.ViewModel
{
    public delegate void HotKeyClick();
    public delegate void ConnectWindow(bool isConnect);
    public delegate void SizeChangeWindow(bool sizeChange = true, string size = "");
    public delegate void DoAnimationAgain(bool end);
    public delegate void ShowTrayMenu(System.Drawing.Point p);
    public delegate void UpdateSource();

    public enum EmKMType
    {
        KeyClick = 0,
        // A plain keyboard key (the new-key dialog lists letters, digits, TAB and SPACE for it).
        KEYBOARD = KeyClick,
        /// <summary>
        /// Numbering continues from the KEYBOARD alias (0), so this value is 1 and NULL ends at 12.
        /// </summary>
        KeyDoubleClick,
        KeyDirection,
        MouseLeftClick,
        MouseRightClick,
        MouseLeftDoubleClick,
        MouseRightDoubleClick,
        KeyUP,
        KeyDown,
        KeyLeft,
        KeyRight,
        MouseMove,
        NULL
    }
}
