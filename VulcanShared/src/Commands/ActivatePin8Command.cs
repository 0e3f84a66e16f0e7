/*
 * Binds pin slot 8 to the id "Brain.ActivatePin8"; the base class looks up that pin and navigates
 * to it.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class ActivatePin8Command : ActivatePinCommandBase
{
    static ActivatePin8Command() => CommandBase.Ids[typeof(ActivatePin8Command)] = "Brain.ActivatePin8";

    public ActivatePin8Command (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
        PinNumber = 8;
    }
}
