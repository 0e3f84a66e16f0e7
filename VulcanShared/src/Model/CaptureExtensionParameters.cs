namespace VulcanShared.Model;

/// <summary>
/// What the browser capture extension handed over for the next capture; VulcanClientInfo keeps
/// it as a cached property until the capture is done. Nothing in this build reads its contents.
/// </summary>
public class CaptureExtensionParameters
{
}
