using WelreLio.Core.Model.Transient;

namespace WelreLio.Core.Response;

/// <summary>
/// Outcome of a JSON conversion that is not a Response subclass. DidSucceed and Message are fixed
/// at construction, but Result can be replaced later.
/// </summary>
public sealed class JsonConversionResult
{
    public bool DidSucceed { get; }

    public string Message { get; }

    public ThoughtClipboardBundle Result { get; set; }

    public JsonConversionResult(bool didSucceed, string message, ThoughtClipboardBundle thoughtClipboardBundle)
    {
        DidSucceed = didSucceed;
        Message = message;
        Result = thoughtClipboardBundle;
    }
}
