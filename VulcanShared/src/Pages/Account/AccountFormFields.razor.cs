/*
 * Backs an account form: while the user has not typed a username, each email input fills the
 * username with the text before the '@'. It also tracks whether the password is shown, which
 * HidePassword resets from outside.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using WelreLio.Sys;
using Venus;

namespace VulcanShared.Pages.Account;

public partial class AccountFormFields : VenusComponentBase
{
    [Inject]
    private ILocalizer Localizer { get; set; }

    [Parameter]
    public CreateAccountModel CreateAccountModel { get; set; }

    [Parameter]
    public bool ShowPasswordFields { get; set; } = true;

    [Parameter]
    public bool ShowNewsFields { get; set; } = true;

    public InputText AutofocusInputText { get; set; }
    
    private bool _usernameEdited;
    private bool _showPassword;

    protected override void Initialize()
    {
        // A prefilled username counts as edited, so email input never overwrites it.
        _usernameEdited = !string.IsNullOrEmpty(CreateAccountModel.Username);
    }
    
    private void OnEmailInput(ChangeEventArgs e)
    {
        if (!_usernameEdited)
        {
            var email = e.Value?.ToString();
            if (!string.IsNullOrEmpty(email))
            {
                var atIndex = email.IndexOf('@');
                if (atIndex > 0)
                {
                    CreateAccountModel.Username = email[..atIndex];
                }
                else
                {
                    CreateAccountModel.Username = email;
                }
            }
        }
    }
    
    private void OnUsernameInput(ChangeEventArgs e)
    {
        // Nothing here clears this flag.
        _usernameEdited = true;
    }

    private void TogglePasswordVisibility()
    {
        _showPassword = !_showPassword;
    }

    public void HidePassword()
    {
        _showPassword = false;
        // HidePassword is public, so the re-render is queued through InvokeAsync.
        InvokeAsync(StateHasChanged);
    }
}
