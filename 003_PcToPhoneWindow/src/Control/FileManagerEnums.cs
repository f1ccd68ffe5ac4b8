namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// Kind of a file manager row (FolderInfo.Type). The adb listing sets the same numbers
    /// directly: 0 for a file, 1 for a folder.
    /// </summary>
    public enum EmArtManage
    {
        EM_FILE = 0,
        EM_DIR = 1
    }

    /// <summary>
    /// Why the file manager list is reloaded.
    /// </summary>
    public enum EmUpdateType
    {
        /// <summary>
        /// A folder was opened (or the list starts at the root).
        /// </summary>
        DIR_CLICK = 0,

        /// <summary>
        /// A transfer to the PC was cancelled; the list shows the file's folder with it selected.
        /// </summary>
        UpdateForTransCancel = 1
    }
}
