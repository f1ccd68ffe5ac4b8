namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Key-map actions passed to WraperAPI.scr_do_action; the numbers are the native library's
    /// (ScrAcitonType).
    /// </summary>
    public enum EmScreenShot
    {
        /// <summary>Loads the map file given as the parameter and starts mapping.</summary>
        OPEN_MAP = ScrAcitonType.SCR_ACTION_MAPFILE_RELOAD,
        /// <summary>Leaves key-map mode.</summary>
        QUIT_MAP = ScrAcitonType.SCR_ACTION_QUIT_KEYMAP_MODEL,
        /// <summary>Reloads the map file given as the parameter.</summary>
        RELOAD_MAP = ScrAcitonType.SCR_ACTION_RELOAD_FILE
    }

    /// <summary>
    /// Phone-side actions passed to WraperAPI.scr_do_action (ScrAcitonType numbers).
    /// </summary>
    public enum ANDROID_CALL_ACTION
    {
        /// <summary>Volume up or down: parameter "add" or "sub".</summary>
        ASTKGetVol = ScrAcitonType.SCR_ACTION_VOLUME_CHANGE,
        /// <summary>Sends the PC clipboard to the phone.</summary>
        ASTKSetClip = ScrAcitonType.SCR_ACTION_UPDATE_CLIPBOARD,
        /// <summary>Sets the cursor of the mirror window.</summary>
        ASTKGetPoint = ScrAcitonType.SCR_ACTION_SET_CURSOR
    }

    /// <summary>
    /// Mirror-window actions passed to WraperAPI.scr_do_action (ScrAcitonType numbers).
    /// </summary>
    public enum SDL_CALL_ACTION
    {
        /// <summary>Moves and sizes the video window: {"x","y","width","height"}.</summary>
        ASTKResize = ScrAcitonType.SCR_ACTION_SET_WINDOW_SIZE
    }

    /// <summary>
    /// Where keyboard input goes, passed to AToWViewModel.SetInputWinFocus. One numbering for
    /// both families: AppManager passes 3 directly when it opens the key map and turns the input
    /// window off, which is EmInputFocus.KEYMAP_OPEN.
    /// </summary>
    public static class AppDefines
    {
        public enum FocusExtraFlagsEx
        {
            /// <summary>Keys go to the input (IME) window.</summary>
            InputWindow = 1,
            /// <summary>Keys go straight to the phone.</summary>
            pcmesksender = 2
        }
    }

    public enum EmInputFocus
    {
        /// <summary>The key map opened; the input window is turned off.</summary>
        KEYMAP_OPEN = 3,
        /// <summary>The key map closed; the input window is turned back on.</summary>
        KEYMAP_QUIT = 4
    }

    /// <summary>
    /// Messages posted to the program's own message window ("AToWWindow47") besides the
    /// App.AToW_* commands (1257-1264).
    /// </summary>
    public enum MouseNotificationId
    {
        /// <summary>The phone window closed while it could be dragged.</summary>
        NID_MOUSE_NOTIFY = 1265
    }
}
