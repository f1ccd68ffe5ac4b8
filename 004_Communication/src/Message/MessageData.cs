using Communication.Model;
using System.Text;

namespace Communication.Message
{
    /// <summary>
    /// One message taken from a byte stream: its type and its payload.
    /// </summary>
    public class MessageData
    {
        public MessageData(EmNettyMsgType type, byte[] data)
        {
            Type = type;
            Data = data;
        }

        public EmNettyMsgType Type { get; }

        public byte[] Data { get; }

        public string GetText()
        {
            return Encoding.UTF8.GetString(Data);
        }
    }
}
