/*
 * Declares one check, returning a bool, on whether to prevent activation.
 */
namespace WelreLio.Client
{
    public interface IActivationPreventer
    {
        bool PreventActivation();
    }
}
