/*
 * Two actions; Save is 0 and so is the default value.
 */
namespace Communication.Model
{
    public enum EmTransAction
    {
        Save,
        SaveAndOpen
    }
}
