/*
 * Opens the user settings dialog from the page container, shown and enabled only for a verified
 * account or, without one, when device settings allow offline access.
 */
using Microsoft.Extensions.DependencyInjection;
using Venus;
using VulcanShared.Commands;
using VulcanShared.Dialogs;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Commands;

public class UserSettingsCommand : VulcanCommandBase
{
    private readonly IDeviceSettings? _deviceSettings;
    
    static UserSettingsCommand()
    {
        CommandBase.Ids[typeof(UserSettingsCommand)] = "Account.UserSettings";
    }
    
    public UserSettingsCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
        // GetService leaves the field null when the service is not registered or the provider is
        // null; a null field makes visibility depend on the verified account alone.
        _deviceSettings = interactionManager.ServiceProvider?.GetService<IDeviceSettings>();
    }
    
    public override bool IsVisible()
    {
        var userHasAccount = InteractionManager.ClientInfo.Account?.IsVerified == true;
        
        // Without a verified account, allow only if offline access is available
        return userHasAccount ? true : (_deviceSettings?.AllowOfflineAccess == true);
    }
    
    public override bool CanExecute()
    {
        return IsVisible();
    }

    protected override void Execute()
    {
        InteractionManager.PageContainer.ShowUserSettingsDialog();
    }
}
