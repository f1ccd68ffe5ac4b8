/*
 * Starts the application: Main replaces a null or empty argument list with the single argument
 * "--show", then builds LeagueTrans.App with the arguments and runs it. MyMessage is a
 * serializable Id and Text pair that prints quoted.
 */
using NLog;
using System;
using System.Runtime.Remoting.Messaging;
using Communication;
using Communication.Model;
using ZalreFen.League;

namespace ZalreFen.League
{
    [Serializable]
    class MyMessage
    {
        public int Id;
        public string Text;

        public override string ToString()
        {
            return string.Format("\"{0}\" (message ID = {1})", Text, Id);
        }
    }



    public class MainApp
    {
        [STAThread]
        public static void Main(String[] args)
        {
            if (args == null || args.Length == 0)
                args = new string[] { "--show" };

            if (args.Length >= 1)
            {
                LeagueTrans.App app = new LeagueTrans.App(args);
                app.Run();
            }
        }
    }
}
