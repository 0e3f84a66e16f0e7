/*
 * Cycles where the plex navigation sits. The title inserts the current location name into the
 * localized text, and the icon reflects that location. Executing advances the location, stores it
 * under Plex_Location and reports a status change. Only after that does it ask the interaction
 * context to adjust the plex layout and set up the splitter again.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class NavLocationCommand : VulcanCommandBaseAsync
{
    static NavLocationCommand()
    {
        Ids[typeof(NavLocationCommand)] = "View.NavLocation";
    }

    public NavLocationCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }

    public override string Title()
    {
        if (!IsBrainContextAvailable)
        {
            // Without a brain context BrainSettings can't be read, so the localized text is
            // returned without formatting.
            return Localizer[LocalizationId];
        }
        else
        {
            // The location's enum name, such as "Left", fills the format string's placeholder.
            return string.Format(Localizer[LocalizationId], BrainSettings.NavLocation.ToString());
        }
    }

    public override bool IsVisible()
    {
        // The command appears only when navigation is shown.
        return IsBrainContextAvailable && BrainSettings.ShowNav;
    }

    public override string FAIcon()
    {
        if (!IsBrainContextAvailable)
            return "divide";
        switch (BrainSettings.NavLocation)
        {
            case NavLocation.Top:
                return "divide";
            case NavLocation.Left:
                return "fas divide rotate-90";
            case NavLocation.Auto:
                return "circle-small";
            // Values not listed get the same icon as Top.
            default:
                return "divide";
        }
    }

    protected override async Task ExecuteAsync()
    {
        var newLocation = BrainSettings.NavLocation;
        // Cycles Top to Left to Auto and back to Top; any other value is written back unchanged.
        switch (newLocation)
        {
            case NavLocation.Top:
                newLocation = NavLocation.Left;
                break;
            case NavLocation.Left:
                newLocation = NavLocation.Auto;
                break;
            case NavLocation.Auto:
                newLocation = NavLocation.Top;
                break;
        }

        // The setting is stored as the enum name, for example "Auto" after a Left location is
        // advanced.
        await InteractionManager.SetBrainSettingAsync(BrainSettingKey.Plex_Location, newLocation.ToString());
        CommandStatusHub.NotifyStatusChanged(Id);
        // The null-forgiving operator assumes an interaction context exists here. These calls come
        // after the setting is stored, so they see the new location.
        InteractionManager.InteractionContext!.MaybeAdjustPlexLayout();
        InteractionManager.InteractionContext!.InitPlexSplitter();
    }
}
