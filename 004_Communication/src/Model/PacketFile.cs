namespace Communication.Model
{
    /// <summary>
    /// One file of a transfer. FileFullPath is the file on this PC; OriginalPath and
    /// DestinationPath are the source and target of a USB copy.
    /// </summary>
    public class PacketFile : PackageBase
    {
        public string FileFullPath { get; set; }

        public string OriginalPath { get; set; }

        public string DestinationPath { get; set; }

        public long FileSize { get; set; }
    }
}
