/*
 * Binds pin slot 2 to the id "Brain.ActivatePin2"; the base class looks up that pin and navigates
 * to it.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class ActivatePin2Command : ActivatePinCommandBase
{
    static ActivatePin2Command() => CommandBase.Ids[typeof(ActivatePin2Command)] = "Brain.ActivatePin2";

    public ActivatePin2Command (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
        PinNumber = 2;
    }
}
