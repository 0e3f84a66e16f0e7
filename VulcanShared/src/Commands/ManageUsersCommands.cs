/*
 * Four administrator commands for user management: open the user list, edit the current user, flip
 * that user's enabled flag, and email a password reset. Each is visible only when AllowAdmin holds
 * and cannot be bound to a key or reconfigured. All but the list command act on
 * InteractionManager.User, and their results go back to UsersListPage or to a notification.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Venus;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Commands;

public class EditUserCommand : VulcanCommandBase
{
    static EditUserCommand()
    {
        CommandBase.Ids[typeof(EditUserCommand)] = "Admin.EditUser";
    }
    
    /// <summary>
    /// Kept off key bindings and reconfiguration; each admin command in this file sets both
    /// overrides the same way.
    /// </summary>
    public override bool IsKeyboardBindable => false;
    
    public override bool IsReconfigurable => false;
            
    public override bool IsVisible()
    {
        return AllowAdmin;
    }

    /// <summary>
    /// Enabled exactly when visible, so admin rights are the only requirement.
    /// </summary>
    public override bool CanExecute()
    {
        return IsVisible();
    }
    
    public EditUserCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override void Execute()
    {
        // Hands the current InteractionManager.User to the list page's edit flow.
        InteractionManager.UsersListPage.EditUser(InteractionManager.User);
    }
}

public class EnableUserCommand : VulcanCommandBase
{
    static EnableUserCommand()
    {
        CommandBase.Ids[typeof(EnableUserCommand)] = "Admin.EnableUser";
    }
    
    public override bool IsKeyboardBindable => false;
    
    public override bool IsReconfigurable => false;
            
    public override bool IsVisible()
    {
        return AllowAdmin;
    }

    /// <summary>
    /// An administrator cannot enable or disable their own account. When no user is selected, the
    /// command is disabled.
    /// </summary>
    public override bool CanExecute()
    {
        if(!IsVisible())
        {
            return false;
        }
        
        return InteractionManager.User != null && InteractionManager.ClientInfo.UserId != InteractionManager.User.Id;
    }

    /// <summary>
    /// Checked mirrors the current user's enabled flag; with no user the command shows unchecked.
    /// </summary>
    public override bool IsChecked() => InteractionManager.User?.IsEnabled ?? false;

    public EnableUserCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    /// <summary>
    /// Sends every field of the current user back unchanged except the enabled flag, which is
    /// inverted. Example: a user with IsEnabled true is sent with false, so after the refresh the
    /// checkmark clears.
    /// </summary>
    protected override async void Execute()
    {
        var cloudLogic = InteractionManager.ServiceProvider.GetRequiredService<WelreLio.Cloud.Core.IUserManager>();
        var user = InteractionManager.User;
        // The call is awaited, so the list refresh below runs after the server update has
        // finished.
        await cloudLogic.AdminUpdateUserAsync(
            user.Id, user.FirstName, user.LastName, user.Username, 
            user.EmailAddress, user.UserType, user.AccountType, 
            user.IsNamed, !user.IsEnabled);
        
        // Refreshes that user in the list page so the checked state reflects the server update.
        InteractionManager.UsersListPage.UpdateUserAsync(user.Id);
    }
}

public class ManageUsersCommand : VulcanCommandBase
{
    static ManageUsersCommand()
    {
        CommandBase.Ids[typeof(ManageUsersCommand)] = "Admin.ManageUsers";
    }
    
    public override bool IsKeyboardBindable => false;
    
    public override bool IsReconfigurable => false;
            
    public override bool IsVisible()
    {
        return AllowAdmin;
    }
    
    public override bool CanExecute()
    {
        return IsVisible();
    }
    
    public ManageUsersCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override void Execute()
    {
        // Navigates to the /users route.
        InteractionManager.NavigationManager.NavigateTo("/users");
    }
}

public class SendPasswordResetCommand : VulcanCommandBaseAsync
{
    static SendPasswordResetCommand()
    {
        CommandBase.Ids[typeof(SendPasswordResetCommand)] = "Admin.SendPasswordReset";
    }
    
    public override bool IsKeyboardBindable => false;
    
    public override bool IsReconfigurable => false;
            
    public override bool IsVisible()
    {
        return AllowAdmin;
    }
    
    public override bool CanExecute()
    {
        return IsVisible();
    }
    
    public SendPasswordResetCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    /// <summary>
    /// Requests a reset email for the current user's address and reports the result as an
    /// auto-hiding notification titled with the command's localized name, green-path or error.
    /// </summary>
    protected override async Task ExecuteAsync()
    {
        var cloudLogic = InteractionManager.ServiceProvider.GetRequiredService<WelreLio.Cloud.Core.IUserManager>();
        var response = await cloudLogic.SendPasswordResetEmailAsync(InteractionManager.User.EmailAddress, false);
        
        if(response.IsSuccess())
        {
            var title = Localizer["Commands.Admin.SendPasswordReset"];
            var description = $"Email sent to {InteractionManager.User.EmailAddress}";
            // Guid.Empty is passed as the notification id, here and in the error branch.
            var venusNotification = new Venus.Model.VenusNotification(Venus.Model.NotificationType.Success, Guid.Empty)
            {
                Title = title,
                Description = description
            };
            await InteractionManager.ClientInfo.ShowNotificationAndAutoHideAsync(venusNotification);
        }
        else
        {
            var title = Localizer["Commands.Admin.SendPasswordReset"];
            // Only the first error message is shown, even when the response carries several.
            var description = $"Error emailing {InteractionManager.User.EmailAddress}: {response.Errors[0]}";
            var venusNotification = new Venus.Model.VenusNotification(Venus.Model.NotificationType.Error, Guid.Empty)
            {
                Title = title,
                Description = description
            };
            await InteractionManager.ClientInfo.ShowNotificationAndAutoHideAsync(venusNotification);
        }
    }
}
