using System;
using Microsoft.Win32;
using PcToPhoneWindow.Common;
using Xunit;

namespace ZalreFen.Tests
{
    /// <summary>
    /// The settings under HKCU are written as text by several writers (DWord flags, strings) and
    /// read back as int or string; the conversion decides what the start and the popups see.
    /// </summary>
    public class RegeditReadHelperTests : IDisposable
    {
        readonly string key = @"Software\Evritra\ZalreFenLite.Tests\" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
        }

        [Theory]
        [InlineData("1", RegistryValueKind.DWord, 0, 1)]
        [InlineData("2", RegistryValueKind.String, 0, 2)]
        [InlineData("on", RegistryValueKind.String, 1, 1)]
        [InlineData(@"D:\Received", RegistryValueKind.String, @"C:\Default", @"D:\Received")]
        [InlineData("150", RegistryValueKind.DWord, "", "150")]
        public void StoredValueComesBackInTheTypeOfTheDefault(string written, RegistryValueKind kind, object defaultValue, object expected)
        {
            Assert.True(RegeditReadHelper.SetOrCreateCurrentUser(key, "Value", written, kind));

            object read = RegeditReadHelper.GetCurrentUserRegValue(key, "Value", defaultValue);

            Assert.Equal(expected, read);
            Assert.IsType(expected.GetType(), read);
        }

        [Fact]
        public void MissingKeyOrValueGivesTheDefault()
        {
            Assert.Equal(1, RegeditReadHelper.GetCurrentUserRegValue(key, "AToWAutoConnect", 1));
            RegeditReadHelper.SetOrCreateCurrentUser(key, "Other", "5");
            Assert.Equal("none", RegeditReadHelper.GetCurrentUserRegValue(key, "AToWSaveWindowPath", "none", RegistryValueKind.String));
        }
    }
}
