using Communication.Common;
using ZalreFen;
using ZalreFen.League;

namespace LeagueTrans
{
    /// <summary>
    /// The League program: starts the League link and opens its main window.
    /// </summary>
    public class App : System.Windows.Application
    {
        public App(string[] args)
        {
            Startup += (sender, e) =>
            {
                EvritraBusiness.Initialize();
                LeagueCommunication.GetInstance().Initilize(0);
                AppManager.Instance.Start();
                MainWindow = new ZalreFen.League.MainWindow();
                MainWindow.Show();
            };
        }
    }
}
