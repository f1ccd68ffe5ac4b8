// Stand-in for ZalreFen.WD.Server.exe, the outside Wi-Fi Direct server program that the League's
// main window starts (ZalreFen.League.MainWindow, Window_Loaded). The League only starts it, so it
// does nothing and exits.
namespace WDServer
{
    static class Program
    {
        static void Main(string[] args)
        {
        }
    }
}
