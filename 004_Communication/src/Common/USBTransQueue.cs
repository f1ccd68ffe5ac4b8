using Communication.Model;

namespace Communication.Common
{
    /// <summary>
    /// The USB transfers: this PC runs adb both ways, so received files are started here too.
    /// </summary>
    public class USBTransQueue : TransQueue
    {
        protected override bool CanStart(TransferInfo trans)
        {
            return true;
        }

        public int WillTransingNum
        {
            get { return CountActive(t => t.TranState == EmTransState.WillTransmit); }
        }
    }
}
