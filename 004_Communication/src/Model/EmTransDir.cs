namespace Communication.Model
{
    /// <summary>
    /// Direction of a transfer seen from this PC. Send is the default.
    /// </summary>
    public enum EmTransDir
    {
        Send = 0,
        Sending = Send,
        ToPhone = Send,
        SEND_TO_PHONE = Send,
        UPDATE_TO_PHONE = Send,
        PC2Phone = Send,
        IntoPhone = Send,

        Receive = 1,
        ToPC = Receive,
        Phone2PC = Receive
    }
}
