using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using PcToPhoneWindow.ViewModel;
using PcToPhoneWindow.Common;
using NLog;
using System.Windows;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// 控制SDL窗体的操作类型
    /// </summary>
    public enum ScrAcitonType
    {
        /// <summary>
        /// Numeric codes are shared with the native library; do not renumber them.
        /// </summary>
        SCR_ACTION_GET_DEVICE_LIST = 10,//!< get the list of device.
        SCR_ACTION_CREATE_MIRROR = 20, //!< start to receive the image of device.
        SCR_ACTION_USER_INPUT = 30, //!< post user's input to the specified device.
        SCR_ACTION_CAPTURE_SCREEN = 40, //!< capture screen of the device and save.
        SCR_ACTION_CAPTURE_VIDEO = 41, //!< capture video of the device.
        SCR_ACTION_SET_WINDOW_SIZE = 60, //!< set the size of video window.
        SCR_ACTION_SET_WINDOW_SHOW = 65, //!< set the video container to show.
        SCR_ACTION_SET_WINDOW_HIDE = 66, //!< set the video container to hide.
        /// <summary>
        /// Values are not in ascending order; always match by the explicit number.
        /// </summary>
        SCR_ACTION_FULL_SCREEN = 50, //laword full screen 
        SCR_ACTION_QUIT_FULL_SCREEN = 51,
        SCR_ACTION_GOBACK_KEYDOWN = 52,
        SCR_ACTION_HOME_KEYDOWN = 53,
        SCR_ACTION_MENU_KEY_DONW = 54,
        SCR_ACTION_NOTIFY_PANEL_DOWN = 55,
        SCR_ACTION_NOTIFY_PANEL_COLLAPSE = 56,
        SCR_ACTION_NOTIFY_UNLOCK = 68,
        SCR_ACTION_QUIT = 100, //!< quit the video playing and clean the resource which is allocated to show the device's video.
        SCR_ACTION_INPUT_TEXT = 101, //!< input some text to device
        SCR_ACTION_INIT_INPUT_WND = 103,
        SCR_ACTION_SHOW_INPUT_WND = 104,
        SCR_ACTION_SET_CURSOR = 105,
        SCR_ACTION_TERMINATE = 107, //built the connection to client and stop stream ever
        SCR_ACTION_SCREEN_LOCK = 108,//note device to lock screen ,parmaters is null
        SCR_ACTION_VOLUME_CHANGE = 109,
        SCR_ACTION_MAPFILE_RELOAD = 110,
        SCR_ACTION_QUIT_KEYMAP_MODEL = 111,
        SCR_ACTION_RELOAD_FILE = 112,
        SCR_ACTION_SWITCH_MOUSE = 113,
        SCR_ACTION_UPDATE_CLIPBOARD = 114,

    };

    /// <summary>
    /// Category codes the native callback sends through fp_scr_callback; each value must match the
    /// native side.
    /// </summary>
    internal enum CategoryType
    {
        SCR_CATEGORY_UNKNOW = 0,
        SCR_CATEGORY_FAILED = 1,
        SCR_CATEGORY_LOG = 2,

        SCR_CATEGORY_START_CONNECT_SERVER = 10,
        SCR_CATEGORY_CONNECT_OK = 20,

        SCR_CATEGORY_START_SERVER_INFO = 30,
        SCR_CATEGORY_SERVER_INFO = 40,

        SCR_CATEGORY_WINDOW_CREATED = 70,
        SCR_CATEGORY_WINDOW_SIZECHANGED = 71,


        SCR_CATEGORY_FIRST_FRAME = 90,
        SCR_CATEGORY_FRAME_SHOWN = 91,


        SCR_CATEGORY_START_INPUT = 100,

        SCR_CATEGORY_FULLSCREEN = 110,
        SCR_CATEGORY_QUIT_FULLSCREEN = 111,
        SCR_CATEGORY_RIGHT_MOUSE = 120,
        SCR_CATEGORY_ALTF4_QUIT = 121,
        SCR_CATEGORY_CTRL_O = 124,
        SCR_SWITCH_FULLSCREEN = 125,
        //begin drag file to show traget viewlayer ...
        SCR_CATEGORY_FILE_DRAG_BEGIN = 130,
        //drag file to over other layer...
        SCR_CATEGORY_FILE_DRAG_OVER = 131,
        //drop file on traget layer ...
        SCR_CATEGORY_FILE_DRAG_DROP = 135,
        //drag file leave from current layer
        SCR_CATEGORY_FILE_DRAG_LEAVE = 136,

        SCR_CATEGORY_WIN_CHG_OVER = 200,
        SCR_CATEGORY_START_SDL_QUIT = 1000, //user close the playing view
        SCR_CATEGORY_START_SDL_QUIT_FINISH = 1001,//quit done
        SCR_CATEGORY_ESC_ACTION = 1002,//esc key, it may escape from fullscreen mode or quit app while androidView focused.
        SCR_CATEGORY_SET_MOUSE_SPEED_ACTION = 1003,
        SCR_CATEGORY_RESET_MOUSE_SPEED_ACTION = 1004,
    };

    /// <summary>
    /// Used to pick the native library in WraperAPI; the order is fixed by the numeric values.
    /// </summary>
    public enum EmDeviceConnWay
    {
        USBLine = 0,
        WifiDirect,
        IPhonebyLan
    }
    public enum EmRunTimeArch
    {
        PipLineExe = 0,
        PInvokeDll = 1,
    }
    //以connecter时间为准
    public enum ConnectType
    { 
        CreateTime = 0,
        HideTime = 1,
        ShowTime = 2
    }
    public enum EmLayoutMode
    {
        Vertical = 0,
        // The screens name the docked window, its frame shown and not hidden at the edge, also so.
        FullScreenShowBounds = Vertical,
        Fixed = Vertical,
        EdgeHide = 1,
        Horizontal = 2,
        FullScreen = 3,
        // The phone picture enlarged to the whole screen (full-screen bar).
        Microscope = FullScreen

    }
    /// <summary>
    /// Values are explicit and not sequential; any new page needs a number that is not already in
    /// use.
    /// </summary>
    public enum EmBusinessPage
    {
        Home = 0,               //普通界面
        

        Scrcpy = 10,            //投屏界面
        HomeScaning = 20,       //扫码连接

        DebugHelp = 50,         //指导页面
       
        IPhone = 70,            //iphone 投屏
        ScrcpyAndroid = 80 ,        //scrcpy 投屏
        Reconnect = 90,

        KeyMap = 60,
        KeyMapToast = 61,
        Setting = 63,           //setting 页面
        FileTrans = 64,         //文件传输界面
        FileManager = 65,       //文件管理传输界面
        FileTransEachOther = 66, //电脑互传
    }
    public enum EmDisplayState
    {
        DisplayOn = 0,
        DisplayDimm = 1,
        DisplayOff = 2,
    }


    public enum MONITOR_DPI_TYPE
    {
        MDT_EFFECTIVE_DPI = 0,
        MDT_ANGULAR_DPI = 1,
        MDT_RAW_DPI = 2,
    }

    //Process DPI Awareness enum
    public enum PROCESS_DPI_AWARENESS
    {
        PROCESS_DPI_UNAWARE = 0,
        PROCESS_SYSTEM_DPI_AWARE = 1,
        PROCESS_PER_MONITOR_DPI_AWARE = 2
    }

    /// <summary>
    /// Unsigned fields, so negative screen coordinates cannot be represented here; WraperAPI.Rect
    /// uses int.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public UInt32 Left;
        public UInt32 Top;
        public UInt32 Right;
        public UInt32 Bottom;
    }
    /// <summary>
    /// Flag values, combined with bitwise OR, e.g. Ctrl|Shift = 6.
    /// </summary>
    public enum KeyModifiers
    {
        None = 0,
        Alt = 1,//MOD_ALT
        Ctrl = 2, //MOD_CTRL
        Shift = 4, //MOD_SHIFT
        WindowsKey = 8 //MOD_WIN
    }

    public struct POINT
    {
        public int x;
        public int y;
    };

    public enum EmDropMode
    {
        None = 0,
        // No drag yet, or the last one is over.
        UnInit = None,
        DropToPhone,
        DropToPc
    }




    public enum EmSDLConnState
    {
        None = 0,
        Disconnected = 1,
        ConnectedFailed = 2,
        Connecting = 3,
        Connected = 4,
        Disconnecting = 5
    }

}
