/*
 * Declares Win32 and native-library entry points, and routes the two screen-mirroring calls
 * (initialise and do-action) to one of three native libraries or to IPhoneWraper. Each call reads
 * AppManager.Instance.DeviceConnWay and then RunTimeArch afresh. If either changes between
 * scr_initalize and a later scr_do_action, the two can reach different libraries. Unless the
 * connection is IPhonebyLan, both calls return 0 without entering native code while
 * CodecHelper.Instance.IsReady is false.
 */
using NLog;
using PcToPhoneWindow;
using PcToPhoneWindow.ViewModel;
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace PcToPhoneWindow.Common
{
    public class WraperAPI
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Message id used with the CopyDataStruct overload of SendMessage to pass a block of data
        /// to another window.
        /// </summary>
        public const int WM_COPYDATA = 0x004A;
        /// <summary>
        /// WINAPI SetParent
        /// </summary>
        /// <param name="hWndChild"></param>
        /// <param name="hWndNewParent"></param>
        /// <returns></returns>
        [DllImport("user32.dll")]
        public static extern int SetParent(int hWndChild, IntPtr hWndNewParent);

        //find窗口句柄
        /// <summary>
        /// WINAPI FindWindow
        /// </summary>
        /// <param name="lpWindowClass"></param>
        /// <param name="lpWindowName"></param>
        /// <returns></returns>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(String lpWindowClass, String lpWindowName);

        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);


        /// <summary>
        /// Overload for WM_COPYDATA: the struct is marshalled by reference, so the receiving window
        /// gets a pointer to a COPYDATASTRUCT-shaped block.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hwnd, int msg, int wParam, ref CopyDataStruct lParam);



        /// <summary>
        /// Unlike SendMessage, PostMessage queues the message and returns without waiting for the
        /// target window to handle it.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "PostMessage")]
        public static extern IntPtr PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);


        public struct CopyDataStruct
        {
            public IntPtr dwData;
            /// <summary>
            /// Byte length of the data as the receiver will read it; the marshaller does not fill
            /// it in, so the caller must set it.
            /// </summary>
            public int cbData;
            /// <summary>
            /// LPStr sends a null-terminated ANSI copy, so characters outside the system code page
            /// are not preserved.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        /// <summary>
        /// WINAPI MoverWindow
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="X"></param>
        /// <param name="Y"></param>
        /// <param name="nWidth"></param>
        /// <param name="nHeight"></param>
        /// <param name="bRepaint"></param>
        /// <returns></returns>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);


        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetWindowPos(
            IntPtr hwnd,
            IntPtr hWndInsertAfter,
            int X,
            int Y,
            int cx,
            int cy,
            uint uFlags);

        /// <summary>
        /// Passing true lets the window receive WM_DROPFILES for files dragged in from the shell.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int DragAcceptFiles(IntPtr hwnd, bool drag);

        /// <summary>
        /// Fills rc with the window's bounds in screen pixels; width is right minus left and height
        /// is bottom minus top.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern int GetWindowRect(IntPtr handle, out Rect rc);
        public struct Rect
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// DLL引用
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        [DllImport("Kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "LoadLibrary", CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadLibrary(string path);

        /// <summary>
        /// Signature that the native libraries call back. Only a function pointer is handed over,
        /// so the delegate instance passed to scr_initalize must stay referenced for as long as the
        /// native side may call it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate int fp_scr_callback(IntPtr handle, int category, [MarshalAs(UnmanagedType.LPTStr)] string content, [MarshalAs(UnmanagedType.BStr)] string response);

        /// <summary>
        /// All three libraries export the same two entry points: the Bridge DLL serves PipLineExe
        /// for both Wi-Fi and USB, while under PInvokeDll the Lib DLL serves Wi-Fi and Lib.USB
        /// serves USB.
        /// </summary>
        [DllImport("ZalreFen.Bridge.dll", EntryPoint = "scr_initalize", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 scr_initalize_old_child(fp_scr_callback callBack);

        /// <summary>
        /// device is a BSTR passed by reference, so a string the native side writes is copied back
        /// into the caller's variable.
        /// </summary>
        [DllImport("ZalreFen.Bridge.dll", EntryPoint = "scr_do_action", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern int scr_do_action_old_child(IntPtr handle, int action, [MarshalAs(UnmanagedType.LPTStr)] string parmaters, [MarshalAs(UnmanagedType.BStr)] ref string device);


        [DllImport("ZalreFen.Lib.dll", EntryPoint = "scr_initalize", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 scr_initalize_old(fp_scr_callback callBack);

        [DllImport("ZalreFen.Lib.dll", EntryPoint = "scr_do_action", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern int scr_do_action_old(IntPtr handle, int action, [MarshalAs(UnmanagedType.LPTStr)] string parmaters, [MarshalAs(UnmanagedType.BStr)] ref string device);


        [DllImport("ZalreFen.Lib.USB.dll", EntryPoint = "scr_initalize", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 scr_initalize_usb(fp_scr_callback callBack);

        [DllImport("ZalreFen.Lib.USB.dll", EntryPoint = "scr_do_action", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern int scr_do_action_usb(IntPtr handle, int action, [MarshalAs(UnmanagedType.LPTStr)] string parmaters, [MarshalAs(UnmanagedType.BStr)] ref string device);


        /// <summary>
        /// Returns the native result, or 0 when the codec gate blocks the call, when the native
        /// call throws, for IPhonebyLan and for any other connection way.
        /// </summary>
        public static int scr_do_action(IntPtr hwpd, int command, string json, ref string device)
        {
            if (!CodecHelper.Instance.IsReady && 
                AppManager.Instance.DeviceConnWay != EmDeviceConnWay.IPhonebyLan)
            {
                return 0;
            }

            // res holds the native library's return value; the IPhonebyLan and unknown paths
            // still return 0.
            int res = 0;
            try
            {
                // Both the Wi-Fi and USB cases send every call to ZalreFen.Bridge.dll under
                // PipLineExe; only PInvokeDll picks the per-transport library.
                switch (AppManager.Instance.DeviceConnWay)
                {
                    case EmDeviceConnWay.WifiDirect:
                        {
                            if (AppManager.Instance.RunTimeArch == EmRunTimeArch.PipLineExe)
                            {
                                res = scr_do_action_old_child(hwpd, command, json, ref device);
                            }
                            else
                            {
                                res = scr_do_action_old(hwpd, command, json, ref device);
                            }

                        }
                        break;
                    case EmDeviceConnWay.USBLine:
                        {
                            if (AppManager.Instance.RunTimeArch == EmRunTimeArch.PipLineExe)
                            {
                                res = scr_do_action_old_child(hwpd, command, json, ref device);
                            }
                            else
                            {
                                res = scr_do_action_usb(hwpd, command, json, ref device);
                            }

                        }
                        break;
                    case EmDeviceConnWay.IPhonebyLan:
                        {
                            // The iPhone wrapper's own result is discarded, so this branch leaves
                            // res at 0.
                            IPhoneWraper.Instance.scr_do_action(hwpd, command, json, ref device);
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Logs the arguments before the exception so a failing command can be matched to
                // its inputs; the exception is swallowed and res keeps 0.
                _logger.Info($"--hwpd{hwpd} command{command} json:{json} device:{device} ");
                _logger.Error(ex);
            }
            return res;
        }

        /// <summary>
        /// Unlike scr_do_action, this method has no try/catch, so a library that fails to load or
        /// lacks the entry point throws to the caller.
        /// </summary>
        public static UInt32 scr_initalize(fp_scr_callback callBack)
        {
            if (!CodecHelper.Instance.IsReady && AppManager.Instance.DeviceConnWay != EmDeviceConnWay.IPhonebyLan)
            {
                return 0;
            }

            switch (AppManager.Instance.DeviceConnWay)
            {
                case EmDeviceConnWay.WifiDirect:
                    {
                        if (AppManager.Instance.RunTimeArch == EmRunTimeArch.PipLineExe)
                        {
                            return scr_initalize_old_child(callBack);
                        }
                        else
                        {
                            return scr_initalize_old(callBack);
                        }
                    }
                case EmDeviceConnWay.USBLine:
                    {
                        if (AppManager.Instance.RunTimeArch == EmRunTimeArch.PipLineExe)
                        {
                            return scr_initalize_old_child(callBack);
                        }
                        else
                        {
                            return scr_initalize_usb(callBack);
                        }
                    }
                case EmDeviceConnWay.IPhonebyLan:
                    {
                        // The wrapper's result is ignored here as well, and control falls through
                        // to return 0.
                        IPhoneWraper.Instance.scr_initalize(callBack);
                    }
                    break;
                default:
                    break;
            }
            return 0;
        }
    }
}
