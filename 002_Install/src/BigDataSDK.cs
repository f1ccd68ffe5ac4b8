using System;
using System.Runtime.InteropServices;

namespace Install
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
    /// Sequential layout with two string pointers, matching the native key/value pair struct.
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
        /// <summary>
        /// Found through the directory that MainWindow passes to SetDllDirectory (%TEMP%\setup_data).
        /// </summary>
        public const string Bigdata = "DataPlugin.dll";

        [DllImport(Bigdata, EntryPoint = "LM_Initd", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int LM_Init();

        [DllImport(Bigdata, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int LM_SetAppKey([MarshalAsAttribute(UnmanagedType.LPTStr)] string appkey);

        [DllImport(Bigdata, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint LM_TrackEvent(string category, string action, string label, Int32 labelValue, Int32 pairCount, ref ParamPair pairs);

        [DllImport(Bigdata, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint LM_TrackEvent(string category, string action, string label, Int32 labelValue, Int32 pairCount, ParamPair[] pairs);
    }
    #endregion
}
