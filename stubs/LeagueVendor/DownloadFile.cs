// Stand-in for the file entry of the vendor wireless-transfer library (iCloud_Huanji_WIN.UsbWireless):
// one file as listed by the transfer server's "fileinfo" answer in the League debug window.
namespace iCloud_Huanji_WIN.UsbWireless
{
    public class DownloadFile
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Md5 { get; set; }
        public string Path { get; set; }
        public int Type { get; set; }
        public int Size { get; set; }
    }
}
