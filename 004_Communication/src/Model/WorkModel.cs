/*
 * Two work models; Normal is 0 and so is the default value.
 */
namespace Communication.Model
{
    public enum WorkModel
    {
        Normal,
        BackGround
    }
}
