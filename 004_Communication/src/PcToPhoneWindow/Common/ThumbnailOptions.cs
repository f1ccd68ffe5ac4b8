/*
 * Bit-flag options for thumbnail requests, combinable with bitwise OR, where None sets no flag.
 */
namespace PcToPhoneWindow.Common
{
    [System.Flags]
    public enum ThumbnailOptions : uint
    {
        None = 0x00000000,
        ReturnOnlyIfCached = 0x00000001,
        ResizeThumbnail = 0x00000002,
        UseCurrentScale = 0x00000004,
    }
}
