/*
 * Renders a Blazor sign-in form for username and password, with an optional six-digit
 * second-factor code, external identity provider buttons, a password-reset dialog, an endpoint
 * picker and an offline "continue" link. Initialize reads callback query parameters left by an
 * external sign-in redirect and may start a pending account-link state. OnParametersSetAsync loads
 * endpoints and recalculates provider availability. A password submit goes through
 * HandleLoginAsync, which calls CoreAppActions.LoginAsync, applies the approved-email gate and the
 * second-factor step, then completes the login. After that it may link the external identity and
 * raise OnSuccess. Provider buttons go through HandleSocialLoginAsync, which either does a
 * full-page redirect to a server challenge endpoint or runs the injected provider and exchanges
 * its result with the backend.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using WelreLio.Client;
using WelreLio.Client.Model;
using WelreLio.Cloud.Core;
using WelreLio.Core;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using Venus.Model;
using VulcanShared.Model;
using VulcanShared.Services;
using VulcanShared.Services.ExternalAuth;
using static Venus.Controls.SelectDropDownControl;
using LoginResult = VulcanShared.Services.LoginResult;

namespace VulcanShared.Controls;

/// <summary>
/// Builds its markup by hand in BuildRenderTree instead of Razor. Each render branch reads the
/// private flags set by the handlers below, so changing a flag and then calling StateHasChanged is
/// how every handler updates the UI.
/// </summary>
public class LoginControl : VenusComponentBase
{
    /// <summary>
    /// Shown by the host page. Nothing in this class reads it.
    /// </summary>
    [Parameter]
    public string DisplayMessage { get; set; }
    /// <summary>
    /// Called with ClientInfo.UserId after a password or external login fully succeeds. It is not
    /// called when an external-identity link redirect takes over the page.
    /// </summary>
    [Parameter]
    public Action<Guid> OnSuccess { get; set; }
    /// <summary>
    /// Called right after OnSuccess on both success paths, when it is set.
    /// </summary>
    [Parameter]
    public Action OnAfterSuccessActionOverride { get; set; }

    [Inject]
    private IDeviceSettings DeviceSettings { get; set; }
    [Inject]
    private IServiceProvider ServiceProvider { get; set; }
    [Inject]
    private IClientLogic ClientLogic { get; set; }
    [Inject]
    private CloudConfiguration CloudConfiguration { get; set; }
    [Inject]
    private VenusSession VenusSession { get; set; }
    [Inject]
    private ILocalizer Localizer { get; set; }
    [Inject]
    private ICoreAppActions CoreAppActions { get; set; }
    [Inject]
    private IUserManager UserManager { get; set; }
    [Inject]
    private NavigationManager NavigationManager { get; set; }
    [Inject]
    private HttpContextHelper HttpContextHelper { get; set; }
    [Inject]
    private VulcanClientInfo ClientInfo { get; set; }
    [Inject]
    private BackendPlatformInfo BackendPlatformInfo { get; set; }

    /// <summary>
    /// Static, so all instances share one logger under this fixed name.
    /// </summary>
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.LoginControl");

    /// <summary>
    /// Captured by reference in BuildRenderTree. It stays null while prerendering, because the
    /// dialog is not rendered then.
    /// </summary>
    private SimpleTextInputDialog _passwordResetDialog;
    /// <summary>
    /// Filled by reference capture during render. HandleLoginAsync and OnAfterRenderAsync call
    /// FocusAsync on them, so they are only usable after the interactive first render.
    /// </summary>
    private VenusInput _usernameInput, _passwordInput;
    /// <summary>
    /// Only assigned once the second-factor input is visible. Before that it is null.
    /// </summary>
    private InputText _totpCodeInputText;
    /// <summary>
    /// A null or empty value hides the error block in BuildLoginFormContent. The same block also
    /// shows informational prompts such as the link prompt.
    /// </summary>
    private string _errorMessage = "";
    private LoginModel loginModel = new();
    /// <summary>
    /// Replaced as a whole set, never changed in place, and marked volatile so a concurrent login
    /// reads either the old or the new set. An empty set turns the approved-email gate off on both
    /// login paths.
    /// </summary>
    private static volatile HashSet<string> _approvedEmails = new(StringComparer.OrdinalIgnoreCase);
    
    public static void SetApprovedEmails(string commaSeparatedEmails)
    {
        _approvedEmails = new(commaSeparatedEmails.Split(",", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True while a password or external login call is in flight. It replaces the submit button
    /// with a spinner and disables the provider buttons.
    /// </summary>
    private bool _isLoggingIn = false;
    private bool _isTotpInputVisible = false;
    private bool _showPassword = false;
    /// <summary>
    /// Set either when offline access is already allowed or after two failed server pings. It
    /// reveals the continue-without-account link.
    /// </summary>
    private bool _showContinueWithoutAccount = false;
    /// <summary>
    /// Only true during the in-process provider login. It adds the Cancel button under the spinner.
    /// </summary>
    private bool _isExternalLoginPending = false;
    private Endpoint _currentEndpoint = null;
    private List<Endpoint> _endpoints = null;
    /// <summary>
    /// Built from _endpoints. Each option bakes in whether it is selected, so it must be rebuilt
    /// whenever _currentEndpoint changes.
    /// </summary>
    private IEnumerable<SelectOption<object>> _endpointOptions = null;
    private ICircuitMessageBus _circuitMessageBus;
    private ICircuitContext _circuitContext;
    private IExternalAuthProvider _externalAuthProvider;
    /// <summary>
    /// Set once in Initialize from configuration and the IsVulcan flag. When true, provider buttons
    /// always show, and a missing in-process provider means the redirect path is used.
    /// </summary>
    private bool _isBffAuthAvailable;
    private bool _isSocialLoginAvailable;
    /// <summary>
    /// State id for linking an external identity to the account the user is about to sign in to. It
    /// comes either from the link_pending query value or from an exchange that reports
    /// LinkingRequired.
    /// </summary>
    private Guid? _pendingLinkStateId = null;
    private string _pendingLinkProviderName;
    /// <summary>
    /// Set by SubmitLoginAsync. HandleLoginAsync reads it after a completed login to decide whether
    /// to attempt the link.
    /// </summary>
    private bool _linkAfterLogin;

    /// <summary>
    /// Drives the provider buttons in list order. An entry marked Featured renders disabled. In
    /// this list no entry is featured, so buttons are only disabled while _isLoggingIn is set.
    /// </summary>
    private static readonly List<(SocialProvider Provider, string Icon, string Name, bool Featured)> _socialProviders =
    [
        (SocialProvider.Google, "fa-google", "Google", false),
        (SocialProvider.Apple, "fa-apple", "Apple", false),
        (SocialProvider.Microsoft, "fa-microsoft", "Microsoft", false)
    ];

    private bool IsLinkPending => _pendingLinkStateId.HasValue;

    /// <summary>
    /// Blazor diffs on these sequence numbers, so each call site keeps a fixed literal. Branches
    /// that render different content use distinct numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While prerendering, only a connecting placeholder is emitted. No form, inputs or dialog
        // exist yet, so their captured references stay null.
        if (HttpContextHelper.IsPrerendering)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "rounded p-8 border border-vapp-border");
            builder.AddContent(2, Localizer["LoginPage.Connecting"]);
            builder.CloseElement();
            return;
        }

        // The form content ignores the EditContext argument and renders BuildLoginFormContent. A
        // valid submit, including pressing Enter in an input, routes to HandleValidSubmitAsync.
        builder.OpenComponent<EditForm>(3);
        builder.AddComponentParameter(4, "Model", loginModel);
        builder.AddComponentParameter(5, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleValidSubmitAsync));
        builder.AddComponentParameter(6, "data-testid", "login-form");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment<EditContext>)(context => BuildLoginFormContent));
        builder.CloseComponent();

        // Rendered as a sibling of the form, not inside it. Its submit button therefore never
        // triggers the login submit.
        builder.OpenComponent<SimpleTextInputDialog>(8);
        builder.AddComponentParameter(9, "Title", Localizer["LoginPage.ResetPassword"]);
        builder.AddComponentParameter(10, "Placeholder", Localizer["PasswordResetDialog.Placeholder"]);
        builder.AddComponentParameter(11, "AutoCapitalizeValue", "off");
        builder.AddComponentParameter(12, "AutoCorrectValue", "off");
        builder.AddComponentParameter(13, "CustomSubmitButtonLabel", Localizer["PasswordResetDialog.SubmitButtonLabel"]);
        builder.AddComponentParameter(14, "OnSubmitAsync", new Func<string, Task>(SubmitPasswordResetAsync));
        // The dialog uses this check to accept input of at least three characters.
        builder.AddComponentParameter(15, "CheckForValidInputCallback", new Func<string, bool>(IsValidUsernameOrPassword));
        // Pre-fills the reset dialog with whatever is currently typed as the username.
        builder.AddComponentParameter(16, "PrefillTextInputValue", loginModel.Username);
        builder.AddComponentReferenceCapture(17, component => _passwordResetDialog = (SimpleTextInputDialog)component);
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out, in order: the inputs, the optional code field, the error text, then exactly one of
    /// three action states (working, link pending, normal submit). After those come the provider
    /// buttons, the create-account and reset links, the endpoint picker and the offline link.
    /// </summary>
    private void BuildLoginFormContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fields w-[20rem] mx-auto");

        builder.OpenComponent<VenusInput>(2);
        builder.AddComponentParameter(3, "Id", "username");
        builder.AddComponentParameter(4, "Value", loginModel.Username);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, OnUsernameChanged));
        builder.AddComponentParameter(6, "FAIcon", "user");
        builder.AddComponentParameter(7, "Spellcheck", false);
        builder.AddComponentParameter(8, "Autocapitalize", "off");
        builder.AddComponentParameter(9, "Autocorrect", "off");
        builder.AddComponentParameter(10, "Placeholder", Localizer["AccountDialog.EnterYourUsername"]);
        builder.AddComponentParameter(11, "TestId", "username-input");
        builder.AddComponentReferenceCapture(12, component => _usernameInput = (VenusInput)component);
        builder.CloseComponent();

        builder.OpenComponent<VenusInput>(13);
        builder.AddComponentParameter(14, "Id", "password");
        builder.AddComponentParameter(15, "Value", loginModel.Password);
        builder.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, OnPasswordChanged));
        // Switching the input type between text and password shows or hides the password.
        // HandleLoginAsync resets this flag to hidden on every submit.
        builder.AddComponentParameter(17, "Type", _showPassword ? "text" : "password");
        builder.AddComponentParameter(18, "FAIcon", "key");
        builder.AddComponentParameter(19, "Spellcheck", false);
        builder.AddComponentParameter(20, "Placeholder", Localizer["AccountDialog.EnterYourPassword"]);
        builder.AddComponentParameter(21, "TestId", "password-input");
        builder.AddComponentParameter(22, "RightButtonFragment", new RenderFragment(BuildPasswordToggleButton));
        builder.AddComponentReferenceCapture(23, component => _passwordInput = (VenusInput)component);
        builder.CloseComponent();

        // Only appears after a login reports that two factors are required.
        if (_isTotpInputVisible)
        {
            // InputText inside an EditForm needs a ValueExpression to find its field, so the
            // lambda points it at loginModel.TotpCode.
            Expression<Func<string>> totpCodeExpression = () => loginModel.TotpCode;

            builder.OpenComponent<InputText>(24);
            builder.AddComponentParameter(25, "id", "totpCode");
            builder.AddComponentParameter(26, "class", "text-input");
            builder.AddComponentParameter(27, "type", "text");
            builder.AddComponentParameter(28, "spellcheck", "false");
            builder.AddComponentParameter(29, "placeholder", "XXXXXX");
            // Typing in the code field clears any previous error text.
            builder.AddComponentParameter(30, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ClearError));
            builder.AddComponentParameter(31, "data-testid", "totp-input");
            builder.AddComponentParameter(32, "Value", loginModel.TotpCode);
            builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => loginModel.TotpCode = value));
            builder.AddComponentParameter(34, "ValueExpression", totpCodeExpression);
            builder.AddComponentReferenceCapture(35, component => _totpCodeInputText = (InputText)component);
            builder.CloseComponent();
        }

        if (!string.IsNullOrEmpty(_errorMessage))
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "mx-auto mt-4 text-center");
            builder.AddAttribute(38, "data-testid", "login-error");
            builder.AddContent(39, _errorMessage);
            builder.CloseElement();
        }

        // While a login is running, the submit button is swapped for a static working indicator,
        // which blocks double submits from this form.
        if (_isLoggingIn)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "btn-quiet w-40 mx-auto mt-2 cursor-default pointer-events-none");
            builder.AddAttribute(42, "data-testid", "login-working");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "flex place-items-center gap-2 w-fit mx-auto");
            builder.AddContent(45, Localizer["LoginPage.Working"]);
            builder.OpenComponent<Spinner>(46);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            if (_isExternalLoginPending)
            {
                builder.OpenElement(47, "button");
                builder.AddAttribute(48, "class", "btn-quiet w-40 mx-auto mt-1 text-sm");
                builder.AddAttribute(49, "type", "button");
                builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelExternalLogin));
                builder.AddAttribute(51, "data-testid", "cancel-external-login");
                builder.AddContent(52, Localizer["Button.Cancel"]);
                builder.CloseElement();
            }
        }
        else if (IsLinkPending)
        {
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "class", "btn-default w-48 mx-auto mt-2");
            builder.AddAttribute(55, "type", "button");
            builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SubmitLoginAsync(true)));
            builder.AddAttribute(57, "data-testid", "login-and-link-button");
            builder.AddContent(58, Localizer["LoginPage.LoginAndLink"]);
            builder.CloseElement();

            builder.OpenElement(59, "button");
            builder.AddAttribute(60, "class", "btn-quiet w-48 mx-auto mt-1");
            builder.AddAttribute(61, "type", "button");
            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SubmitLoginAsync(false)));
            builder.AddAttribute(63, "data-testid", "login-button");
            builder.AddContent(64, Localizer["LoginPage.Login"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(65, "button");
            builder.AddAttribute(66, "class", "btn-default w-40 mx-auto mt-2");
            builder.AddAttribute(67, "type", "submit");
            builder.AddAttribute(68, "data-testid", "login-button");
            builder.AddContent(69, Localizer["LoginPage.Login"]);
            builder.CloseElement();
        }

        if (_isSocialLoginAvailable)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "flex flex-col gap-2 mt-4");
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "text-center text-xs text-vapp-text-muted");
            builder.AddContent(74, Localizer["LoginPage.OrContinueWith"]);
            builder.CloseElement();

            foreach (var socialProvider in _socialProviders)
            {
                // A button is disabled during any login or when its entry is featured. Both the
                // disabled attribute and the CSS that blocks pointer events are applied.
                var isDisabled = _isLoggingIn || socialProvider.Featured;
                builder.OpenElement(75, "button");
                builder.AddAttribute(76, "class", "btn-quiet w-full flex items-center justify-center gap-2 " + (isDisabled ? "opacity-30 pointer-events-none" : ""));
                builder.AddAttribute(77, "type", "button");
                builder.AddAttribute(78, "disabled", isDisabled);
                // The lambda captures the loop variable. A foreach variable is new on each
                // iteration in C#, so each button passes its own provider.
                builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleSocialLoginAsync(socialProvider.Provider)));
                builder.OpenElement(80, "i");
                builder.AddAttribute(81, "class", "fa-brands " + socialProvider.Icon + " fa-fw");
                builder.CloseElement();
                builder.OpenElement(82, "span");
                builder.AddContent(83, socialProvider.Name);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "flex flex-row cursor-pointer justify-center gap-2 mt-4");
        if (CloudConfiguration.EnableCreateAccountOnLoginPage)
        {
            builder.OpenElement(86, "a");
            builder.AddAttribute(87, "class", "btn-quiet text-sm w-40");
            // Adds the checked return URL, so the create-account page can send the user back to
            // the same place. When there is no return URL the text is null and the link is just
            // "/create-account".
            builder.AddAttribute(88, "href", "/create-account" + ReturnUrlQueryText);
            builder.AddContent(89, Localizer["LoginPage.CreateAccount"]);
            builder.CloseElement();
        }
        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "btn-quiet text-sm w-40");
        // A plain div with a click handler rather than a button, so clicking it does not submit
        // the form.
        builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowPasswordResetDialog));
        builder.AddContent(93, Localizer["LoginPage.ResetPassword"]);
        builder.CloseElement();
        builder.CloseElement();

        // The endpoint area appears when there is a real choice (more than one endpoint), or when
        // the current endpoint is not the production URL. For example, a single endpoint pointing
        // at a test URL shows up as plain text so the user can see where they are signing in.
        if ((_endpoints != null && _endpoints.Count > 1) || (_currentEndpoint != null && _currentEndpoint.Value != Endpoint.PRODUCTION_URL))
        {
            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "mt-4 mx-auto p-1 text-xs");
            // With exactly one endpoint there is nothing to choose, so its URL is shown as text.
            // Any other case, including a known current endpoint with a null list, falls through
            // to the dropdown.
            if (_endpoints != null && _currentEndpoint != null && _endpoints.Count == 1)
            {
                builder.OpenElement(96, "div");
                builder.AddAttribute(97, "class", "text-vapp-text-muted");
                builder.AddContent(98, _currentEndpoint.Value);
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<SelectDropDownControl>(99);
                // Falls back to a fixed prompt when no current endpoint is known.
                builder.AddComponentParameter(100, "Label", _currentEndpoint?.Name ?? "Select Endpoint...");
                builder.AddComponentParameter(101, "MinWidth", "12rem");
                builder.AddComponentParameter(102, "Options", _endpointOptions);
                builder.AddComponentParameter(103, "OnValueSelectedAsync", new Func<object, Task>(OnEndpointSelectedAsync));
                builder.AddComponentParameter(104, "ShowLabel", true);
                builder.AddComponentParameter(105, "UseSimpleButton", true);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        if (_showContinueWithoutAccount)
        {
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "mt-4 text-center");
            builder.OpenElement(108, "span");
            builder.AddAttribute(109, "class", "text-link text-sm cursor-pointer");
            builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ContinueWithoutAccount));
            builder.AddContent(111, Localizer["LoginPage.ContinueWithoutAccount"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Rendered inside the password input as its right-side button. The eye icon reflects the
    /// current visibility and flips on click.
    /// </summary>
    private void BuildPasswordToggleButton(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CompactButton>(0);
        builder.AddComponentParameter(1, "FAIcon", _showPassword ? "eye-slash" : "eye");
        builder.AddComponentParameter(2, "RoundedClass", "");
        builder.AddComponentParameter(3, "HeightClass", "h-full");
        builder.AddComponentParameter(4, "YPadding", 0d);
        builder.AddComponentParameter(5, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
        builder.AddComponentParameter(6, "OnClickCallback", EventCallback.Factory.Create(this, TogglePasswordVisibility));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs before the first render, so any link prompt or callback error set here is visible
    /// immediately. The optional services are resolved with GetService, which leaves null when a
    /// service is not registered, and the code below checks for null.
    /// </summary>
    protected override void Initialize()
    {
        _ = ClientInfo; // ensure client info exists for clientId generation
        _circuitMessageBus = ServiceProvider.GetService<ICircuitMessageBus>();
        _circuitContext = ServiceProvider.GetService<ICircuitContext>();
        _externalAuthProvider = ServiceProvider.GetService<IExternalAuthProvider>();
        _isBffAuthAvailable = CloudConfiguration.EnableExternalAuth && BackendPlatformInfo.IsVulcan;
        // Starts out equal to BFF availability. UpdateSocialLoginAvailability may later switch it
        // on for the in-process provider, depending on the selected endpoint.
        _isSocialLoginAvailable = _isBffAuthAvailable;

        // Check for pending link state from external auth callback redirect
        var uri = NavigationManager.ToAbsoluteUri(NavigationManager.Uri);
        // An external sign-in callback comes back to this page with either link_pending or error
        // in the query. link_pending is only honored if it parses as a Guid; otherwise the error
        // branch is checked instead.
        if (uri.Query.Length > 0)
        {
            var query = QueryHelpers.ParseQuery(uri.Query);
            if (query.TryGetValue("link_pending", out StringValues linkStateIdStr) && Guid.TryParse(linkStateIdStr, out Guid linkStateId))
            {
                _pendingLinkStateId = linkStateId;
                if (query.TryGetValue("email", out StringValues email))
                {
                    loginModel.Username = email.ToString();
                }

                // Uses the display name of the provider query value when one is given, else the
                // word "external". That name fills the linking prompt.
                _pendingLinkProviderName = query.TryGetValue("provider", out StringValues prov) ? GetDisplayProviderName(prov) : "external";
                _errorMessage = Localizer.Format("LoginPage.ExternalLoginLinkingPrompt", _pendingLinkProviderName);
            }
            else if (query.TryGetValue("error", out StringValues errorValue))
            {
                var error = errorValue.ToString();
                logger.Error(LogMessage.Create($"External auth callback error: {error}"));
                // Known error codes map to specific messages. For example "?error=access_denied"
                // shows the cancelled message. Any other non-empty code shows a generic callback
                // error, and an empty value shows nothing.
                if (error == "linking_required")
                {
                    _errorMessage = Localizer["LoginPage.ExternalLoginLinkingRequired"];
                }
                else if (error == "social_login_limit_reached")
                {
                    _errorMessage = Localizer["LoginPage.SocialLoginLimitReached"];
                }
                else if (error == "access_denied")
                {
                    _errorMessage = Localizer["LoginPage.ExternalLoginCancelled"];
                }
                else if (!string.IsNullOrEmpty(error))
                {
                    _errorMessage = Localizer["LoginPage.ExternalLoginCallbackError"];
                }
            }
        }
    }

    /// <summary>
    /// Only runs when the IsDeku flag is set, and it reloads endpoints every time parameters are
    /// set. The order matters: the current endpoint must be known before options, provider
    /// availability and the callback URL are derived from it.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (BackendPlatformInfo.IsDeku)
        {
            var currentEndpointId = UserManager.EndpointId;
            _endpoints = await ClientLogic.GetEndpointsAsync();
            // Expects exactly one endpoint whose id equals the stored endpoint id; Single throws
            // if there is none or more than one.
            _currentEndpoint = _endpoints.Single(e => e.Id == currentEndpointId);
            BuildEndpointOptions();
            UpdateSocialLoginAvailability();
            UpdateAuthCallbackUrl();
        }
    }

    /// <summary>
    /// Materialized with ToList, so each option and its render fragment are built once per call.
    /// The selected checkmark only moves when this is called again.
    /// </summary>
    private void BuildEndpointOptions()
    {
        _endpointOptions = _endpoints.Select(ep =>
        {
            var isSelected = ep.Id == _currentEndpoint?.Id;
            var option = SelectOption.Create<object>(ep.Name, ep);
            option.IsSelected = isSelected;
            option.CustomRenderFragment = EndpointOptionRenderFragment(ep, isSelected);
            return option;
        }).ToList();
    }

    private void UpdateSocialLoginAvailability()
    {
        // The redirect path does not depend on the endpoint, so provider buttons stay on whenever
        // it is available.
        if (_isBffAuthAvailable)
        {
            _isSocialLoginAvailable = true;
            return;
        }

        // Otherwise buttons appear only when the in-process provider reports itself available and
        // configuration enables that provider for the selected endpoint's URL. A null provider or
        // a null endpoint value gives false for the provider part.
        _isSocialLoginAvailable = _externalAuthProvider?.IsAvailable == true
            && CloudConfiguration.IsEndpointAuth0Enabled(_currentEndpoint?.Value);
    }

    /// <summary>
    /// Renders one dropdown row: a fixed-width check column, then the endpoint name above its URL.
    /// The check column stays present but empty for unselected rows, which keeps the names aligned.
    /// </summary>
    private RenderFragment EndpointOptionRenderFragment(Endpoint ep, bool isSelected)
    {
        return builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex items-center px-2 py-1.5 cursor-pointer hover:bg-vapp-btn-hover");
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "text-2xs w-6 pl-2 inline-block");
            if (isSelected)
            {
                builder.AddMarkupContent(4, "<i class=\"fas fa-fw fa-check\"></i>");
            }
            builder.CloseElement();
            builder.OpenElement(5, "div");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "text-sm");
            builder.AddContent(8, ep.Name);
            builder.CloseElement();
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "text-xs text-vapp-text-muted");
            builder.AddContent(11, ep.Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        };
    }

    /// <summary>
    /// Work that needs rendered elements happens only on the first render, once the captured input
    /// references exist.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // A URL containing "/forgot-password" opens the reset dialog at once instead of
            // focusing the username field.
            if (NavigationManager.Uri.Contains("/forgot-password"))
            {
                ShowPasswordResetDialog();
            }
            else
            {
                await _usernameInput.FocusAsync();
            }

            if (BackendPlatformInfo.IsElectron)
            {
                // Started without awaiting, so the first render does not wait on network pings.
                // The check updates the UI itself through InvokeAsync.
                _ = CheckServerAvailabilityAsync();
            }
        }
    }

    /// <summary>
    /// Decides whether to offer the continue-without-account link. If offline access is already
    /// allowed, the link shows at once. Otherwise, when no login is in progress and no account is
    /// loaded, the server is pinged and pinged again 2.5 seconds later, and the link shows only if
    /// both pings fail. Any exception leaves the link hidden.
    /// </summary>
    private async Task CheckServerAvailabilityAsync()
    {
        try
        {
            // Show "Continue without login" button if offline access is allowed and user needs to log in
            if (DeviceSettings?.AllowOfflineAccess == true)
            {
                // Runs after the first render and off the render call, so the update goes through
                // InvokeAsync.
                _showContinueWithoutAccount = true;
                await InvokeAsync(StateHasChanged);
                return;
            }

            // Only check server availability if user needs to login
            if (_isLoggingIn || ClientInfo.Account != null)
                return;

            // A first success returns straight away. The second ping after the delay keeps a
            // single failed ping from showing the link.
            var pingResult = await ClientLogic.IsServerAvailableAsync(Guid.Empty);
            if (pingResult)
                return;

            await Task.Delay(2500);
            pingResult = await ClientLogic.IsServerAvailableAsync(Guid.Empty);
            if (!pingResult)
            {
                _showContinueWithoutAccount = true;
                await InvokeAsync(StateHasChanged);
            }
        }
        catch { }
    }

    /// <summary>
    /// Saves the offline choice in device settings, so the next availability check shows the link
    /// at once. It then goes to "/brains". In multi-circuit mode this is a message to the main
    /// window, tagged with the current window id or 0 when there is no circuit context; otherwise
    /// it is direct navigation.
    /// </summary>
    private void ContinueWithoutAccount()
    {
        if (DeviceSettings != null)
        {
            DeviceSettings.AllowOfflineAccess = true;
        }
        if (BackendPlatformInfo.IsMultiCircuit && _circuitMessageBus != null)
        {
            _circuitMessageBus.Publish("toolbar-click:navigate", "/brains", _circuitContext?.WindowId ?? 0, CircuitMessageSource.MainWindow);
        }
        else
        {
            NavigationManager.NavigateTo("/brains");
        }
    }

    private void ClearError() => _errorMessage = null;
    private void OnUsernameChanged(string value) { loginModel.Username = value; ClearError(); }
    private void OnPasswordChanged(string value) { loginModel.Password = value; ClearError(); }
    /// <summary>
    /// Used by the reset dialog to check length only. For example "ab" is rejected and "abc" is
    /// accepted.
    /// </summary>
    private bool IsValidUsernameOrPassword(string text) => text != null && text.Length >= 3;
    private async Task HandleValidSubmitAsync() => await HandleLoginAsync();

    /// <summary>
    /// Handles a password submit, and the resubmit that carries the second-factor code. An empty
    /// username or password just focuses that field. A login that needs two factors first reveals
    /// the code field and stops; the next submit runs LoginAsync again and then checks and verifies
    /// the code. Only after the approval gate and any code check pass is CompleteLogin called, then
    /// an optional identity link and the success callbacks.
    /// </summary>
    private async Task HandleLoginAsync()
    {
        ClearError();

        // The trimmed value is written back, so the field shows it and the server receives it. A
        // username of only spaces becomes empty and is caught by the next check.
        loginModel.Username = loginModel.Username.Trim();

        if (loginModel.Username.Length == 0)
        {
            await _usernameInput.FocusAsync();
            return;
        }

        if (loginModel.Password.Length == 0)
        {
            await _passwordInput.FocusAsync();
            return;
        }

        // The short delay lets the re-render with the working indicator go out before the login
        // call runs.
        _isLoggingIn = true;
        _showPassword = false;
        StateHasChanged();
        await Task.Delay(50);

        LoginResult loginResult = await CoreAppActions.LoginAsync(loginModel.Username, loginModel.Password,
            ClientInfo.IpAddress, HttpContextHelper.RemoteIpAddress, ClientInfo.ClientId);

        _isLoggingIn = false;

        // Approval gate. It only applies when the approved set is non-empty and the login
        // succeeded. Addresses ending in the fixed domain suffix always pass; any other address
        // must be in the set. A blocked account stops here, before CompleteLogin, so the login is
        // never completed.
        if (loginResult.Success && _approvedEmails.Count > 0 && !loginResult.LoginResponse.Email.EndsWith("@company.example") && !_approvedEmails.Contains(loginResult.LoginResponse.Email))
        {
            _errorMessage = "Access is currently limited to pre-approved accounts. Contact support@company.example to request approval for " + loginResult.LoginResponse.Email + ".";
        }
        else if (loginResult.Success)
        {
            if (loginResult.RequiresTwoFactor)
            {
                // First pass with two factors required: show the code field and ask for the code,
                // without completing anything.
                if (!_isTotpInputVisible)
                {
                    _isTotpInputVisible = true;
                    _errorMessage = Localizer["TwoFactorAuthDialog.CodeRequired"];
                    StateHasChanged();
                    return;
                }

                if (loginModel.TotpCode.Length == 0)
                {
                    await _totpCodeInputText.Element.Value.FocusAsync();
                    _errorMessage = Localizer["TwoFactorAuthDialog.CodeRequired"];
                    StateHasChanged();
                    return;
                }

                // The code must be exactly six characters. For example "12345" or "1234567" is
                // rejected before any server call.
                if (loginModel.TotpCode.Length != 6)
                {
                    _errorMessage = Localizer["TwoFactorAuthDialog.InvalidCode"];
                    StateHasChanged();
                    return;
                }

                BasicResponse codeResponse = await UserManager.VerifyTwoFactorAuthCodeAsync(loginResult.LoginResponse.UserId.Value, loginModel.TotpCode);
                if (!codeResponse.IsSuccess())
                {
                    // Server unavailability is recognized by finding the localized
                    // server-not-available text among the response errors; any other error counts
                    // as a failed verification.
                    if (codeResponse.Errors.Contains(Localizer["LoginPage.ServerNotAvailable"]))
                    {
                        _errorMessage = Localizer["TwoFactorAuthDialog.InternetConnectionRequired"];
                        return;
                    }
                    else
                    {
                        _errorMessage = Localizer["TwoFactorAuthDialog.CodeVerificationFailed"];
                    }
                    StateHasChanged();
                    return;
                }

                // On the two-factor path the login is completed only after the code is verified.
                // The user is then marked authenticated by ClientInfo.UserId, which is set once
                // the login is complete.
                CoreAppActions.CompleteLogin(loginResult.LoginResponse, ClientInfo.ClientId);
                await UserManager.SetUserAuthenticatedAsync(ClientInfo.UserId, true);
            }
            else
            {
                CoreAppActions.CompleteLogin(loginResult.LoginResponse, ClientInfo.ClientId);
            }

            // Only a true result stops here, which happens when the link step has navigated the
            // browser away. On a false result, including a failed or skipped link, the normal
            // success callbacks still run.
            if (_linkAfterLogin && await TryLinkExternalIdentityAsync())
            {
                return;
            }

            OnSuccess?.Invoke(ClientInfo.UserId);
            if (OnAfterSuccessActionOverride != null)
            {
                OnAfterSuccessActionOverride.Invoke();
            }
        }
        else
        {
            // Failed logins wait a short extra moment before showing the first server error. If
            // there are no errors, the message is null and nothing is shown.
            await Task.Delay(250);
            _errorMessage = loginResult.LoginResponse.Errors.FirstOrDefault();
            StateHasChanged();
        }
    }

    /// <summary>
    /// Only reachable through the Cancel button, which is shown while an in-process provider login
    /// is pending.
    /// </summary>
    private void CancelExternalLogin()
    {
        _externalAuthProvider?.CancelLogin();
    }

    /// <summary>
    /// Starts an external login for one provider. It first refuses when the optional usage-budget
    /// service reports the budget is exceeded. With no in-process provider but the redirect path
    /// available, it navigates to the server challenge endpoint. Otherwise it runs the provider,
    /// exchanges its result with the backend, and then either succeeds, enters the link-pending
    /// state or shows an error.
    /// </summary>
    private async Task HandleSocialLoginAsync(SocialProvider provider)
    {
        _errorMessage = null;

        // Block social login if MAU limit is reached
        var mauService = ServiceProvider.GetService<WelreLio.Cloud.Core.IExternalAuthMauService>();
        if (mauService != null && await mauService.IsOverBudgetAsync())
        {
            _errorMessage = Localizer["LoginPage.SocialLoginLimitReached"];
            StateHasChanged();
            return;
        }

        // Web/Blazor Server: use BFF challenge instead of Auth0 SDK (which is MAUI-only)
        if (_externalAuthProvider == null && _isBffAuthAvailable)
        {
            // The challenge URL names the provider's connection and adds the checked return URL
            // escaped as a query value. forceLoad makes this a full browser request, because the
            // endpoint is served outside the Blazor router.
            var connection = ExternalAuthDisplayHelper.GetAuth0Connection(provider);
            var challengeUrl = $"/bff/auth/login?provider={connection}";
            if (!string.IsNullOrEmpty(ReturnUrl))
            {
                challengeUrl += $"&returnUrl={Uri.EscapeDataString(ReturnUrl)}";
            }

            NavigationManager.NavigateTo(challengeUrl, forceLoad: true);
            return;
        }

        _isLoggingIn = true;
        _isExternalLoginPending = true;
        StateHasChanged();
        await Task.Delay(50);

        try
        {
            // Get tokens from external provider (Auth0 SDK on device; unsupported/BFF on web)
            ExternalLoginResult authResult = await _externalAuthProvider.LoginAsync(provider);
            // Every failure path clears both flags so the action buttons come back. A user
            // cancellation is not logged and shows the cancelled message; any other failure shows
            // the provider's error text, or a generic message when that text is null.
            if (!authResult.Success)
            {
                _isLoggingIn = false;
                _isExternalLoginPending = false;

                // Log actual errors, but not user-cancellation (expected, non-reportable)
                if (!authResult.UserCancelled)
                    logger.Error(LogMessage.Create($"External auth login failed for {provider}: {authResult.ErrorMessage}"));

                _errorMessage = authResult.UserCancelled
                    ? Localizer["LoginPage.ExternalLoginCancelled"]
                    : authResult.ErrorMessage ?? Localizer["LoginPage.ExternalLoginFailed"];
                StateHasChanged();
                return;
            }

            // Exchange tokens with Deku / Vulcan backend
            var exchangeResult = await CoreAppActions.ExternalLoginAsync(authResult);

            // Both flags are cleared before any outcome is handled, so all three result branches
            // below render the normal buttons again.
            _isLoggingIn = false;
            _isExternalLoginPending = false;

            if (exchangeResult.Success)
            {
                // The same approval gate as the password login. The exchange has already completed
                // the login, so a blocked account is signed out again.
                var email = exchangeResult.AccountInfo.EmailAddress;
                // Same approval rule as the password path. Here the exchange has already signed
                // the account in, so a blocked account is logged out before the message is shown.
                if (_approvedEmails.Count > 0 && !email.EndsWith("@company.example") && !_approvedEmails.Contains(email))
                {
                    await ClientInfo.LogoutAsync();
                    _errorMessage = "Access is currently limited to pre-approved accounts. Contact support@company.example to request approval for " + email + ".";
                    StateHasChanged();
                    return;
                }

                OnSuccess?.Invoke(ClientInfo.UserId);
                if (OnAfterSuccessActionOverride != null)
                {
                    OnAfterSuccessActionOverride.Invoke();
                }
                return;
            }

            // Linking required — someone else owns the email
            if (exchangeResult.LinkingRequired)
            {
                // Enters the link-pending state. The username is pre-filled with the email the
                // backend reports, and the prompt names the provider, so the user signs in with
                // the existing account and chooses whether to link.
                _pendingLinkStateId = exchangeResult.PendingLinkStateId;
                _pendingLinkProviderName = GetDisplayProviderName(exchangeResult.Connection);

                if (!string.IsNullOrEmpty(exchangeResult.PendingLinkEmail))
                {
                    loginModel.Username = exchangeResult.PendingLinkEmail;
                }

                _errorMessage = Localizer.Format("LoginPage.ExternalLoginLinkingPrompt", _pendingLinkProviderName);
                StateHasChanged();
                return;
            }

            // Neither success nor linking: the backend's error text is shown, or a generic message
            // when it is null.
            logger.Error(LogMessage.Create("External auth exchange failed: " + exchangeResult.ErrorMessage));
            _errorMessage = exchangeResult.ErrorMessage ?? Localizer["LoginPage.ExternalLoginFailed"];
            StateHasChanged();
        }
        catch (Exception ex)
        {
            _isLoggingIn = false;
            _isExternalLoginPending = false;
            _errorMessage = Localizer["LoginPage.ExternalLoginError"];
            logger.Error(LogMessage.Create($"Social login error: {ex.Message}. \nException: {ex}"));
            StateHasChanged();
        }
    }

    /// <summary>
    /// Called only by the two link-pending buttons. Choosing plain Login drops the pending state
    /// id, so TryLinkExternalIdentityAsync later finds nothing to link and returns false.
    /// </summary>
    private async Task SubmitLoginAsync(bool linkAfterLogin)
    {
        _linkAfterLogin = linkAfterLogin;
        if (!linkAfterLogin)
        {
            // Clearing pending link when user selects normal Login
            _pendingLinkStateId = null;
        }
        await HandleValidSubmitAsync();
    }

    /// <summary>
    /// Runs after a completed password login. It returns true only when it has navigated the
    /// browser away to finish the link, which tells the caller to skip the success callbacks. With
    /// no pending state it returns false and does nothing.
    /// </summary>
    private async Task<bool> TryLinkExternalIdentityAsync()
    {
        if (!_pendingLinkStateId.HasValue)
        {
            return false;
        }

        // When the IsDeku flag is set, the link is made by a direct call. The result is reported
        // as a notification posted 1.5 seconds later on a background task, and the method returns
        // false so the success callbacks still run.
        if (BackendPlatformInfo.IsDeku)
        {
            var linkResult = await CoreAppActions.LinkExternalIdentityAsync(_pendingLinkStateId.Value);
            var providerName = _pendingLinkProviderName ?? "external";
            // Cleared before the background task runs, so a later login does not try to link
            // again. The provider name is copied into a local for that reason.
            _pendingLinkStateId = null;

            _ = Task.Run(async () =>
            {
                await Task.Delay(1500);
                if (linkResult.IsSuccess())
                {
                    ClientInfo.AddNotification(new VenusNotification
                    {
                        Type = NotificationType.Info,
                        Title = Localizer.Format("LoginPage.ExternalLoginLinkingSuccess", providerName)
                    });
                }
                else
                {
                    // The first server error is preferred. If the error list is null or empty, a
                    // localized failure message naming the provider is used.
                    var errorMessage = linkResult.Errors?.FirstOrDefault();
                    ClientInfo.AddNotification(new VenusNotification
                    {
                        Type = NotificationType.Error,
                        Title = errorMessage ?? Localizer.Format("LoginPage.ExternalLoginLinkingFailed", providerName)
                    });
                }
            }).EnableExceptionLogging();
            return false;
        }

        // Vulcan/web path: complete linking via cookie-based callback endpoint.
        NavigationManager.NavigateTo($"/bff/auth/link?stateId={_pendingLinkStateId.Value}", forceLoad: true);
        // The id is read into the URL before it is cleared. forceLoad hands the request to the
        // server's link endpoint, which finishes the link outside the circuit.
        _pendingLinkStateId = null;
        return true;
    }

    /// <summary>
    /// Maps a connection or provider value to the name shown in prompts and notifications.
    /// </summary>
    private static string GetDisplayProviderName(string connectionOrProvider)
    {
        return ExternalAuthDisplayHelper.GetDisplayName(connectionOrProvider);
    }

    /// <summary>
    /// Builds "?returnUrl=..." from the checked ReturnUrl, or null when there is none. The value is
    /// appended as read, without escaping.
    /// </summary>
    private string ReturnUrlQueryText
    {
        get
        {
            var returnUrl = ReturnUrl;
            return returnUrl?.Length > 0 ? "?returnUrl=" + returnUrl : null;
        }
    }

    /// <summary>
    /// Reads returnUrl from the current query and keeps it only if it is a path on this site.
    /// </summary>
    private string ReturnUrl
    {
        get
        {
            string returnUrl = null;

            var uri = NavigationManager.ToAbsoluteUri(NavigationManager.Uri);
            if (uri.Query.Length > 0)
            {
                var queryStrings = QueryHelpers.ParseQuery(uri.Query);
                if (queryStrings.TryGetValue("returnUrl", out StringValues returnValues))
                {
                    returnUrl = returnValues.ToString();
                }
            }

            // Validate that returnUrl is a safe local path
            if (returnUrl != null && (!returnUrl.StartsWith("/") || returnUrl.StartsWith("//") || returnUrl.StartsWith("/\\")))
            {
                return null;
            }

            return returnUrl;
        }
    }

    private void TogglePasswordVisibility()
    {
        _showPassword = !_showPassword;
    }

    /// <summary>
    /// Called from the reset link and from the first render. It relies on the dialog having been
    /// captured, which does not happen while prerendering.
    /// </summary>
    private void ShowPasswordResetDialog()
    {
        _passwordResetDialog.Show();
    }

    /// <summary>
    /// Sends the reset email, closes the dialog whatever the result, then shows either a
    /// confirmation or the first error from the response.
    /// </summary>
    private async Task SubmitPasswordResetAsync(string usernameOrEmail)
    {
        BasicResponse response = await UserManager.SendPasswordResetEmailAsync(usernameOrEmail, false);
        _passwordResetDialog.Hide();

        if (response.IsSuccess())
        {
            VenusSession.DisplayAlert(Localizer.Format("PasswordResetDialog.EmailSentConfirmation", usernameOrEmail));
        }
        else
        {
            VenusSession.DisplayAlert(Localizer.Format("UserAlert.EmailSendUnsuccessful", usernameOrEmail, response.Errors[0]));
        }
    }

    /// <summary>
    /// Stores the chosen endpoint first, then recalculates everything that depends on it in the
    /// same order as OnParametersSetAsync. Values that are not endpoints are ignored.
    /// </summary>
    private async Task OnEndpointSelectedAsync(object value)
    {
        if (value is Endpoint ep)
        {
            await UserManager.SetEndpointAsync(ep.Id);
            _currentEndpoint = ep;
            BuildEndpointOptions();
            UpdateSocialLoginAvailability();
            UpdateAuthCallbackUrl();
            // Goes through InvokeAsync so the re-render runs on the component's dispatcher after
            // the dropdown's callback.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Only matters when there is an in-process provider and a known endpoint. The default cloud
    /// endpoint gets the default frontend base URL; any other endpoint passes null.
    /// </summary>
    private void UpdateAuthCallbackUrl()
    {
        if (_externalAuthProvider == null || _currentEndpoint == null)
            return;

        var frontendBaseUrl = _currentEndpoint.Id == Endpoint.ENDPOINT_DEAULT_CLOUD
            ? Endpoint.DEFAULT_FRONTEND_BASE_URL
            : null;

        _externalAuthProvider.SetCallbackBaseUrl(frontendBaseUrl);
    }
}
