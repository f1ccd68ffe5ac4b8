using System.Collections.Generic;
using Communication.MediaDevices.Common;
using Communication.Model;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.ViewModel;
using Xunit;

namespace ZalreFen.Tests
{
    /// <summary>
    /// The screens read states under names of their own; each name must be the value the code
    /// that sets the state writes, or the screen's branch never runs. (The screens themselves are
    /// WPF types and don't load under Mono.)
    /// </summary>
    public class ScreenVocabularyTests
    {
        [Fact]
        public void ScreensReadTheStatesTheLayersSet()
        {
            // Transfer list, file manager and message window read what the USB/Wi-Fi layers set.
            Assert.Equal(EmTransState.Finish, EmTransState.SUCCESS);
            Assert.Equal(EmTransState.Finish, EmTransState.Finished);
            Assert.Equal(EmTransState.Cancel, EmTransState.CANCEL);
            Assert.Equal(EmTransState.Cancel, EmTransState.TransferCanceled);
            Assert.Equal(EmTransState.Transmitting, EmTransState.TRANSFER_DOING);
            Assert.Equal(EmTransState.Transmitting, EmTransState.Trans);
            Assert.Equal(EmTransState.WillTransmit, EmTransState.TRANSFER_WAITING);
            Assert.Equal(EmTransState.WillTransmit, EmTransState.Init);
            // The transfer list filters by direction; the layers set Send/Receive.
            Assert.Equal(EmTransDir.Send, EmTransDir.ToPhone);
            Assert.Equal(EmTransDir.Receive, EmTransDir.ToPC);
            // The file manager passes EM_PC/EM_PHONE, the phone window tests Pc.
            Assert.Equal(EmEndType.Pc, EmEndType.EM_PC);
            // AppManager ends a drag with None; the phone window starts the next one from UnInit.
            Assert.Equal(EmDropMode.None, EmDropMode.UnInit);
            // The view model switches to Vertical; the phone window reads the docked layout so.
            Assert.Equal(EmLayoutMode.Vertical, EmLayoutMode.FullScreenShowBounds);
            Assert.Equal(EmLayoutMode.FullScreen, EmLayoutMode.Microscope);
            // The key editor stores KeyClick; the new-key dialog lists keyboard keys for KEYBOARD.
            Assert.Equal(EmKMType.KeyClick, EmKMType.KEYBOARD);
        }

        [Fact]
        public void FileManagerRowTellsItsListWhenIconOrSizeArrive()
        {
            // Thumbnails and folder counts arrive after the row is shown.
            var row = new FolderInfo { Name = "DCIM", Type = 1 };
            var changed = new List<string>();
            row.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            row.ICON = @"C:\thumbs\a.png";
            row.Size = "共3个文件";

            Assert.Equal(new[] { "ICON", "Size" }, changed);
        }
    }
}
