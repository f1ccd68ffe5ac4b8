using PcToPhoneWindow.ViewModel;

namespace Communication.MediaDevices.Common
{
    /// <summary>
    /// One row of the phone file manager: a file or a folder. The list shows ICON, Name, Date and
    /// Size through bindings, and ICON and Size change after a row is shown (thumbnail download,
    /// folder count), so every property raises PropertyChanged.
    /// </summary>
    public class FolderInfo : ViewModelBase
    {
        private string name = "";
        private string fullName = "";
        private string icon;
        private string date = "";
        private string size = "";
        private int type;
        private int folderItemCount;
        private long fileSize;

        public string Name
        {
            get { return name; }
            set { name = value; RaisePropertyChanged("Name"); }
        }

        /// <summary>
        /// Path on the phone: an MTP path, or "sdcard/..." when listed through adb.
        /// </summary>
        public string FullName
        {
            get { return fullName; }
            set { fullName = value; RaisePropertyChanged("FullName"); }
        }

        /// <summary>
        /// Pack URI or file path of the row's icon.
        /// </summary>
        public string ICON
        {
            get { return icon; }
            set { icon = value; RaisePropertyChanged("ICON"); }
        }

        /// <summary>
        /// Last write time as text ("yyyy-MM-dd HH:mm..."), so that text order is time order.
        /// </summary>
        public string Date
        {
            get { return date; }
            set { date = value; RaisePropertyChanged("Date"); }
        }

        /// <summary>
        /// Size as shown: a file size, or the item count of a folder.
        /// </summary>
        public string Size
        {
            get { return size; }
            set { size = value; RaisePropertyChanged("Size"); }
        }

        /// <summary>
        /// A PcToPhoneWindow.Control.EmArtManage value: 0 file, 1 folder.
        /// </summary>
        public int Type
        {
            get { return type; }
            set { type = value; RaisePropertyChanged("Type"); }
        }

        public int FolderItemCount
        {
            get { return folderItemCount; }
            set { folderItemCount = value; RaisePropertyChanged("FolderItemCount"); }
        }

        /// <summary>
        /// Size in bytes; 0 for a folder.
        /// </summary>
        public long FileSize
        {
            get { return fileSize; }
            set { fileSize = value; RaisePropertyChanged("FileSize"); }
        }
    }
}
