/*
 * Binds pin slot 3 to the id "Brain.ActivatePin3"; the base class looks up that pin and navigates
 * to it.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class ActivatePin3Command : ActivatePinCommandBase
{
    static ActivatePin3Command() => CommandBase.Ids[typeof(ActivatePin3Command)] = "Brain.ActivatePin3";

    public ActivatePin3Command (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
        PinNumber = 3;
    }
}
