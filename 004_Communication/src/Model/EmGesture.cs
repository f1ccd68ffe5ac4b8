namespace Communication.Model
{
    public enum EmGesture
    {
        Drag,//拖拽
        Paiyipai,//拍一拍
        TripleFinger//三指
    }
}
