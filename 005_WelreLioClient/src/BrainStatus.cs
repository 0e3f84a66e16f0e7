namespace WelreLio.Client
{
    /// <summary>
    /// Unknown is the zero value, so an unset status reads as Unknown.
    /// </summary>
    public enum BrainStatus
    {
        Unknown,
        Remote,
        Synced,
        Local
    }
}
