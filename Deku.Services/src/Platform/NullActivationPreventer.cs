using WelreLio.Client;

namespace Deku.Services.Platform;

/// <summary>
/// The app itself never holds back activation, so this answers false every time.
/// </summary>
public class NullActivationPreventer : IActivationPreventer
{
    public bool PreventActivation() => false;
}
