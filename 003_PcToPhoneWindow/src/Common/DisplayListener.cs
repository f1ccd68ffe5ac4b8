namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Type of AppManager.displaylistener. Display changes are followed by AToWView
    /// (SystemEvents.DisplaySettingsChanged), so this holds nothing.
    /// </summary>
    public class DisplayListener
    {
    }
}
