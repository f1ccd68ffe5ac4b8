namespace Communication.Model
{
    /// <summary>
    /// Members are numbered 0 to 5 in declared order, so reordering changes their values.
    /// </summary>
    public enum EmBlueStateType
    {
        COMPLETED,
        ACCEPTED,
        REJECTED,
        CANCELED,
        FAILED,
        INUSED,
        // No status yet: the value the hello carries.
        NULL
    }
}
