/*
 * Three message kinds numbered from 1, so a default value matches none of them.
 */
namespace Communication.Model
{
    public enum EmNettyMsgType
    {
        Text=1,
        File=2,
        Command=3
    }
}
