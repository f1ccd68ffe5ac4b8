/*
 * Client-side GATT callbacks: accept a read string, supply one to write.
 */
namespace ZalreFen.League
{
    public interface IGattInvoke
    {
        bool ClientReadValue(string val);

        string ClientWriteValue();

    }
}
