/*
 * Binds pin slot 6 to the id "Brain.ActivatePin6"; the base class looks up that pin and navigates
 * to it.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class ActivatePin6Command : ActivatePinCommandBase
{
    static ActivatePin6Command() => CommandBase.Ids[typeof(ActivatePin6Command)] = "Brain.ActivatePin6";

    public ActivatePin6Command (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
        PinNumber = 6;
    }
}
