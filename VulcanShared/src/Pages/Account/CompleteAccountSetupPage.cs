/*
 * Looks up a verification code from the VerificationCodeString parameter, loads the user it
 * belongs to, and renders a form for first name, last name, username and password. InitializeAsync
 * sets the shared state (_verificationCode, _user, _isValidResetCode and the two texts) that
 * BuildPageFragment reads to choose between the form and a message. OnAfterRenderAsync uses
 * references captured while the form renders to move focus. On valid submit, CompleteSetup checks
 * the fields in a fixed order, then writes the password and the profile through IUserManager. On
 * success it shows an alert whose OK action navigates to /login.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Model;
using WelreLio.Sys;
using VulcanShared.Model;
using VulcanShared.Server;
using Venus;

namespace VulcanShared.Pages.Account;

public class CompleteAccountSetupPage : VenusComponentBase
{
    /// <summary>
    /// Stays null during prerendering or when the lookup finds nothing; CompleteSetup reads its
    /// UserId only once the form is shown.
    /// </summary>
    private VerificationCode? _verificationCode;
    /// <summary>
    /// True only after both the code and its user were found; it selects the form in
    /// BuildPageFragment and gates focusing in OnAfterRenderAsync.
    /// </summary>
    private bool _isValidResetCode;
    private CommonUser? _user;
    /// <summary>
    /// Messages shown in place of the form; each is rendered only when non-empty.
    /// </summary>
    private string _bodyText, _otherText;
    /// <summary>
    /// Assigned by component reference capture while BuildForm renders, so they hold values only
    /// after the form has rendered, hence the null! initializers.
    /// </summary>
    private InputText _firstNameInputText = null!;
    private InputText _usernameInputText = null!;

    [Inject] private VenusSession VenusSession { get; set; } = null!;
    [Inject] private ILocalizer Localizer { get; set; } = null!;
    [Inject] private HttpContextHelper HttpContextHelper { get; set; } = null!;
    [Inject] private BrainProvider BrainProvider { get; set; } = null!;
    [Inject] private IUserManager UserManager { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;

    [Parameter] public string VerificationCodeString { get; set; } = null!;

    /// <summary>
    /// Starts empty so no error div renders; CompleteSetup sets it to the message for the first
    /// failing check, or to null on success.
    /// </summary>
    private string? _errorMessage = "";
    private CompleteAccountSetupModel _completeAccountSetupModel = new();

    /// <summary>
    /// Wraps all content in PageContainer, passing the page body as its PageFragment render
    /// fragment.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageContainer>(0);
        builder.AddAttribute(1, "PageFragment", (RenderFragment)BuildPageFragment);
        builder.CloseComponent();
    }

    private void BuildPageFragment(RenderTreeBuilder builder)
    {
        // A valid code renders only the form and returns, so the message texts below never appear
        // alongside it.
        if (_isValidResetCode)
        {
            builder.OpenComponent<EditForm>(0);
            builder.AddComponentParameter(1, "Model", _completeAccountSetupModel);
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, CompleteSetup));
            builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)BuildForm);
            builder.CloseComponent();
            return;
        }

        if (!string.IsNullOrEmpty(_bodyText))
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "h1");
            builder.AddContent(6, _bodyText);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(_otherText))
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "mt-4");
            builder.AddContent(9, _otherText);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Builds the EditForm child content; the EditContext argument goes unused because each field
    /// binds straight to _completeAccountSetupModel.
    /// </summary>
    private RenderFragment BuildForm(EditContext context) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fields w-[20rem] mx-auto");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "h1 pb-4");
        builder.AddContent(4, Localizer["LoginPage.CompleteAccountSetup"]);
        builder.CloseElement();

        builder.OpenElement(5, "div");
        // _user is non-null here because the form renders only when InitializeAsync found the
        // user.
        builder.AddContent(6, _user!.EmailAddress);
        builder.CloseElement();

        // Only first name and username capture references, since these are the two fields
        // OnAfterRenderAsync may focus.
        AddTextField(builder, 7, Localizer["AccountDialog.FirstName"], "firstname", "text", false,
            _completeAccountSetupModel.FirstName,
            value => _completeAccountSetupModel.FirstName = value,
            () => _completeAccountSetupModel.FirstName,
            reference => _firstNameInputText = (InputText)reference);

        AddTextField(builder, 8, Localizer["AccountDialog.LastName"], "lastname", "text", false,
            _completeAccountSetupModel.LastName,
            value => _completeAccountSetupModel.LastName = value,
            () => _completeAccountSetupModel.LastName);

        AddTextField(builder, 9, Localizer["AccountDialog.Username"], "username", "text", true,
            _completeAccountSetupModel.Username,
            value => _completeAccountSetupModel.Username = value,
            () => _completeAccountSetupModel.Username,
            reference => _usernameInputText = (InputText)reference);

        // The setters use value! because the model's password properties are non-nullable and
        // default to empty.
        AddTextField(builder, 10, Localizer["AccountDialog.Password"], "password", "password", false,
            _completeAccountSetupModel.NewPassword,
            value => _completeAccountSetupModel.NewPassword = value!,
            () => _completeAccountSetupModel.NewPassword);

        AddTextField(builder, 11, Localizer["PasswordResetDialog.ConfirmPassword"], "confirm-password", "password", false,
            _completeAccountSetupModel.ConfirmPassword,
            value => _completeAccountSetupModel.ConfirmPassword = value!,
            () => _completeAccountSetupModel.ConfirmPassword);

        if (!string.IsNullOrEmpty(_errorMessage))
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "mx-auto mt-4");
            builder.AddContent(14, _errorMessage);
            builder.CloseElement();
        }

        // A submit button inside EditForm makes it invoke OnValidSubmit, which calls
        // CompleteSetup.
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "btn w-40 mx-auto mt-4");
        builder.AddAttribute(17, "type", "submit");
        builder.AddContent(18, Localizer["LoginPage.Complete"]);
        builder.CloseElement();

        builder.CloseElement();
    };

    private void AddTextField(RenderTreeBuilder builder, int sequence, string label, string id, string type,
        bool disableAutoCorrect, string? value, Action<string?> valueChanged, Expression<Func<string?>> valueExpression,
        Action<object>? referenceCapture = null)
    {
        // The region gives each field its own sequence-number scope, so the fixed numbers 0 to 15
        // below can repeat across the five calls; the caller's sequence (7 to 11) tells the fields
        // apart.
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "div");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "text-sm mb-1");
        builder.AddContent(3, label);
        builder.CloseElement();

        builder.OpenComponent<InputText>(4);
        builder.AddComponentParameter(5, "spellcheck", "false");
        // Only the username field passes true; for the others sequences 6 and 7 are simply absent,
        // which keeps the remaining sequence numbers stable.
        if (disableAutoCorrect)
        {
            builder.AddComponentParameter(6, "autocapitalize", "off");
            builder.AddComponentParameter(7, "autocorrect", "off");
        }
        builder.AddComponentParameter(8, "id", id);
        builder.AddComponentParameter(9, "class", "text-input");
        builder.AddComponentParameter(10, "type", type);
        builder.AddComponentParameter(11, "placeholder", label);
        builder.AddComponentParameter(12, "Value", value);
        builder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<string?>(this, valueChanged));
        builder.AddComponentParameter(14, "ValueExpression", valueExpression);
        if (referenceCapture != null)
        {
            builder.AddComponentReferenceCapture(15, referenceCapture);
        }
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// Focuses only on the first render and only when the form is shown, because otherwise the
    /// captured InputText references are still null.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && _isValidResetCode)
        {
            // Example: if the stored user has no first name, the cursor lands in first name; if
            // InitializeAsync copied one in, focus goes straight to username.
            if (string.IsNullOrEmpty(_completeAccountSetupModel.FirstName))
            {
                await _firstNameInputText.Element!.Value.FocusAsync();
            }
            else
            {
                await _usernameInputText.Element!.Value.FocusAsync();
            }
        }
    }

    /// <summary>
    /// While prerendering, no lookup happens and only a loading text is set. Otherwise Guid.Parse
    /// throws FormatException for a string that is not a GUID, and the cast requires the injected
    /// BrainProvider to be a VulcanBrainProvider.
    /// </summary>
    protected override async Task InitializeAsync()
    {
        if (HttpContextHelper.IsPrerendering)
        {
            _bodyText = Localizer["UserAlert.PageLoading"];
        }
        else
        {
            _verificationCode = await ((VulcanBrainProvider)BrainProvider).GetVerificationCodeAsync(Guid.Parse(VerificationCodeString));
            if (_verificationCode != null)
            {
                _user = UserManager.GetUserById(_verificationCode.UserId);
                if (_user != null)
                {
                    // Pre-fills the names from the stored user; username and both passwords start
                    // empty.
                    _isValidResetCode = true;
                    _completeAccountSetupModel.FirstName = _user.FirstName;
                    _completeAccountSetupModel.LastName = _user.LastName;
                    return;
                }
            }

            // Reached when either the code or its user is missing; both message slots receive
            // localized failure texts.
            _bodyText = Localizer["UserAlert.VerificationUnsuccessful"];
            _otherText = Localizer["UserAlert.VerificationUnsuccessful", 1];
        }
    }

    /// <summary>
    /// Checks stop at the first failure and show only that message. Example: username "ab" fails
    /// first even if the passwords differ; username "abc" with matching 7-character passwords fails
    /// only the length check.
    /// </summary>
    private void CompleteSetup()
    {
        if ((_completeAccountSetupModel.Username?.Length ?? 0) < 3)
        {
            _errorMessage = Localizer["PasswordResetDialog.UsernameTooShort"];
            return;
        }
        if (string.IsNullOrEmpty(_completeAccountSetupModel.FirstName))
        {
            _errorMessage = Localizer["PasswordResetDialog.FirstNameIsRequired"];
            return;
        }
        if (string.IsNullOrEmpty(_completeAccountSetupModel.LastName))
        {
            _errorMessage = Localizer["PasswordResetDialog.LastNameIsRequired"];
            return;
        }
        // The match check comes before the length check, so two different short passwords report a
        // mismatch, not a length error.
        if (_completeAccountSetupModel.NewPassword != _completeAccountSetupModel.ConfirmPassword)
        {
            _errorMessage = Localizer["PasswordResetDialog.PasswordsDoNotMatch"];
            return;
        }
        if (_completeAccountSetupModel.NewPassword.Length < 8)
        {
            _errorMessage = Localizer["PasswordResetDialog.PasswordTooShort"];
            return;
        }

        try
        {
            // The password is written before the profile; if UpdateUser then throws, the new
            // password is already stored and the form shows the username message.
            UserManager.SetUserPassword(_verificationCode!.UserId, _completeAccountSetupModel.NewPassword);
        }
        catch
        {
            _errorMessage = Localizer["PasswordResetDialog.CannotResetPassword"];
            return;
        }

        try
        {
            // Any exception from UpdateUser is reported as the username being unavailable.
            UserManager.UpdateUser(_user!.Id, _completeAccountSetupModel.FirstName, _completeAccountSetupModel.LastName,
                _completeAccountSetupModel.Username);
        }
        catch
        {
            _errorMessage = Localizer["LoginPage.UsernameNotAvailable"];
            return;
        }

        // Clearing the error hides the error div; the alert's single OK button action navigates to
        // /login.
        _errorMessage = null;
        VenusSession.DisplayAlert(Localizer["LoginPage.CompleteSetupSuccessful"], null,
            [Localizer["Button.OK"]], [
                async () =>
                {
                   NavigationManager.NavigateTo("/login", false, false);
                }
        ]);
    }

    /// <summary>
    /// Form state bound to the inputs; the passwords default to empty, so the length check in
    /// CompleteSetup never reads a null.
    /// </summary>
    public class CompleteAccountSetupModel
    {
        public string? Username { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string NewPassword { get; set; } = "";
        public string ConfirmPassword { get; set; } = "";
    }
}
