namespace Communication.Model
{
    /// <summary>
    /// Maker family of a league peer; Domestic_TH is the default.
    /// </summary>
    public enum EmDeviceType
    {
        Domestic_TH = 0,
        MI
    }
}
