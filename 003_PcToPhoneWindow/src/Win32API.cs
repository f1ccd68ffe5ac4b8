/*
 * Native struct layouts for window accent composition and device-change broadcasts, with DWORD
 * aliased to UInt32 to match Windows headers.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PcToPhoneWindow
{
    // VC: typedef unsigned long   DWORD;
    using DWORD = System.UInt32;

    /// <summary>
    /// Field order and int sizes follow the native layout, so the struct can be copied into
    /// unmanaged memory and pointed to by WindowCompositionAttributeData.Data.
    /// </summary>
    internal struct AccentPolicy { public AccentState AccentState; public int AccentFlags; public int GradientColor; public int AnimationId; }
    internal struct WindowCompositionAttributeData { public WindowCompositionAttribute Attribute; public IntPtr Data; public int SizeOfData; }

    /// <summary>
    /// Numeric values follow declaration order; DISABLED is 0 and GRADIENT is 1.
    /// </summary>
    internal enum AccentState { ACCENT_DISABLED = 0, ACCENT_ENABLE_GRADIENT = 1, ACCENT_ENABLE_TRANSPARENTGRADIENT = 2, ACCENT_ENABLE_BLURBEHIND = 3, ACCENT_INVALID_STATE = 4 }

    internal struct DEV_BROADCAST_HDR
    {
        public UInt32 dbch_Size;
        public UInt32 dbch_DeviceType;
        public UInt32 dbch_Reserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct DEV_BROADCAST_DEVICEINTERFACE
    {
        public int dbcc_size;
        public int dbcc_devicetype;
        public int dbcc_reserved;
        public Guid dbcc_classguid;
        /// <summary>
        /// ByValTStr with SizeConst 255 stores the name inline. With CharSet.Auto the characters
        /// are Unicode on current Windows, so Marshal.SizeOf counts 510 bytes for this field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string dbcc_name;
    }
}
