/*
 * Renders the toolbar account icon in one of two ways. When the backend is multi-circuit and a
 * circuit message bus is registered, it is a plain clickable div whose clicks are published on
 * that bus. Otherwise it is a dropdown MenuControl listing the command manager's "AccountMenu"
 * entries. Initialize resolves the optional circuit services, loads the menu data and picks the
 * client info whose notification and account-changed events trigger re-renders, and Dispose undoes
 * those subscriptions and disposes the menu data. Opening the dropdown refreshes the account from
 * the server in the background.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Cloud.Core;
using WelreLio.Core;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Model;
using VulcanShared.Commands;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Controls;

public class AccountMenu : VenusComponentBase, IDisposable
{
    /// <summary>
    /// Cascaded from an ancestor and may be null; the account and the event source then come from
    /// the injected ClientInfo instead.
    /// </summary>
    [CascadingParameter] public IInteractionContext InteractionContext { get; set; }
    [CascadingParameter] public IPageContext PageContext { get; set; }

    [Parameter] public bool IgnoreClick { get; set; }
    [Parameter] public bool IsLarge { get; set; }
    [Parameter] public bool HideNotfications { get; set; }


    [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; }
    [Inject] private EventBus EventBus { get; set; }
    [Inject] private VenusJS VenusJS { get; set; }
    [Inject] private IServiceProvider ServiceProvider { get; set; }
    [Inject] private IUserManager UserManager { get; set; }
    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; }
    [Inject] private ILocalizer Localizer { get; set; }
    [Inject] private VulcanInteractionManager InteractionManager { get; set; }
    [Inject] private VulcanClientInfo ClientInfo { get; set; }
    [Inject] private NavigationManager NavigationManager { get; set; }
    
    /// <summary>
    /// Captured during rendering of the dropdown branch, so it stays null while the multi-circuit
    /// div is rendered.
    /// </summary>
    private MenuControl _menuControl;
    /// <summary>
    /// Resolved with GetService in Initialize and may be null; a null bus sends BuildRenderTree and
    /// LoginAsync down their single-window branches.
    /// </summary>
    private ICircuitMessageBus _circuitMessageBus;
    private ICircuitContext _circuitContext;
    private const string AccountMenuButtonId = "account-menu-button";

    
    /// <summary>
    /// Kept so that Dispose unsubscribes from the same instance that Initialize subscribed to.
    /// </summary>
    private VulcanClientInfo _clientInfo;
    
    private MenuData _accountMenuData;

    private WelreLio.Client.Model.Account Account =>
        InteractionContext != null ? InteractionContext.ClientInfo.Account : ClientInfo.Account;

    private bool ShouldShowLoginButton
    {
        get
        {
            var url = new Uri(NavigationManager.Uri);
            // Compares only the path, so query strings do not matter; "/login" and "/login/" are
            // both listed because the comparison is exact.
            return url.AbsolutePath != "/login" && url.AbsolutePath != "/login/" && url.AbsolutePath != "/" && url.AbsolutePath != "/create-account";
        }
    }
    
    private string HintText
    {
        get
        {
            // A null hint is passed to HintDecorator whenever no account is known.
            if (Account == null)
            {
                return null;
            }

            return $"{Localizer["AccountDialog.LoggedInAs", 0]} {Account.FullName}";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The mode check runs on every render, and in this branch the return means no MenuControl
        // is built and _menuControl is never captured.
        if (BackendPlatformInfo.IsMultiCircuit && _circuitMessageBus != null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", AccountMenuButtonId);
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClickAsync));
            builder.AddContent(3, HintedAccountIcon);
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<MenuControl>(4);
        builder.AddComponentParameter(5, "ButtonAnchorPoint", AnchorPoint.BottomLeft);
        builder.AddComponentParameter(6, "MenuAnchorPoint", AnchorPoint.TopLeft);
        builder.AddComponentParameter(7, "IgnoreClick", IgnoreClick);
        builder.AddComponentParameter(8, "OnMenuOpenedCallback", EventCallback.Factory.Create<bool>(this, HandleMenuOpened));
        builder.AddAttribute(9, "ButtonFragment", HintedAccountIcon);
        // The list is built inside the menu fragment, so it is rendered only as part of the
        // MenuControl.
        builder.AddAttribute(10, "MenuFragment", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenComponent<MenuListControl>(0);
            menuBuilder.AddComponentParameter(1, "MenuData", _accountMenuData);
            menuBuilder.AddComponentParameter(2, "OnMenuItemClickedAsync", (Func<string, Task>)HideMenu);
            menuBuilder.AddComponentParameter(3, "GetCustomRenderFragmentFunc", (Func<string, RenderFragment>)GetCustomRenderFragment);
            menuBuilder.CloseComponent();
        }));
        // Lets HideMenu and LoginAsync close the dropdown from code.
        builder.AddComponentReferenceCapture(11, value => _menuControl = (MenuControl)value);
        builder.CloseComponent();
    }

    private RenderFragment HintedAccountIcon => builder =>
    {
        builder.OpenComponent<HintDecorator>(0);
        builder.AddComponentParameter(1, "Text", HintText);
        builder.AddComponentParameter(2, "ShowBelow", true);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(iconBuilder =>
        {
            iconBuilder.OpenComponent<AccountIcon>(0);
            // Name and email fields are read from the injected ClientInfo, while the hint text
            // uses Account, which may come from the interaction context.
            iconBuilder.AddComponentParameter(1, "Size", IsLarge ? AccountIcon.AccountIconSize.Large : AccountIcon.AccountIconSize.Medium);
            iconBuilder.AddComponentParameter(2, "HideNotifications", HideNotfications);
            iconBuilder.AddComponentParameter(3, "FirstName", ClientInfo.Account?.FirstName);
            iconBuilder.AddComponentParameter(4, "LastName", ClientInfo.Account?.LastName);
            iconBuilder.AddComponentParameter(5, "EmailAddress", ClientInfo.Account?.EmailAddress);
            iconBuilder.AddComponentParameter(6, "UnreadNotificationsCount", ClientInfo.UnreadStandardNotificationsCount);
            iconBuilder.AddComponentParameter(7, "HasUnreadLowPriorityNotifications", ClientInfo.HasUnreadLowPriorityNotifications);
            iconBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    };

    protected override void Initialize()
    {
        _circuitMessageBus = ServiceProvider.GetService<ICircuitMessageBus>();
        _circuitContext = ServiceProvider.GetService<ICircuitContext>();
        _accountMenuData = VulcanCommandManager.GetMenuData("AccountMenu", InteractionManager);
        // The same choice as Account makes, fixed once here so the subscriptions and Dispose
        // agree.
        _clientInfo = InteractionContext == null ? ClientInfo : InteractionContext.ClientInfo;
        _clientInfo.NotificationsChanged += NotificationsChangedHandler;
        // Account changes for this client id only lead to a re-render through
        // AccountChangedHandlerAsync.
        EventBus.SubscribeToAccountChanged(_clientInfo.ClientId, AccountChangedHandlerAsync);
    }

    private async Task HandleClickAsync(MouseEventArgs e)
    {
        if (!BackendPlatformInfo.IsMultiCircuit || _circuitMessageBus == null)
            return;

        // The element id and the click's ClientX are passed to the JS helper, which returns the x
        // value placed in the message.
        var rightX = await VenusJS.GetElementRightByIdAsync(AccountMenuButtonId, e.ClientX);
        // In the $$ raw string, double braces are interpolation holes and single braces are
        // literal JSON; for example, 312.5 yields {"x":312.5,"y":0}. InvariantCulture keeps a
        // decimal point even under locales that would write a comma.
        var payload = $$"""{"x":{{rightX.ToString(System.Globalization.CultureInfo.InvariantCulture)}},"y":0}""";
        // Falls back to window id 0 when no circuit context is registered.
        _circuitMessageBus.Publish("toolbar-click:account", payload, _circuitContext?.WindowId ?? 0, CircuitMessageSource.MainWindow);
    }

    private void HandleMenuOpened(bool isOpen)
    {
        if (Account == null)
        {
            return;
        }
        // Fire-and-forget so the menu opens without waiting; InvokeAsync brings StateHasChanged
        // back onto the renderer's context after the server call finishes on the thread pool.
        Task.Run(async () =>
        {
            await UserManager.RefreshAccountInfoFromServerAsync(Account.UserId, false);
            await InvokeAsync(StateHasChanged);
        }).EnableExceptionLogging();
        
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            // Runs once, after the first render, so PageContext has been cascaded by then.
            var user = UserManager.GetUserById(ClientInfo.UserId);
            InteractionManager.Initialize(PageContext,
                user: user);
        }
    }

    private async Task LoginAsync()
    {
        _menuControl?.HideMenu();
        var url = new Uri(NavigationManager.Uri);
        if (BackendPlatformInfo.IsMultiCircuit && _circuitMessageBus != null)
        {
            // The returnUrl keeps the current path and query, escaped; for example /docs?id=5
            // becomes /login?returnUrl=%2Fdocs%3Fid%3D5.
            var path = $"/login?returnUrl={Uri.EscapeDataString(url.PathAndQuery)}";
            _circuitMessageBus.Publish("toolbar-click:navigate", path, _circuitContext?.WindowId ?? 0, CircuitMessageSource.MainWindow);
        }
        else
        {
            // In single-window mode the same escaped returnUrl is sent to the root path through
            // the interaction manager.
            var navigateUrl = $"/?returnUrl={Uri.EscapeDataString(url.PathAndQuery)}";
            await InteractionManager.HandleNavigateToBrainAsync(new NavigateToBrainEventArgs(navigateUrl, true,
                false,
                false));
        }
    }

    private Task HideMenu(string commandId)
    {
        // The command id is not used; this expects the dropdown branch to have captured
        // _menuControl.
        _menuControl.HideMenu();
        return Task.CompletedTask;
    }

   
    
    private RenderFragment GetCustomRenderFragment(string id)
    {
        // This is the only custom fragment id handled, and any other id throws.
        if (id == "AccountInfoCustomRenderFragment")
        {
            return AccountInfoCustomRenderFragment;
        }
        throw new Exception($"Unexpected id: {id}");
    }
    
    public RenderFragment AccountInfoCustomRenderFragment => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ml-2");
        builder.OpenComponent<AccountInfoWidget>(2);
        builder.AddComponentParameter(3, "Account", Account);
        // The widget's click closes the dropdown through the same path used by menu items.
        builder.AddComponentParameter(4, "OnClick", (Action)(() => HideMenu(null)));
        builder.CloseComponent();
        builder.CloseElement();
    };

    public void Dispose()
    {
        // Null only if Initialize never ran, and then nothing was subscribed.
        if (_clientInfo != null)
        {
            _clientInfo.NotificationsChanged -= NotificationsChangedHandler;
            EventBus.UnsubscribeFromAccountChanged(_clientInfo.ClientId, AccountChangedHandlerAsync);
        }
        _accountMenuData?.Dispose();
    }

    private void NotificationsChangedHandler(object sender, EventArgs e)
    {
        // Not awaited; the handler may run off the renderer's context, so the re-render is queued
        // through InvokeAsync.
        InvokeAsync(StateHasChanged);
    }
    
    private Task AccountChangedHandlerAsync(object sender, AccountChangedEventArgs e)
    {
        InvokeAsync(StateHasChanged);
        return Task.CompletedTask;
    }
}
