/*
 * States shared by the uninstaller and its window: NSIS run progress and the visible stage.
 */
namespace Uninstall
{
    public enum RunNsisState
    {
        undone = 0,
        finish = 1
    }

    public enum UninstallState
    {
        Init = 0,
        BeforeUninstall = 1,
        Uninstalling = 2,
        Finish = 3
    }
}
