/*
 * Binds pin slot 7 to the id "Brain.ActivatePin7"; the base class looks up that pin and navigates
 * to it.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class ActivatePin7Command : ActivatePinCommandBase
{
    static ActivatePin7Command() => CommandBase.Ids[typeof(ActivatePin7Command)] = "Brain.ActivatePin7";

    public ActivatePin7Command (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
        PinNumber = 7;
    }
}
