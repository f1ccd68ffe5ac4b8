/*
 * Gesture kinds; OneClick is an alias sharing the value 1 with Paiyipai.
 */
namespace Communication.Model
{
    public enum EmGesture
    {
        Drag,//拖拽
        Paiyipai,//拍一拍
        OneClick = Paiyipai,
        TripleFinger,//三指
        Shift,
        ShiftQuickly
    }
}
