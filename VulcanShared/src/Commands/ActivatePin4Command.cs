/*
 * Binds pin slot 4 to the id "Brain.ActivatePin4"; the base class looks up that pin and navigates
 * to it.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class ActivatePin4Command : ActivatePinCommandBase
{
    static ActivatePin4Command() => CommandBase.Ids[typeof(ActivatePin4Command)] = "Brain.ActivatePin4";

    public ActivatePin4Command (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
        PinNumber = 4;
    }
}
