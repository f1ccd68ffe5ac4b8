/*
 * Two plain value structs hold a rectangle's left, top, width and height, one with integer fields
 * and one with doubles, and both print themselves as a compact "l: t: w: h:" string for logging.
 */
using System.Windows;

namespace PcToPhoneWindow.Common
{
    public struct RectN
    {
        public int Left;
        public int Top;
        public int Width;
        public int Height;

        public override string ToString()
        {
            return $"l:{Left} t:{Top} w:{Width} h:{Height}";
        }
    }

    public struct RectD
    {
        public double Left;
        public double Top;
        public double Width;
        public double Height;

        public override string ToString()
        {
            return $"l:{Left} t:{Top} w:{Width} h:{Height}";
        }
    }

}
