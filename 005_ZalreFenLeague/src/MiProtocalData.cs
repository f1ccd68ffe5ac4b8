/*
 * Parses text protocol lines of the form head:pid:action, optionally followed by ?json, into
 * MiProtocalData. The JSON part is deserialized with Json.NET into MiExtraJson and stored as
 * Extra. Input with a bad prefix and any exception during parsing are logged, and null is returned
 * instead. MessageInfo and HeaderInfo are separate JSON-shaped classes holding a header id,
 * timestamp, type, code, action and an untyped extra.
 */
using Newtonsoft.Json;
using NLog;
using System.Diagnostics;
using System;

namespace ZalreFen.League
{
    public class MessageInfo
    {
        public HeaderInfo header;
        public long timestamp;

        public string type;
        public int code;
        public string action;
        public object extra;
    }

    public class HeaderInfo
    {
        public string id;
    }

    public class MiProtocalData
    {
        static NLog.Logger _logger = LogManager.GetCurrentClassLogger();


        public EmHeadType HeadType { get; set; }
        public int Pid { get; set; }
        public EMActionName ActionName { get; set; }
        public MiExtraJson Extra { get; set; }

        /// <summary>
        /// Worked example: "action:1:sendRequest?{...}" splits into head "action", pid "1", action
        /// "sendRequest" and json "{...}". "ack:7:status" has no '?', so the action is "status" and
        /// Extra stays null.
        /// </summary>
        internal static MiProtocalData ParseString(string data)
        {

            //action:1:sendRequest?{json}

            if (!data.StartsWith("action:") && !data.StartsWith("ack:"))
            {
                _logger.Error("不正确的协议头 " + data);
                // For a class type this is null, so callers must check the result.
                return default(MiProtocalData);
            }


            try
            {
                string headTypeStr = string.Empty;
                string piadStr = string.Empty;
                string actionStr = string.Empty;
                string jsonStr = string.Empty;
                int begin = 0;
                int nextPos = 0;

                // The prefix check guarantees this first colon exists.
                nextPos = data.IndexOf(':', begin);
                headTypeStr = data.Substring(begin, nextPos-begin);

                begin = nextPos + 1;
                // If there is no second colon, IndexOf gives -1, the negative length makes
                // Substring throw, and the catch below returns null.
                nextPos = data.IndexOf(':', begin);
                piadStr = data.Substring(begin, nextPos - begin);

                begin = nextPos + 1;
                nextPos = data.IndexOf('?', begin);
                // Without a '?', the action runs to the end of the string and no JSON is read.
                if (nextPos == -1) nextPos = data.Length;
                actionStr = data.Substring(begin, nextPos - begin);

                if (nextPos < data.Length)
                {
                    Debug.Assert(data[nextPos] == '?');
                    begin = nextPos + 1;
                    nextPos = data.Length;

                    jsonStr = data.Substring(begin, nextPos - begin);
                }


                MiProtocalData miInfo = new MiProtocalData();
                // Any header other than "action" maps to Acknowledgement.
                miInfo.HeadType = (headTypeStr == "action" ? EmHeadType.Action : EmHeadType.Acknowledgement);
                // A pid that is not an integer makes int.Parse throw, which also ends in the null
                // return.
                miInfo.Pid = int.Parse(piadStr);

                // Any action text other than the three names checked below stays sendRequest.
                EMActionName enumValAction = EMActionName.sendRequest;
                if (actionStr == "reject") { enumValAction = EMActionName.reject; }
                else if (actionStr == "versionNegotiation") { enumValAction = EMActionName.versionNegotiation; }
                else if (actionStr == "status") { enumValAction = EMActionName.status; }
                miInfo.ActionName = enumValAction;
                if (!string.IsNullOrEmpty(jsonStr))
                {
                    // Malformed JSON throws and is caught like the other parse errors.
                    MiExtraJson extraObj = JsonConvert.DeserializeObject<MiExtraJson>(jsonStr);
                    miInfo.Extra = extraObj;
                }

                return miInfo;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            return default(MiProtocalData);
        }
    }

    /// <summary>
    /// Property names are the JSON keys read by DeserializeObject; keys absent from the message
    /// leave the defaults of null or 0.
    /// </summary>
    public class MiExtraJson
    {
        public string taskId { get; set; }
 
        public string id { get; set; }
        public string senderId { get; set; }
        public string senderName { get; set; }

        public string fileName { get; set; }
        public string mimeType { get; set; }
        public int fileCount { get; set; }
        public long totalSize { get; set; }
        public string fileUrl { get; set; }
        public string thumbnail { get; set; }

        public int thumbnail_width { get; set; }

        public int thumbnail_height { get; set; }

        public int type { get; set; }
    }

}
