/*
 * Three error codes; None is 0, so an unset code reads as None.
 */
namespace Communication.Model
{
    public enum EmBlueErrorCode
    {
        None,
        TimeOut,
        BrokenNeedRestart
    }
}
