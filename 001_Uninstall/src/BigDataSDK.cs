/*
 * Declares the native calls into DataPlugin.dll that send tracking events, plus an event category
 * enum and a key/value struct passed to those calls. All calls use the cdecl convention with
 * Unicode strings. Init and Finish bracket the session, and LM_SetAppKey supplies the key.
 * LM_TrackEvent has two overloads: one passes a single ParamPair by reference, the other an array,
 * with pairCount telling the native side how many pairs to read.
 */
using System;
using System.Runtime.InteropServices;

namespace Uninstall
{
    #region 大数据SDK接口定义
    public enum BigDataEvritraDriverMgrCategory
    {
        Click = 0,
        Show = 1,
        Business = 2,
        Report = 3
    };

    /// <summary>
    /// Sequential layout keeps Key before Value, so the native side can read the struct, or an
    /// array of them, as pairs of string pointers; with the Unicode charset, LPTStr marshals each
    /// one as a wide string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParamPair
    {
        [MarshalAsAttribute(UnmanagedType.LPTStr)]
        public string Key;

        [MarshalAsAttribute(UnmanagedType.LPTStr)]
        public string Value;
    }

    public static class Sdk
    {
        public const string Bigdata = "DataPlugin.dll";

        [DllImport(Bigdata, EntryPoint = "LM_Initd", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int LM_Init();

        [DllImport(Bigdata, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int LM_SetAppKey([MarshalAsAttribute(UnmanagedType.LPTStr)] string appkey);

        [DllImport(Bigdata, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int LM_Finish();

        [DllImport(Bigdata, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint LM_TrackEvent(string category, string action, string label, Int32 labelValue, Int32 pairCount, ref ParamPair pairs);

        [DllImport(Bigdata, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint LM_TrackEvent(string category, string action, string label, Int32 labelValue, Int32 pairCount, ParamPair[] pairs);
    }
    #endregion
}
