/*
 * Two application modes; QuickTrans is 0, so it is the default value.
 */
namespace Communication.Model
{
    public enum EMApplicationMode
    {
        QuickTrans,
        ScreenCopy
    }
}
