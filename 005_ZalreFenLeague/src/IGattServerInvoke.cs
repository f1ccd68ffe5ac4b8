/*
 * Server-side GATT callbacks: accept a written string, return one for an address.
 */
namespace ZalreFen.League
{
    public interface IGattServerInvoke
    {
        bool ServerWriteValue(string val);

        string ServerReadValue(long Address);

    }
}
