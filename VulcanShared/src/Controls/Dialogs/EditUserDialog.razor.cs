/*
 * A Blazor dialog that creates a user or edits an existing one, with its render tree built by hand
 * in C#. A caller sets AdminUserId and calls Show, which loads the acting user, copies the target
 * user into a form model and opens the dialog. The form edits that model, and on enterprise
 * servers it also offers a localized user-type dropdown, which ItemClicked turns back into a user
 * type and an account type. On submit, OnSubmitAsync checks the model and permissions, calls the
 * user manager to create or update, reports the changed user's id through OnUserChangedAsync and
 * closes the dialog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Cloud.Core;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using WelreLio.Sys;
using VulcanShared.Pages.Account;
using WelreLio.Core.Response;
using WelreLio.Core.Model;

namespace VulcanShared.Controls.Dialogs;

public class EditUserDialog : ComponentBase
{
    /// <summary>
    /// Set only by the reference capture in BuildRenderTree, so Show and OnCancel work only after
    /// the component has rendered once.
    /// </summary>
    private Venus.Controls.Dialogs.BaseDialog _baseDialog;
    private List<string> userTypes = [];
    private string _selectedUserType = "";
    private CommonUser _currentUser = new();

    /// <summary>
    /// Four localization keys map to user types. Read-write and read-only both map to Normal and
    /// differ only in the account-type table below, so any dropdown label needs a lookup in both
    /// tables.
    /// </summary>
    private readonly Dictionary<string, UserType> _userTypeMappings = new()
    {
        { "UsersListPage.Admin", UserType.Admin },
        { "UsersListPage.ReadWrite", UserType.Normal },
        { "UsersListPage.ReadOnly", UserType.Normal },
        { "UsersListPage.AdminReader", UserType.AdminReader }
    };

    /// <summary>
    /// Companion to the user-type table under the same keys. For example, the ReadOnly label gives
    /// AccountType Free, and every other key gives Pro.
    /// </summary>
    private readonly Dictionary<string, WelreLio.Core.Model.AccountType> _accountTypeMappings = new()
    {
        { "UsersListPage.Admin", WelreLio.Core.Model.AccountType.Pro },
        { "UsersListPage.ReadWrite", WelreLio.Core.Model.AccountType.Pro },
        { "UsersListPage.ReadOnly", WelreLio.Core.Model.AccountType.Free },
        { "UsersListPage.AdminReader", WelreLio.Core.Model.AccountType.Pro },

    };

    /// <summary>
    /// The user being created or edited, replaced on each Show. In create mode it is a fresh object
    /// whose Id is passed to the create call.
    /// </summary>
    private CommonUser _user;
    /// <summary>
    /// Chooses the dialog title, the submit label and whether submit creates or updates.
    /// </summary>
    private bool _isCreate = true;
    private AccountFormFields _accountFormFields;
    /// <summary>
    /// Holds an already localized message. When it is non-empty, an error line is drawn above the
    /// buttons.
    /// </summary>
    private string _errorMessage;

    [Parameter] public Func<Guid, Task> OnUserChangedAsync { get; set; }
    [Parameter] public Guid AdminUserId { get; set; }

    [Inject] private CloudConfiguration CloudConfiguration { get; set; }
    [Inject] private VenusSession VenusSession { get; set; }
    [Inject] private IUserManager UserManager { get; set; }
    [Inject] private ILocalizer Localizer { get; set; }
    [Inject] private VenusJS VenusJS { get; set; }

    private CreateAccountModel _createAccountModel = new();

    /// <summary>
    /// The sequence numbers are fixed literals per position, which Blazor uses to diff renders.
    /// They must stay unique and stable even inside the conditional blocks.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Venus.Controls.Dialogs.BaseDialog>(0);
        builder.AddComponentParameter(1, "Title", (string)Localizer[_isCreate ? "EditUserDialog.CreateUser" : "EditUserDialog.EditUser"]);
        builder.AddComponentParameter(2, "ShowSubmitButton", false);
        builder.AddComponentParameter(3, "ShowCancelButton", false);
        builder.AddComponentParameter(4, "OnCancel", new Action(OnCancel));
        // The built-in submit and cancel buttons are turned off because the form draws its own, so
        // that the EditForm's validation path handles submission.
        builder.AddComponentParameter(5, "Settings", new Venus.Controls.Dialogs.BaseDialog.DialogSettings { IsDraggable = true, IsFullPageWidthWhenNarrow = true });
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(dialogBuilder =>
        {
            dialogBuilder.OpenComponent<EditForm>(7);
            dialogBuilder.AddComponentParameter(8, "Model", (object)_createAccountModel);
            // OnSubmitAsync runs only when EditForm validation of the model passes. The permission
            // checks happen afterwards inside it.
            dialogBuilder.AddComponentParameter(9, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnSubmitAsync));
            dialogBuilder.AddAttribute(10, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
            {
                formBuilder.OpenElement(11, "div");
                formBuilder.AddAttribute(12, "class", "fields w-[20rem] mx-auto");

                formBuilder.OpenComponent<AccountFormFields>(13);
                formBuilder.AddComponentParameter(14, "CreateAccountModel", _createAccountModel);
                formBuilder.AddComponentParameter(15, "ShowPasswordFields", false);
                formBuilder.AddComponentParameter(16, "ShowNewsFields", false);
                formBuilder.AddComponentReferenceCapture(17, value => _accountFormFields = (AccountFormFields)value);
                formBuilder.CloseComponent();

                formBuilder.AddMarkupContent(18, "\n\n            <div class=\"h-2\"></div>");

                // Only enterprise servers show the type dropdown and the IsNamed box. Elsewhere
                // UserType and AccountType stay as Show copied them.
                if (CloudConfiguration.IsEnterpriseServer)
                {
                    formBuilder.OpenComponent<SelectDropDownControl>(19);
                    formBuilder.AddComponentParameter(20, "Items", userTypes);
                    formBuilder.AddComponentParameter(21, "OnItemClickedAsync", new Func<string, Task>(ItemClicked));
                    formBuilder.AddComponentParameter(22, "Label", _selectedUserType);
                    formBuilder.CloseComponent();

                    formBuilder.OpenElement(23, "label");
                    formBuilder.AddAttribute(24, "class", "radio-check-label");
                    formBuilder.OpenElement(25, "input");
                    formBuilder.AddAttribute(26, "type", "checkbox");
                    formBuilder.AddAttribute(27, "class", "checkbox");
                    formBuilder.AddAttribute(28, "checked", BindConverter.FormatValue(_createAccountModel.IsNamed));
                    // CreateBinder together with SetUpdatesAttributeName("checked") is the
                    // hand-written form of a two-way checkbox bind, writing the new bool straight
                    // into the model.
                    formBuilder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, new Action<bool>(value => _createAccountModel.IsNamed = value), _createAccountModel.IsNamed));
                    formBuilder.SetUpdatesAttributeName("checked");
                    formBuilder.CloseElement();
                    formBuilder.AddContent(30, Localizer["CreateAccount.IsNamed"]);
                    formBuilder.CloseElement();
                }

                formBuilder.OpenElement(31, "label");
                formBuilder.AddAttribute(32, "class", "radio-check-label");
                formBuilder.OpenElement(33, "input");
                formBuilder.AddAttribute(34, "type", "checkbox");
                formBuilder.AddAttribute(35, "class", "checkbox");
                formBuilder.AddAttribute(36, "checked", BindConverter.FormatValue(_createAccountModel.IsEnabled));
                formBuilder.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this, new Action<bool>(value => _createAccountModel.IsEnabled = value), _createAccountModel.IsEnabled));
                formBuilder.SetUpdatesAttributeName("checked");
                formBuilder.CloseElement();
                formBuilder.AddContent(38, Localizer["CreateAccount.IsEnabled"]);
                formBuilder.CloseElement();

                if (!string.IsNullOrEmpty(_errorMessage))
                {
                    formBuilder.OpenElement(39, "div");
                    formBuilder.AddAttribute(40, "class", "mx-auto mt-4 text-vapp-accent-danger");
                    formBuilder.AddContent(41, _errorMessage);
                    formBuilder.CloseElement();
                }

                formBuilder.OpenElement(42, "button");
                formBuilder.AddAttribute(43, "class", "btn w-40 mx-auto mt-4");
                formBuilder.AddAttribute(44, "type", "submit");
                formBuilder.AddContent(45, SubmitButtonLabel);
                formBuilder.CloseElement();

                formBuilder.AddMarkupContent(46, "\n\n            ");

                formBuilder.OpenElement(47, "a");
                formBuilder.AddAttribute(48, "class", "btn-quiet text-sm mx-auto w-40");
                formBuilder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
                formBuilder.AddContent(50, Localizer["Button.Cancel"]);
                formBuilder.CloseElement();

                formBuilder.CloseElement();
            }));
            dialogBuilder.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(51, value => _baseDialog = (Venus.Controls.Dialogs.BaseDialog)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Keeps the shown label and stores the matching user and account types in the model. A label
    /// that matches no mapping key throws from the lookups.
    /// </summary>
    private Task ItemClicked(string newSelection)
    {
        _selectedUserType = newSelection;
        _createAccountModel.UserType = GetUserTypeFromString(newSelection);
        _createAccountModel.AccountType = GetAccountTypeFromString(newSelection);
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Rebuilt on every Show, so labels follow the current localization. The four entries give one
    /// label per mapping key, and the lookups below invert them.
    /// </summary>
    private void SetupUserTypes()
    {
        userTypes.Clear();
        userTypes.Add(GetUserTypeString(UserType.Normal, WelreLio.Core.Model.AccountType.Pro));
        userTypes.Add(GetUserTypeString(UserType.Normal, WelreLio.Core.Model.AccountType.Free));
        userTypes.Add(GetUserTypeString(UserType.Admin, WelreLio.Core.Model.AccountType.Pro));
        userTypes.Add(GetUserTypeString(UserType.AdminReader, WelreLio.Core.Model.AccountType.Pro));

    }

    /// <summary>
    /// Admin and AdminReader ignore the account type. A Normal user is labelled read-only for Free
    /// and read-write for Pro. Two other account types yield fixed text ending in "(Error)", and
    /// any other value shows its number.
    /// </summary>
    public string GetUserTypeString(UserType userType, WelreLio.Core.Model.AccountType accountType)
    {
        if (userType == UserType.Admin)
            return Localizer["UsersListPage.Admin"];
        if (userType == UserType.AdminReader)
            return Localizer["UsersListPage.AdminReader"];

        var writeAccessString = accountType switch
        {
            WelreLio.Core.Model.AccountType.Free => Localizer["UsersListPage.ReadOnly"],
            WelreLio.Core.Model.AccountType.Pro => Localizer["UsersListPage.ReadWrite"],
            WelreLio.Core.Model.AccountType.TeamBrain => "Free (Error)",
            WelreLio.Core.Model.AccountType.TestTeamBrainPro => "Pro (Error)",
            _ => $"Unknown ({(int)accountType})"
        };

        return writeAccessString;
    }

    /// <summary>
    /// Localizes each key and compares it with the label, returning the first match. Matching
    /// depends on the same localizer producing the same text that SetupUserTypes put in the list.
    /// </summary>
    public UserType GetUserTypeFromString(string newSelection)
    {
        foreach (var item in _userTypeMappings)
        {
            if (Localizer[item.Key] == newSelection)
                return item.Value;
        }
        throw new Exception("Unknown user type");
    }

    /// <summary>
    /// Same reverse lookup as above, against the account-type table, and it throws when no
    /// localized key equals the label.
    /// </summary>
    public WelreLio.Core.Model.AccountType GetAccountTypeFromString(string newSelection)
    {
        foreach (var item in _accountTypeMappings)
        {
            if (Localizer[item.Key] == newSelection)
                return item.Value;
        }
        throw new Exception("Unknown account type");
    }



    private string SubmitButtonLabel => _isCreate ? Localizer["Button.Create"] : Localizer["Button.Save"];

    /// <summary>
    /// Compares the edited user with the acting admin and is used to stop admins from locking
    /// themselves out.
    /// </summary>
    private bool IsCurrentUser => _user.Id == AdminUserId;

    /// <summary>
    /// Edit mode requires a user, and create mode requires none. Both throw otherwise, after the
    /// dialog has already been asked to show.
    /// </summary>
    public void Show(bool isCreate, CommonUser? user = null)
    {
        if (AdminUserId == Guid.Empty)
            throw new ArgumentException("AdminUserId must be set", nameof(AdminUserId));
        // The acting user is looked up again on each Show. Its type and email drive the permission
        // checks in OnSubmitAsync.
        _currentUser = UserManager.GetUserById(AdminUserId);

        _isCreate = isCreate;
        _errorMessage = null;
        _baseDialog.Show();

        if (isCreate == false)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));
            _user = user;
        }
        else
        {
            if (user != null)
                throw new ArgumentException("User must be null when creating a new user", nameof(user));
            // Defaults for a new account: Normal, enabled and named. The account type is left at
            // the object's default.
            _user = new CommonUser();
            _user.UserType = UserType.Normal;
            _user.IsEnabled = true;
            _user.IsNamed = true;
        }

        _createAccountModel.FirstName = _user.FirstName;
        _createAccountModel.LastName = _user.LastName;
        _createAccountModel.Username = _user.Username;
        _createAccountModel.EmailAddress = _user.EmailAddress;
        // The password fields are cleared because this form hides them and validation ignores
        // passwords.
        _createAccountModel.Password = _createAccountModel.ConfirmPassword = "";
        _createAccountModel.UserType = _user.UserType;
        _createAccountModel.AccountType = _user.AccountType;
        _createAccountModel.IsNamed = _user.IsNamed;
        _createAccountModel.IsEnabled = _user.IsEnabled;
        // The dropdown label is derived from the loaded types. For example, Normal with Pro shows
        // the read-write label.
        _selectedUserType = GetUserTypeString(_createAccountModel.UserType, _createAccountModel.AccountType);
        SetupUserTypes();

        StateHasChanged();
    }

    private void OnCancel()
    {
        _baseDialog.Hide();
    }

    private async Task OnSubmitAsync()
    {
        // Checks run in sequence and each can overwrite the error. The last failing check wins, so
        // the admin-access check replaces any earlier message.
        var error = CreateAccountPage.GetAccountModelError(_createAccountModel, ignorePassword: true, allowDeactivate: true);
        if (error == null && IsCurrentUser)
        {
            if (_createAccountModel.IsEnabled == false)
                error = "EditUserDialog.CannotDisableSelf";
            else if (_createAccountModel.UserType != _user.UserType)
                error = "EditUserDialog.CannotChangeOwnType";
        }

        // Granting either admin type on a non-enterprise server is refused unless the acting
        // user's email equals one fixed address.
        if ((_createAccountModel.UserType == UserType.Admin || _createAccountModel.UserType == UserType.AdminReader) &&
            !CloudConfiguration.IsEnterpriseServer && 
            _currentUser.EmailAddress != "owner@company.example")
        {
            error = "EditUserDialog.CannotCreateAdmin";
        }

        if (_currentUser.UserType != UserType.Admin)
            error = "UserAlert.AdminAccessRequired";

        if (error != null)
        {
            // Error values are localization keys and are translated only here. The dialog stays
            // open with the message shown.
            _errorMessage = Localizer[error];
            StateHasChanged();
            return;
        }
        if (_isCreate)
        {
            // The create path passes the new object's Id and the acting admin's id. On failure
            // only the first error is shown as an alert, and the dialog stays open.
            var result = await UserManager.AdminCreateAccountAsync(
               _user.Id,
               _createAccountModel.FirstName,
               _createAccountModel.LastName,
               _createAccountModel.Username,
               _createAccountModel.EmailAddress,
               _createAccountModel.UserType,
               _createAccountModel.AccountType,
               _createAccountModel.IsNamed,
               _createAccountModel.IsEnabled,
               AdminUserId);

            if (result.HasErrors())
            {
                VenusSession.DisplayAlert(result.Errors[0]);
                return;
            }

            // The callback gets the id returned by the server, not _user.Id.
            if (OnUserChangedAsync != null)
                await OnUserChangedAsync(result.Item.Id);
        }
        else
        {
            // The update sends every edited field at once, with the same types and flags as the
            // create call.
            BasicResponse result = await UserManager.AdminUpdateUserAsync(
                _user.Id,
                _createAccountModel.FirstName,
                _createAccountModel.LastName,
                _createAccountModel.Username,
                _createAccountModel.EmailAddress,
                _createAccountModel.UserType,
                _createAccountModel.AccountType,
                _createAccountModel.IsNamed,
                _createAccountModel.IsEnabled);

            if (result.HasErrors())
            {
                VenusSession.DisplayAlert(result.Errors[0]);
                return;
            }

            if (OnUserChangedAsync != null)
                await OnUserChangedAsync(_user.Id);
        }
        // The dialog closes only after a successful call and after the callback has finished.
        _baseDialog.Hide();
    }
}
