/*
 * Three icon states; None is 0 and so is the default value.
 */
namespace Communication.Model
{
    public enum EmTransIconState
    {
        None,
        Ready,
        Error
    }
}
