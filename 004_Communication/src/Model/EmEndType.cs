namespace Communication.Model
{
    /// <summary>
    /// Kind of the far end. Phone is the default.
    /// </summary>
    public enum EmEndType
    {
        Phone = 0,
        EM_PHONE = Phone,
        Android = Phone,

        Pc = 1,
        EM_PC = Pc,
        Windows = Pc
    }
}
