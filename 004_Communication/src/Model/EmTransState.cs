namespace Communication.Model
{
    /// <summary>
    /// State of one transfer. The screens read the states under names of their own; each such
    /// name shares the value of the state the transfer code sets.
    /// </summary>
    public enum EmTransState
    {
        WillTransmit = 0,
        Wait = WillTransmit,
        TRANSFER_WAITING = WillTransmit,
        NoStart = WillTransmit,
        Init = WillTransmit,
        TransReady = WillTransmit,

        Transmitting,
        Sending = Transmitting,
        TRANSFER_DOING = Transmitting,
        Trans = Transmitting,
        TransStart = Transmitting,

        Finish,
        Success = Finish,
        SUCCESS = Finish,
        Finished = Finish,
        TransFinished = Finish,

        Cancel,
        CANCEL = Cancel,
        Canceled = Cancel,
        TransferCanceled = Cancel,

        Refuse,

        NetError,
        TransferInterrupted = NetError,

        DiskFullError,

        FileError,
        Fail = FileError,
        TransferFailed = FileError,

        // Set by the main program itself.
        TransAutoFinish,
        TransNoAccess,
        TransAutoReject,
        ALREADY_EXIST,
        NOT_EXIST,
        Stopped
    }
}
