/*
 * Two version markers; OldVersion_1_0 is 0 and so is the default value.
 */
namespace Communication.Model
{
    public enum EmVersion
    {
        OldVersion_1_0,
        CurrentVersion_2_0
    }
}
