namespace Install
{
    public enum RunNsisState
    {
        /// <summary>
        /// Progress threads poll this value: Runing keeps the bar moving, finish lets it advance to 100.
        /// </summary>
        undone = 0,
        finish = 1,
        Runing = 2
    }

    public enum InstallState
    {
        Init = 0,
        Init_NotEvritra = 1,
        BeforeInstall = 2,
        Installing = 3,
        Finish = 4
    }
}
