/*
 * Task kinds; None is 0 and so is the default value.
 */
namespace Communication.Model
{
    public enum EmTask
    {
        None,
        SendBaseInfoToSDL,
        SendFileInfoToPhone
    }
}
