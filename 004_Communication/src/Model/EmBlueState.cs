/*
 * Five connection-progress states; None is 0 and so is the default value.
 */
namespace Communication.Model
{
    public enum EmBlueState
    {
        None,
        PartName,
        Connecting,
        Connected,
        ConnectFailed
    }
}
