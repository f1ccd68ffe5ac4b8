/*
 * Entry point that uses --show when no arguments are given and then runs the WPF App with the
 * arguments.
 */
using System;

namespace PcToPhoneWindow
{
    public class MainApp
    {
        [STAThread]
        public static void Main(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                args = new string[] { "--show" };
            }
            if (args.Length >= 1)
            {
                App app = new App(args);
                app.Run();
            }
        }
    }
}
