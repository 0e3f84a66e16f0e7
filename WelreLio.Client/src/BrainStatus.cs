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
        Local,
        // A local brain whose data is cached here in full but not synced yet.
        LocalWithFullCache,
        // A local brain whose local cache is missing.
        LocalMissingCache,
        // States of a brain shared with the user on Deku: received (and reported back or not),
        // read-only access for a short time, removed by its owner, currently authorized.
        ReceivedNotSent,
        ReceivedSent,
        AccessAllowedReadOnlyShort,
        RemovedByOwner,
        CurrentlyAuthorized
    }
}
