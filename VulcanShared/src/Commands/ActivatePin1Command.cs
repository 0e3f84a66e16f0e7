/*
 * Binds pin slot 1 to the id "Brain.ActivatePin1"; the base class looks up that pin and navigates
 * to it.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class ActivatePin1Command : ActivatePinCommandBase
{
    static ActivatePin1Command() => CommandBase.Ids[typeof(ActivatePin1Command)] = "Brain.ActivatePin1";

    public ActivatePin1Command (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
        PinNumber = 1;
    }
}
