using System;
using System.Runtime.InteropServices;

namespace LanneLin.Common
{
    /// <summary>
    /// 事件分类
    /// </summary>
    public enum BigDataEvritraDriverMgrCategory
    {
        /// <summary>
        /// 点击流
        /// </summary>
        Click = 0,

        /// <summary>
        /// UI显示流
        /// </summary>
        Show = 1,

        /// <summary>
        /// 内部业务日志
        /// </summary>
        Business = 2,

        /// <summary>
        /// 外部业务日志
        /// </summary>
        Report = 3
    };

    /// <summary>
    /// Sequential layout keeps Key before Value, so the native side sees two string pointers in
    /// this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParamPair
    {
        /// <summary>
        /// Each field is marshalled as a pointer to a native string. Per the parameter notes, pass
        /// "" rather than null when there is no value.
        /// </summary>
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Key;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Value;
    }

    /// <summary>
    /// Bindings for the native DataPlugin.dll. Every entry uses Cdecl with Unicode strings. Both
    /// LM_TrackEvent overloads bind the same export. The ref form passes the address of a single
    /// struct, so pairCount should be 0 or 1. The array form passes the first element, so pairCount
    /// must not exceed the array length.
    /// </summary>
    public static class Sdk
    {
        /// <summary>
        /// The DLL is resolved on the first call, not at startup. If it cannot be found, that first
        /// call throws DllNotFoundException.
        /// </summary>
        public const string Bigdata = "DataPlugin.dll";

        /// <summary>
        /// 初始化大数据相关配置
        /// </summary>
        [DllImport(Bigdata, CallingConvention = CallingConvention.Cdecl,CharSet =CharSet.Unicode,EntryPoint = "LM_Initd")]
        public static extern int LM_Init();

        /// <summary>
        /// 设置大数据appkey
        /// </summary>
        /// <param name="appkey">应用key</param>
        [DllImport(Bigdata, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "LM_SetAppKey")]
        public static extern int LM_SetAppKey([MarshalAs(UnmanagedType.LPTStr)]string appkey);

        /// <summary>
        /// 释放platfrom
        /// </summary>
        [DllImport(Bigdata, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "LM_Finish")]
        public static extern int LM_Finish();

        /// <summary>
        /// 上传统计事件。
        /// </summary>
        /// <param name="category">分类，属于事件分类，每个应用都只定义一个category。</param>
        /// <param name="action">用户行为，属于所有事件统计成功率和次数</param>
        /// <param name="label">属性描述，具体功能的属性，客户端的主要描述字段，标明该上传事件的详细信息。</param>
        /// <param name="labelValue">属性值，主要描述label的事件属性的数值量化；eventvalue必须为int类型，如果不能确定，统一传1。</param>
        /// <param name="pairCount">自定义参数(LM_TrackEvent参数) 个数，大于等于0</param>
        /// <param name="pairs">自定义参数列表(LM_TrackEvent参数)，pairCount>0时有效. pairs中结构体 如果值为NULL 则统一传“”</param>
        /// <returns>LM_TRUE是成功</returns>
        /// <remarks>
        /// 1、所有字符编号使用UTF8，因此使用的时候需要转成UTF8；
        /// 2、上传分：category、action、label、自定义的key、value，全部不能为null，没有值的话规定如下：
        /// category：如果一个应用只有一个category，可以约定category就叫做default；如果上传过程种上传了多个category，并且所有category都没有规定action的时候，则统一命名为other
        /// action：如果一个category下没有action，则约定为累计的次数，统一用default表示（总下载次数可以使用default）
        /// label：如果一个action为了做更细的统计了，需要加入label描述，如果不需要，统一用defat
        /// </remarks>
        [DllImport(Bigdata, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "LM_TrackEvent")]
        public static extern UInt32 LM_TrackEvent(string category,string action,string label,int labelValue,int pairCount,ref ParamPair pairs);
        /// <summary>
        /// 上传统计事件。
        /// </summary>
        /// <param name="category">分类，属于事件分类，每个应用都只定义一个category。</param>
        /// <param name="action">用户行为，属于所有事件统计成功率和次数</param>
        /// <param name="label">属性描述，具体功能的属性，客户端的主要描述字段，标明该上传事件的详细信息。</param>
        /// <param name="labelValue">属性值，主要描述label的事件属性的数值量化；eventvalue必须为int类型，如果不能确定，统一传1。</param>
        /// <param name="pairCount">自定义参数(LM_TrackEvent参数) 个数，大于等于0</param>
        /// <param name="pairs">自定义参数列表(LM_TrackEvent参数)，pairCount>0时有效. pairs中结构体 如果值为NULL 则统一传“”</param>
        /// <returns>LM_TRUE是成功</returns>
        /// <remarks>
        /// 1、所有字符编号使用UTF8，因此使用的时候需要转成UTF8；
        /// 2、上传分：category、action、label、自定义的key、value，全部不能为null，没有值的话规定如下：
        /// category：如果一个应用只有一个category，可以约定category就叫做default；如果上传过程种上传了多个category，并且所有category都没有规定action的时候，则统一命名为other
        /// action：如果一个category下没有action，则约定为累计的次数，统一用default表示（总下载次数可以使用default）
        /// label：如果一个action为了做更细的统计了，需要加入label描述，如果不需要，统一用defat
        /// </remarks>
        [DllImport(Bigdata, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "LM_TrackEvent")]
        public static extern UInt32 LM_TrackEvent(string category, string action, string label, int labelValue, int pairCount,ParamPair[] pairs);
    }
}
