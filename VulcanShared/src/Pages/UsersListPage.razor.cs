/*
 * Shows a page that lists user accounts, with a text filter, a refresh button, a license summary
 * and a context menu for each user. Initialize loads all users from the user manager, sorts them
 * by last name and then first name, and subscribes to global status events; Dispose removes that
 * subscription and disposes the debouncer. Typing in the filter or pressing refresh shows a
 * spinner and hands the text to a debouncer, whose callback re-reads and filters the full user
 * list and then clears the spinner. Clicking a row builds context menu data for that user and
 * shows a popover at the pointer, and the edit dialog reports changed users back so that one entry
 * is reloaded and the list is re-sorted.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Controls.Toolbar;
using WelreLio.Cloud.Core;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Controls;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Model;

namespace VulcanShared.Pages;

public partial class UsersListPage : VenusComponentBase, IDisposable
{
    #region Dependency Injection

    /// <summary>
    /// Injected services are assigned by the framework before Initialize runs, which is why the
    /// null-forgiving initializers are enough here.
    /// </summary>
    [Inject] private PageContainerLocator PageContainerLocator { get; set;  } = null!;
    [Inject] private EventBus EventBus { get; set; } = null!;
    [Inject] private VulcanInteractionManager InteractionManager { get; set; } = null!;
    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = null!;
    [Inject] private IUserManager UserManager { get; set; } = null!;
    [Inject] private ILocalizer Localizer { get; set; } = null!;
    [Inject] private VenusSession VenusSession { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;

    #endregion
    
    /// <summary>
    /// Captured from the filter input during rendering, so it only points at a real element after
    /// the first render.
    /// </summary>
    private ElementReference _filterInputElement;

    /// <summary>
    /// This reference, _menuPopover and _editUserDialog are set by component reference captures in
    /// BuildRenderTree, so they are null until the first render and every use goes through a
    /// null-conditional call.
    /// </summary>
    private LicenseInfoWidget? _licenseInfoWidget;
    private Popover? _menuPopover;
    private MenuData? _contextMenuData;

    private string QueryText { get; set; } = "";
    /// <summary>
    /// Holds the rows currently shown, already filtered and sorted. Sorting and querying replace
    /// the whole list, while UpdateUserAsync changes entries in place before re-sorting.
    /// </summary>
    private List<CommonUser> _users = new();
    
    /// <summary>
    /// Set when a query is queued and cleared when RunQueryAsync finishes; while it is true, a
    /// spinner is drawn next to the refresh button.
    /// </summary>
    private bool _showRefreshFeedback;
    
    /// <summary>
    /// Component to edit the selected user
    /// </summary>
    private EditUserDialog? _editUserDialog;

    /// <summary>
    /// The numbers passed to each builder call are Blazor sequence numbers used to diff renders, so
    /// they must stay fixed literals and not be computed. The fragments are built in this order:
    /// the context menu popover, the edit dialog, then the page container with its toolbar and
    /// list.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // With no account set, nothing is rendered, so none of the component references get
        // captured.
        if (ClientInfo.Account == null)
            return;

        __builder.OpenComponent<Popover>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenComponent<MenuListControl>(2);
            menuBuilder.AddComponentParameter(3, "MenuData", _contextMenuData);
            // Choosing a menu item only closes the popover through HandleContextCommandClicked.
            menuBuilder.AddComponentParameter(4, "OnMenuItemClickedAsync", (Func<string, Task>)HandleContextCommandClicked);
            menuBuilder.CloseComponent();
        }));
        __builder.AddComponentReferenceCapture(5, value => _menuPopover = (Popover)value);
        __builder.CloseComponent();

        __builder.OpenComponent<EditUserDialog>(6);
        // The dialog calls back with the id of a saved user, and UpdateUserAsync reloads just that
        // user.
        __builder.AddComponentParameter(7, "OnUserChangedAsync", (Func<Guid, Task>)UpdateUserAsync);
        __builder.AddComponentParameter(8, "AdminUserId", ClientInfo.UserId);
        __builder.AddComponentReferenceCapture(9, value => _editUserDialog = (EditUserDialog)value);
        __builder.CloseComponent();

        __builder.OpenComponent<PageContainer>(10);
        __builder.AddAttribute(11, "ToolbarFragment", (RenderFragment)(toolbarBuilder =>
        {
            toolbarBuilder.OpenComponent<TopToolbarTemplate>(12);
            toolbarBuilder.AddComponentParameter(13, "AdjustForSideBar", false);
            toolbarBuilder.AddComponentParameter(14, "PaddingClass", "px-3");
            toolbarBuilder.AddAttribute(15, "Left", (RenderFragment)(leftBuilder =>
            {
                leftBuilder.OpenElement(16, "div");
                leftBuilder.AddAttribute(17, "class", "flex place-items-center gap-2");
                leftBuilder.OpenComponent<CompactButton>(18);
                leftBuilder.AddComponentParameter(19, "FAIcon", "chevron-left");
                leftBuilder.AddComponentParameter(20, "Label", Localizer["Button.Close"]);
                leftBuilder.AddComponentParameter(21, "OnClickCallback", EventCallback.Factory.Create(this, Close));
                leftBuilder.AddComponentParameter(22, "XPadding", 0.25);
                leftBuilder.AddComponentParameter(23, "YPadding", 0.0);
                leftBuilder.CloseComponent();
                leftBuilder.OpenElement(24, "div");
                leftBuilder.AddAttribute(25, "class", "font-bold");
                leftBuilder.AddContent(26, Localizer["UsersListPage.Users"]);
                leftBuilder.CloseElement();
                leftBuilder.CloseElement();
            }));
            toolbarBuilder.AddAttribute(27, "Center", (RenderFragment)(centerBuilder =>
            {
                centerBuilder.OpenElement(28, "div");
                centerBuilder.AddAttribute(29, "class", "flex place-items-center gap-2");
                centerBuilder.OpenElement(30, "input");
                centerBuilder.AddAttribute(31, "id", "filter-brains-input");
                centerBuilder.AddAttribute(32, "class", "opacity-100 max-w-40 text-input flex-shrink-0 w-40 transition-all duration-300 ease-out");
                centerBuilder.AddAttribute(33, "type", "text");
                centerBuilder.AddAttribute(34, "autocomplete", "off");
                centerBuilder.AddAttribute(35, "placeholder", Localizer["UsersListPage.FilterUsers"]);
                centerBuilder.AddAttribute(36, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
                centerBuilder.AddAttribute(37, "value", BindConverter.FormatValue(QueryText));
                // Updates QueryText on every keystroke and queues a debounced query.
                // SetUpdatesAttributeName tells Blazor that this event changes the value
                // attribute, so re-renders do not overwrite what the user typed.
                centerBuilder.AddAttribute(38, "oninput", EventCallback.Factory.CreateBinder(this, value =>
                {
                    QueryText = value;
                    OnQueryTextChanged();
                }, QueryText));
                centerBuilder.SetUpdatesAttributeName("value");
                centerBuilder.AddElementReferenceCapture(39, value => _filterInputElement = value);
                centerBuilder.CloseElement();
                centerBuilder.OpenComponent<CompactButton>(40);
                centerBuilder.AddComponentParameter(41, "FAIcon", "add");
                centerBuilder.AddComponentParameter(42, "Label", Localizer["UsersListPage.NewUser"]);
                centerBuilder.AddComponentParameter(43, "ShowOutline", false);
                centerBuilder.AddComponentParameter(44, "ShowLabel", true);
                centerBuilder.AddComponentParameter(45, "OnClickCallback", EventCallback.Factory.Create(this, CreateUser));
                centerBuilder.CloseComponent();
                centerBuilder.CloseElement();
            }));
            toolbarBuilder.AddAttribute(46, "Right", (RenderFragment)(rightBuilder =>
            {
                rightBuilder.OpenElement(47, "div");
                rightBuilder.AddAttribute(48, "class", "flex place-items-center gap-2");
                rightBuilder.OpenComponent<AccountMenu>(49);
                rightBuilder.CloseComponent();
                rightBuilder.CloseElement();
            }));
            toolbarBuilder.CloseComponent();
        }));
        __builder.AddAttribute(50, "PageFragment", (RenderFragment)(pageBuilder =>
        {
            pageBuilder.OpenComponent<LicenseInfoWidget>(51);
            pageBuilder.AddComponentReferenceCapture(52, value => _licenseInfoWidget = (LicenseInfoWidget)value);
            pageBuilder.CloseComponent();

            pageBuilder.OpenElement(53, "div");
            pageBuilder.AddAttribute(54, "class", "flex flex-row items-center gap-4");
            pageBuilder.OpenElement(55, "div");
            pageBuilder.AddAttribute(56, "class", "w-fit");
            pageBuilder.OpenComponent<CompactButton>(57);
            pageBuilder.AddComponentParameter(58, "Label", Localizer["SessionsDialog.Refresh"]);
            pageBuilder.AddComponentParameter(59, "FAIcon", "refresh");
            // Refresh reuses the filter path, so it re-runs the query with the current text
            // instead of clearing the filter.
            pageBuilder.AddComponentParameter(60, "OnClickCallback", EventCallback.Factory.Create(this, OnQueryTextChanged));
            pageBuilder.AddComponentParameter(61, "ShowLabel", true);
            pageBuilder.AddComponentParameter(62, "ShowOutline", true);
            pageBuilder.CloseComponent();
            pageBuilder.CloseElement();
            if (_showRefreshFeedback)
            {
                pageBuilder.OpenComponent<Spinner>(63);
                pageBuilder.AddComponentParameter(64, "Size", "20px");
                pageBuilder.AddComponentParameter(65, "ContainerSize", "20px");
                pageBuilder.CloseComponent();
            }
            pageBuilder.CloseElement();

            pageBuilder.OpenElement(66, "div");
            pageBuilder.AddAttribute(67, "class", "flex flex-col gap-4");
            pageBuilder.OpenComponent<Virtualize<CommonUser>>(68);
            // Virtualize renders only the visible rows of _users. When the list is replaced, the
            // new reference reaches it on the next render.
            pageBuilder.AddComponentParameter(69, "Items", _users);
            pageBuilder.AddComponentParameter(70, "ChildContent", (RenderFragment<CommonUser>)(user => userBuilder =>
            {
                userBuilder.OpenElement(71, "div");
                // Disabled users stay listed but are drawn at a quarter opacity.
                userBuilder.AddAttribute(72, "class", $"flex flex-row p-4 gap-2 rounded-xl shadowed-box {(!user.IsEnabled ? "opacity-25" : "")} cursor-pointer");
                userBuilder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async (evt) => await UserClickedAsync(evt, user)));
                // A right click opens the same menu as a left click, and the prevent-default
                // attribute below keeps the browser's own context menu from appearing.
                userBuilder.AddAttribute(74, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, async (evt) => await UserClickedAsync(evt, user)));
                userBuilder.AddEventPreventDefaultAttribute(75, "oncontextmenu", true);

                userBuilder.OpenElement(76, "div");
                userBuilder.AddAttribute(77, "class", "w-[50px] pt-2");
                userBuilder.OpenComponent<AccountIcon>(78);
                userBuilder.AddComponentParameter(79, "EmailAddress", user.EmailAddress);
                userBuilder.AddComponentParameter(80, "FirstName", user.FirstName);
                userBuilder.AddComponentParameter(81, "LastName", user.LastName);
                userBuilder.AddComponentParameter(82, "DisableHover", true);
                userBuilder.AddComponentParameter(83, "Size", AccountIcon.AccountIconSize.Large);
                userBuilder.CloseComponent();
                userBuilder.CloseElement();

                userBuilder.OpenElement(84, "div");
                userBuilder.AddAttribute(85, "class", "flex flex-col flex-grow w-[calc(100%-150px)]");
                userBuilder.OpenElement(86, "div");
                userBuilder.OpenElement(87, "b");
                userBuilder.AddContent(88, user.FirstName);
                userBuilder.AddContent(89, " ");
                userBuilder.AddContent(90, user.LastName);
                userBuilder.CloseElement();
                userBuilder.AddContent(91, " (");
                userBuilder.AddContent(92, user.Username);
                userBuilder.AddContent(93, ")");
                userBuilder.CloseElement();
                userBuilder.OpenElement(94, "div");
                userBuilder.AddAttribute(95, "class", "text-sm");
                userBuilder.AddContent(96, user.EmailAddress);
                userBuilder.CloseElement();
                userBuilder.CloseElement();

                userBuilder.OpenElement(97, "div");
                userBuilder.AddAttribute(98, "class", "w-[100px] text-right");
                userBuilder.OpenElement(99, "div");
                userBuilder.AddContent(100, GetUserTypeString(user.UserType, user.AccountType));
                userBuilder.CloseElement();
                userBuilder.OpenElement(101, "div");
                userBuilder.AddAttribute(102, "class", "text-sm");
                userBuilder.AddContent(103, user.IsNamed ? "Named" : "Concurrent");
                userBuilder.CloseElement();
                userBuilder.CloseElement();

                userBuilder.CloseElement();
            }));
            pageBuilder.CloseComponent();
            pageBuilder.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Created in Initialize with RunQueryAsync as its work callback. OnQueryTextChanged feeds it
    /// under the single DEBOUNCER_KEY.
    /// </summary>
    private Debouncer<string>? _debouncer;

    protected override void Initialize()
    {
        // Sorting here only orders the list, because the license widget reference does not exist
        // until the first render.
        _users = UserManager.GetAllUsers();

        _debouncer = new Debouncer<string>(500, 
            RunQueryAsync,
            true);
        
        SortUsersAndUpdateLicenseInfo();

        // Dispose must pass this same method group: method-group delegates compare equal by target
        // and method, so the unsubscribe finds this subscription.
        EventBus.SubscribeToGlobalStatus(HandleGlobalStatusAsync);
    }

    async Task HandleGlobalStatusAsync(object? src, GlobalStatusEventArgs evt)
    {
        // A license change re-runs the current query, which re-sorts the list and calls Update on
        // the license widget.
        if (evt.Type == GlobalStatusEventArgs.EventType.LicenseInfoChanged)
        {
            await RunQueryAsync(QueryText);
        }
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // Runs after every render, not only the first, so the login check is repeated each time
        // the page redraws.
        ClientInfo.VerifyLoggedIn(NavigationManager, VenusSession);
    }

    /// <summary>
    /// JavaScript calls this by its method name, so renaming it breaks the shortcut binding. It
    /// moves keyboard focus to the filter input.
    /// </summary>
    [JSInvokable]
    [Obfuscation(Exclude = true)]
    public void StartFilteringFromShortcut()
    {
		_filterInputElement.FocusAsync();
        StateHasChanged();
    }

    private Task Close()
    {
        // Navigates to the application root and leaves any filter state behind.
        NavigationManager.NavigateTo("/");
        return Task.CompletedTask;
    }

    private Task HandleContextCommandClicked(string commandId)
    {
        _menuPopover?.Hide();

        return Task.CompletedTask;
    }

    private async Task UserClickedAsync(MouseEventArgs evt, CommonUser user)
    {
        // Makes the clicked user the subject of the interaction manager before the menu is built,
        // so the menu data and later commands refer to this user.
        InteractionManager.Initialize(null, null, null, null, null, null, null, this, user);

        _contextMenuData = VulcanCommandManager.GetMenuData("UsersListContextMenu", InteractionManager);

        // Forces a render first so the popover's MenuListControl receives the new _contextMenuData
        // before it is shown at the click coordinates.
        await base.ForceRenderAsync();

        _menuPopover?.Show(evt.ClientX, evt.ClientY);
    }

    /// <summary>
    /// Admin wins over account type: an admin with a ReadOnly account shows the localized admin
    /// label. Otherwise the account type picks the label, and an unlisted value such as 7 shows
    /// "Unknown (7)".
    /// </summary>
    public string GetUserTypeString(UserType userType, AccountType accountType)
    {
        return userType == UserType.Admin
            ? Localizer["UsersListPage.Admin"]
            : accountType switch
            {
                AccountType.ReadOnly => Localizer["UsersListPage.ReadOnly"],
                AccountType.TeamBrain => Localizer["UsersListPage.ReadWrite"],
                AccountType.Free => "Free (Error)",
                AccountType.Pro => "Pro (Error)",
                _ => $"Unknown ({(int)accountType})"
            };
    }

    /// <summary>
    /// Opens the shared dialog in edit mode for an existing user. The first argument false marks it
    /// as not new.
    /// </summary>
    public void EditUser(CommonUser user)
    {
        _editUserDialog?.Show(false, user);
    }

    public Task CreateUser()
    {
        // Opens the same dialog in create mode with no user. On save, its callback reaches
        // UpdateUserAsync, which appends the new user.
        _editUserDialog?.Show(true, null);
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// After updating a user, reload it to update the list of users
    /// </summary>
    public async Task UpdateUserAsync(Guid userId)
    {
        // The index is looked up before the await, so it reflects the list as it was when the
        // callback arrived.
        var index = _users.FindIndex(u => u.Id == userId);

        var user = await UserManager.GetUserByIdAsync(userId);

        if (user == null)
        {
            // When the reload finds no user, an alert is shown and the list is left unchanged.
            VenusSession.DisplayAlert($"UpdateUser failed to find user {userId}.");
            return;
        }
        
        if (index != -1)
        {
            _users[index] = user;
        }
        else
        {
            // A user missing from the current list, such as a newly created one, is appended even
            // while a filter is active, until the next query rebuilds the list.
            _users.Add(user);
        }
            
        SortUsersAndUpdateLicenseInfo();
        
        StateHasChanged();
    }

    private void SortUsersAndUpdateLicenseInfo()
    {
        // Sorts by last name and then first name into a new list, so "Smith, Anna" comes before
        // "Smith, Ben" and both come after "Jones, Zoe".
        _users = _users.OrderBy(u => u.LastName).ThenBy(u => u.FirstName).ToList();
        // Each time the list is re-sorted, the license widget is refreshed too, so it is updated
        // after every query and every user change.
        _licenseInfoWidget?.Update();
    }

    private void OnQueryTextChanged()
    {
        // The spinner is shown at once, and StateHasChanged is marshalled through InvokeAsync
        // without being awaited, so the keystroke handler returns while the query waits in the
        // debouncer.
        _showRefreshFeedback = true;
        InvokeAsync(StateHasChanged);
        _debouncer?.AddWork(DEBOUNCER_KEY, QueryText);
    }

    private const string DEBOUNCER_KEY = "UsersListPageQuery";
    
    private async Task RunQueryAsync(string query)
    {
        // Filtering reads the current QueryText, which is the latest typed text when the callback
        // runs. An empty filter reloads every user.
        if (string.IsNullOrEmpty(QueryText))
        {
            _users = UserManager.GetAllUsers();
        }
        else
        {
            // Case-insensitive substring match on first name, last name, username or email. For
            // example, "mi" matches a last name "Smith" and an email starting "mia@".
            _users = UserManager.GetAllUsers().Where(
                u => u.FirstName.Contains(QueryText, StringComparison.OrdinalIgnoreCase) ||
                     u.LastName.Contains(QueryText, StringComparison.OrdinalIgnoreCase) ||
                     u.Username.Contains(QueryText, StringComparison.OrdinalIgnoreCase) ||
                     u.EmailAddress.Contains(QueryText, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        
        SortUsersAndUpdateLicenseInfo();
        
        _showRefreshFeedback = false;
        // InvokeAsync runs the render request on the component's dispatcher, whichever thread
        // completes the query.
        await InvokeAsync(StateHasChanged);
    }
    
    /// <summary>
    /// On dispose, remove the bindings to the event bus
    /// </summary>
    public void Dispose()
    {
        // Disposing the debouncer first stops queued queries before the event subscription is
        // removed.
        _debouncer?.Dispose();
        EventBus.UnsubscribeFromGlobalStatus(HandleGlobalStatusAsync);
    }
}
