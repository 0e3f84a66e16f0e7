namespace WelreLio.Client;

/// <summary>
/// Each member decides how request content is compressed and whether the response is parsed as
/// JSON.
/// </summary>
public enum RemoteRequestType
{
    /// <summary>
    ///     For (JSON) GET requests.   GET content may be compressed on the fly to save network bandwidth.
    /// </summary>
    Get,

    /// <summary>
    ///     For (JSON) POST requests.   Post content always compressed before applying POST request.
    /// </summary>
    Post,

    /// <summary>
    ///     For downloading raw (file) data.   We do not parse JSON strings, and content is never compressed on the fly.
    /// </summary>
    Download
}
