namespace WelreLio.Core.Response
{
    public enum LoginFailureReason
    {
        /// <summary>
        /// Zero is None, meaning no failure.
        /// </summary>
        None = 0,
        AccountNotVerified = 1,
        ServerError = 2,
        ExternalAuthLinkingRequired = 3,
        /// <summary>The request was malformed or refused as such.</summary>
        InvalidRequest = 4,
    }
}
