/*
 * Plain data holders: ExtraInfo for a device's state, name, type, IP and source, and MmgInfo for
 * one message.
 */
namespace ZalreFen.League
{
    internal class ExtraInfo
    {
        public string state;
        public string d_name;
        public string d_type;
        public string ip;
        public int source;
    }

    internal class MmgInfo
    {
        public string message;
    }
}
