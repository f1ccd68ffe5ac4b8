/*
 * Defines codes that pair a view command (show, settings, file transfer) with the window it
 * targets. Also declares P/Invoke bindings for an event-tracking library whose events carry
 * key/value pairs as ParamPair records. The library is named by a relative path, and its two
 * LM_TrackEvent overloads differ only in how the pairs are passed.
 */
using PcToPhoneWindow;
using System;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace PcToPhoneWindow
{
    public enum EmCmdAction
    {
        /// <summary>
        /// 出窗
        /// </summary>
        SHOW_VIEW = 0,
        /// <summary>
        /// 设置
        /// </summary>
        SHOW_SETTING,
        /// <summary>
        /// 文件传输
        /// </summary>
        SHOW_TRANS,
    }

    public enum EmCmdTarget
    {
        /// <summary>
        /// 投屏主窗口
        /// </summary>
        MainView = 0,
        /// <summary>
        /// 手机投屏窗口
        /// </summary>
        PhoneScanView,
        /// <summary>
        /// 传输文件窗口
        /// </summary>
        TransInfoView
    }
}

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Each field is marshalled as a pointer to a null-terminated string, matching a native struct
    /// of two string pointers.
    /// </summary>
    public struct ParamPair
    {
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Key;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Value;
    };
    public static class Sdk
    {
        public const string Bigdata = @"..\DataPlugin.dll";

        [DllImport(Bigdata, EntryPoint = "LM_Initd", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 LM_Init();


        [DllImport(Bigdata, EntryPoint = "LM_SetAppKey", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 LM_SetAppKey([MarshalAs(UnmanagedType.LPTStr)] String appkey);


        [DllImport(Bigdata, EntryPoint = "LM_Finish", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 LM_Finish();


        /// <summary>
        /// The ref overload passes a single ParamPair by address, which fits a pairCount of 1; the
        /// array overload passes a pointer to the first element, so pairCount must not exceed the
        /// array length.
        /// </summary>
        [DllImport(Bigdata, EntryPoint = "LM_TrackEvent", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 LM_TrackEvent(String category, String action, String label, Int32 labelValue, Int32 pairCount, ref ParamPair pairs);

        [DllImport(Bigdata, EntryPoint = "LM_TrackEvent", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 LM_TrackEvent(String category, String action, String label, Int32 labelValue, Int32 pairCount, ParamPair[] pairs);

        
    }

}
