namespace ZalreFen.League
{
    /// <summary>
    /// Holds the one League work state that the GATT, Wi-Fi, WebSocket and window code read and
    /// set. None means no link is being made or held.
    /// </summary>
    internal class TransStateHolder
    {
        public static TransStateHolder Instance { get; } = new TransStateHolder();

        public EmWorkState WorkState { get; set; } = EmWorkState.None;
    }
}
