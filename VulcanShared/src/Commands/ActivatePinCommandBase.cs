/*
 * Shared logic for the numbered pin commands: each subclass sets PinNumber, and execution loads
 * the brain's pins and navigates to the thought at that position.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public abstract class ActivatePinCommandBase : VulcanCommandBaseAsync
{
    protected int PinNumber { get; init; }

    protected ActivatePinCommandBase (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
    }

    public override bool IsAllowedOnToolbar => false;

    public override bool CanExecute ()
    {
        return IsBrainContextAvailable;
    }

    protected override async Task ExecuteAsync ()
    {
        var pins = await BrainContext.GetPinsAsync ();
        // PinNumber is 1-based, so 3 maps to index 2, the third pin; a PinNumber of 0 also maps to
        // index 0.
        var pinIndex = PinNumber == 0 ? 0 : PinNumber - 1;
        var pin = pins.FirstOrDefault ( p => pins.IndexOf ( p ) == pinIndex );
        // If there are fewer pins than the number, nothing matches and no navigation happens.
        if ( pin != null )
        {
            InteractionManager.PageContainer.NavigateToThought ( BrainContext.BrainId , pin.Id );
        }
    }
}
