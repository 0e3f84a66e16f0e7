/*
 * Binds pin slot 5 to the id "Brain.ActivatePin5"; the base class looks up that pin and navigates
 * to it.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class ActivatePin5Command : ActivatePinCommandBase
{
    static ActivatePin5Command() => CommandBase.Ids[typeof(ActivatePin5Command)] = "Brain.ActivatePin5";

    public ActivatePin5Command (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
        PinNumber = 5;
    }
}
