namespace ZalreFen.League
{
	/// <summary>
	/// Values match the Win32 constants of the same names. Don't renumber.
	/// </summary>
	public enum MONITOR_DPI_TYPE
	{
		MDT_EFFECTIVE_DPI = 0,
		MDT_ANGULAR_DPI = 1,
		MDT_RAW_DPI = 2
	}
	//进程 DPI Awareness 设置：
	public enum PROCESS_DPI_AWARENESS
	{
		PROCESS_DPI_UNAWARE = 0,
		PROCESS_SYSTEM_DPI_AWARE = 1,
		PROCESS_PER_MONITOR_DPI_AWARE = 2
	}
}
