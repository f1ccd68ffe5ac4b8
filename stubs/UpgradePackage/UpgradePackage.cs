// Stand-in for the installer package the upgrader downloads and runs (ZalreFen.Upgrade.exe,
// 006_LanneLin): it installs nothing and writes the arguments it was started with to
// "<its own path>.args".
using System.IO;
using System.Reflection;

namespace Stubs
{
    static class UpgradePackage
    {
        static void Main(string[] args)
        {
            string record = Assembly.GetExecutingAssembly().Location + ".args";
            File.WriteAllText(record + ".tmp", string.Join(" ", args));
            File.Copy(record + ".tmp", record, true);
            File.Delete(record + ".tmp");
        }
    }
}
