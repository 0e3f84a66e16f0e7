/*
 * Offers, on Electron while alternate commands are showing, a prompt about the custom icons folder
 * with Open and Cancel buttons. Choosing Open resolves that folder through the service provider,
 * creates it if needed and hands it to the file opener. The static constructor registers the
 * command's id in the shared Ids table.
 */
using Microsoft.Extensions.DependencyInjection;
using Venus.CommandManager;
using VulcanShared.Pages;
using VulcanShared.Services;
using WelreLio;
using WelreLio.Client;

namespace VulcanShared.Commands;

[ModifierUpdate]
public class AddStockIconsCommand(VulcanInteractionManager interactionManager) : VulcanCommandBase(interactionManager)
{
    static AddStockIconsCommand()
    {
        Ids[typeof(AddStockIconsCommand)] = "Thought.AddStockIcons";
    }

    public override bool IsVisible()
    {
        return InteractionManager.BackendPlatformInfo.IsElectron && ShowAlternateCommands;
    }

    public override bool IsAlternativeShowing()
    {
        return ShowAlternateCommands;
    }

    public override bool CanExecute()
    {
        return IsVisible();
    }

    /// <summary>
    /// The button labels and the callbacks are matched by position: Open pairs with
    /// OpenCustomIconsFolderAsync and Cancel with a null callback.
    /// </summary>
    protected override void Execute()
    {
        InteractionManager.VenusSession.DisplayAlert(
            InteractionManager.Localizer["SelectStockIconDialog.CustomIconsFolderInfo", 0],
            InteractionManager.Localizer["SelectStockIconDialog.CustomIconsFolderInfoTitle", 0],
            new string[]
            {
                InteractionManager.Localizer["Button.Open", 0],
                InteractionManager.Localizer["Button.Cancel", 0],
            },
            new Func<Task>[]
            {
                () => OpenCustomIconsFolderAsync(),
                null!,
            }, false, false);
    }

    private async Task OpenCustomIconsFolderAsync()
    {
        var fileOpener = InteractionManager.ServiceProvider.GetRequiredService<IFileOpener>();
        var pathResolver = InteractionManager.ServiceProvider.GetRequiredService<ApplicationFilePathResolver>();
        var customIconsDir = pathResolver.ResolveCustomIconsDir();
        // Directory.CreateDirectory does nothing when the folder already exists, so the file
        // opener is never handed a missing folder.
        System.IO.Directory.CreateDirectory(customIconsDir);
        await fileOpener.OpenFileAsync(customIconsDir);
    }
}
