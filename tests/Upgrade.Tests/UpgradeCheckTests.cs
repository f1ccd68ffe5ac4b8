using System.IO;
using LanneLin.Common;
using Xunit;

namespace Upgrade.Tests
{
    public class UpgradeCheckTests
    {
        [Fact]
        public void Md5OfDownloadedPackageIsLowercaseHexOfItsBytes()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "abc");
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", UpgradeHelper.GetFileMD5(file));
            File.Delete(file);
        }
    }
}
