using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using WelreLio.Cloud.Core;
using WelreLio.Core;
using WelreLio.Core.Model;
using Venus;
using Venus.CommandManager;
using Venus.Services;
using WelreLio.Client;
using WelreLio.Core.Response;
using VulcanShared.Control;
using VulcanShared.Controls;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Model;
using VulcanShared.Services;
using Attachment = WelreLio.Core.Model.Attachment;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace VulcanShared.Pages;

/// <summary>
/// An a component and controller that allows user to interact with a thought.
/// </summary>
public class VulcanInteractionManager : InteractionManager
{
    private static readonly ILogger logger =
        LogManager.GetLogger("VulcanShared.Pages.VulcanInteractionManager");

    private readonly VulcanClientInfo _clientInfo;

    private PageContainer? _pageContainerInternal;

    private readonly ShortUseBrainContextCache _shortUseBrainContextCache;

    public HttpContextHelper HttpContextHelper { get; }

    public BrainProvider BrainProvider { get; }

    public UserMetaDataManager UserMetaDataManager { get; }

    public IDependencyResolver DependencyResolver { get; }

    public FileDownloadManager FileDownloadManager { get; }

    public CloudConfiguration CloudConfiguration { get; }

    public VulcanConfiguration VulcanConfiguration { get; }

    public PageContainerLocator PageContainerLocator { get; }

    public TabState TabState { get; }

    public BackendPlatformInfo BackendPlatformInfo { get; }

    public VulcanJS VulcanJS { get; }

    public VenusJS VenusJS { get; }

    /// <summary>
    /// access to the global focusManager representing the current focused thought, zone, calendarPopup, or whatever focusable
    /// item that was last selected by the user
    /// </summary>
    public FocusManager FocusManager { get; }

    /// <summary>
    /// Deku bridge for invoking native MAUI methods (null in web/desktop).
    /// </summary>
    public IDekuBridge? DekuBridge { get; }

    /// <summary>
    /// Active item or context from which a command might have been executed.
    /// </summary>
    public IAttachmentSource? ActionItem { get; set; }

    /// <summary>
    /// Topological root Id of the Item Tree item passed in with the graph action event
    /// </summary>
    public Guid? ActionTopologicalRootId { get; set; }

    /// <summary>
    /// For circuit-nav mode
    /// </summary>
    public string? ActionZoneRelation { get; set; }

    /// <summary>
    /// Brain which the items being acted on belong to.
    /// </summary>
    public ExtendedBrainInfo? ActionBrain { get; set; }

    public IInteractionContext? InteractionContext { get; private set; }

    public IPageContext? PageContext { get; private set; }

    /// <summary>
    /// Use only when welrelio context override is not Subscribed. 
    /// </summary>
    private BrainContext? BrainContextOverride { get; set; }

    public BrainsListPage? BrainsListPage => PageContext as BrainsListPage;

    /// <summary>
    /// Falls back from the page context's container to the locator's current one, and only then to
    /// the container passed to Initialize.
    /// </summary>
    public PageContainer? PageContainer => PageContext?.PageContainer ?? PageContainerLocator.Current ?? _pageContainerInternal;
    
    public GeneralBrainDialogs? GeneralBrainDialogs => PageContext?.GeneralBrainDialogs;

    public ActiveBrainDialogs? ActiveBrainDialogs => PageContext?.ActiveBrainDialogs;

    public AttachmentOpener? AttachmentOpener => GeneralBrainDialogs?.AttachmentOpener;

    public Attachment? Attachment { get; private set; }

    public HashSet<Guid> AttachmentIds { get; private set; }

    public UsersListPage? UsersListPage { get; set; }

    public CommonUser? User { get; set; }

    public bool IsCommandExecutedFromKeyboardShortcut { get; set; }

    public CalendarEvent? CalendarEvent { get; private set; }
    
    public DateTime? SelectedDate { get; private set; }

    #region Item Node Nav States
    public IAttachmentSource? HoverItem => InteractionContext?.NavState?.HoverItem;

    public IAttachmentSource? KeyboardNavItem => InteractionContext?.NavState?.KeyboardNavItem;

    public IAttachmentSource? FocusedItem => InteractionContext?.NavState?.FocusedItem;
    #endregion
    
    /// <summary>
    /// Before Initialize, or on pages that are not interaction contexts, the client info injected
    /// at construction is used.
    /// </summary>
    public VulcanClientInfo ClientInfo => InteractionContext?.ClientInfo ?? _clientInfo;

    /// <summary>
    /// Override this getter to access a BrainContext that is not from the InteractionContext or PopoutBrainContext
    /// </summary>
    public BrainContext? BrainContext => BrainContextOverride ?? InteractionContext?.BrainContext;

    public bool UpdateContentOnHoverOrKeyboardHighlight
    {
        get
        {
            //hide the content on hover if the device is mini mode.
            if (BackendPlatformInfo.IsDeku && VenusSession.IsIPhone)
            {
                return false;
            }
            return ClientInfo.UserSettings.UpdateContentOnHoverOrKeyboardHighlight;
        }
    }

    /// <summary>
    /// Unlike SelectedLinks, this does not guard against a null InteractionContext and will throw
    /// before Initialize or on pages without one.
    /// </summary>
    public List<Thought> SelectedThoughts => InteractionContext.GetSelectedThoughts();

    public List<Link> SelectedLinks => InteractionContext?.GetSelectedLinks() ?? new();

    public bool IsActionItemFromOpenBrain =>
        ActionItem != null && InteractionContext != null && ActionItem.BrainId == InteractionContext.BrainId;

    public VulcanInteractionManager(ILocalizer localizer, IJSRuntime jsRuntime, HttpContextHelper httpContextHelper,
        VenusSession venusSession, NavigationManager navigationManager, BrainProvider brainProvider,
        UserMetaDataManager userMetaDataManager, IDependencyResolver dependencyResolver,
        VulcanClientInfo clientInfo, TabState tabState,
        PageContainerLocator pageContainerLocator, FileDownloadManager fileDownloadManager,
        CloudConfiguration cloudConfiguration, VulcanConfiguration vulcanConfiguration,
        BackendPlatformInfo backendPlatformInfo,
        IServiceProvider serviceProvider,
        VenusJS venusJs,
        FocusManager focusManager,
        VulcanJS vulcanJs,
        CommandStatusHub commandStatusHub,
        ShortUseBrainContextCache shortUseBrainContextCache,
        IDekuBridge? dekuBridge = null)
        : base(localizer, jsRuntime, venusSession, navigationManager, serviceProvider, venusJs, commandStatusHub)
    {
        _clientInfo = clientInfo;
        _shortUseBrainContextCache = shortUseBrainContextCache;
        HttpContextHelper = httpContextHelper;
        BrainProvider = brainProvider;
        UserMetaDataManager = userMetaDataManager;
        DependencyResolver = dependencyResolver;
        FileDownloadManager = fileDownloadManager;
        CloudConfiguration = cloudConfiguration;
        VulcanConfiguration = vulcanConfiguration;
        PageContainerLocator = pageContainerLocator;
        TabState = tabState;
        BackendPlatformInfo = backendPlatformInfo;
        VenusJS = venusJs;
        VulcanJS = vulcanJs;
        FocusManager = focusManager;
        DekuBridge = dekuBridge;
    }
    
    public virtual void Initialize(IPageContext pageContext = null, IAttachmentSource? actionItem = null, ExtendedBrainInfo? actionBrain = null,
        PageContainer? pageContainer = null, Attachment? attachment = null,
        HashSet<Guid>? attachmentIds = null, BrainContext? brainContextOverride = null,
        UsersListPage? usersListPage = null, CommonUser? user = null,
        CalendarEvent? calendarEvent = null,
        DateTime? selectedDate = null,
        Guid? actionTopologicalRootId = null, string? actionZoneRelation = null)
    {
        IInteractionContext? interactionContext = pageContext as IInteractionContext;

        // When the page context is also an interaction context, the action brain must be that same
        // brain, or later brain lookups would mix two brains.
        if (interactionContext is not null && actionBrain is not null && interactionContext.BrainId != actionBrain.Id)
        {
            throw new InvalidOperationException(
                "InteractionContext.BrainId does not match ActionBrain.Id. If both are provided, their Brain Ids must match.");
        }
            
        _pageContainerInternal = pageContainer;
        ActionItem = actionItem;
        ActionTopologicalRootId = actionTopologicalRootId;
        ActionZoneRelation = actionZoneRelation;
        ActionBrain = actionBrain;
        PageContext = pageContext;
        InteractionContext = interactionContext;
        Attachment = attachment;
        // Never left null, so callers can test membership without a null check; an empty set means
        // no attachments were given.
        AttachmentIds = attachmentIds ?? new HashSet<Guid>();
        UsersListPage = usersListPage;
        User = user;
        CalendarEvent = calendarEvent;
        SelectedDate = selectedDate;
        BrainContextOverride = brainContextOverride;

        // Checked after BrainContextOverride is assigned, because BrainContext prefers the
        // override; an action item from another brain is accepted only when a matching override is
        // passed.
        if (actionItem is not null && actionItem.BrainId != BrainContext?.BrainId)
        {
            throw new Exception("ActionItem.BrainId does not match BrainContext.BrainId. A brainContextOverride is required.");
        }
    }
    
    /// <summary>
    /// Update welrelio setting on the database and applies it on welrelio context host
    /// </summary>
    /// <param name="key">name of the setting to save on the database</param>
    /// <param name="val">value of the setting to save on the database</param>
    /// <param name="alwaysOverride">overrides the setting of all other brain contexts. Use only when saving settings that must be uniform across all of a user's brain context or must be available to all brain members</param>
    public async Task SetBrainSettingAsync(BrainSettingKey key, string val, bool alwaysOverride = false)
    {
        var settingsToUpdate = new Dictionary<BrainSettingKey, string> { { key, val } };

        await SetBrainSettingsAsync(settingsToUpdate, alwaysOverride);
    }

    public async Task SetBrainSettingsAsync(Dictionary<BrainSettingKey, string?> settingsToUpdate, bool alwaysOverride = false)
    {
        // Brain settings need a brain; pages that are not interaction contexts cannot save them.
        if (InteractionContext == null)
        {
            throw new InvalidOperationException("InteractionContext is null. Cannot set brain settings.");
        }
        await InteractionContext.SetBrainSettingsAsync(settingsToUpdate, alwaysOverride);
    }
    
    public virtual async Task HandleNavigateToBrainAsync(NavigateToBrainEventArgs args)
    {
        if (PageContext != null)
        {
            await PageContext.OnNavigateToBrain.InvokeAsync(args);
        }
        else
        {
            logger.Error(LogMessage.Create("Error on Navigate to brain: No PageContext to handle navigation."));
        }
    }

    public override Dictionary<string, string> GetCommandShortcuts()
    {
        if (ClientInfo == null)
        {
            return new Dictionary<string, string>();
        }
        
        // Mobile builds show no shortcut hints, so an empty map is returned rather than bindings
        // that cannot be typed.
        if (BackendPlatformInfo.IsDekuMobile)
        {
            return new Dictionary<string, string>();
        }

        // A failure while reading bindings is logged and yields no shortcuts instead of breaking
        // the caller.
        try
        {
            var loadedInputBindings = ClientInfo.GetLoadedInputBindings();
            var result = new Dictionary<string, string>();
            
            foreach (var kvp in loadedInputBindings)
            {
                var commandName = kvp.Key;
                var bindings = kvp.Value;
                
                // Take first binding only
                if (bindings != null && bindings.Count > 0)
                {
                    // Only the first binding of each command is shown; commands whose bindings are
                    // empty or render as empty text are left out of the result.
                    var shortcutDisplay = GetDisplayStringFromInputBinding(bindings[0]);
                    if (!string.IsNullOrEmpty(shortcutDisplay))
                    {
                        result[commandName] = shortcutDisplay;
                    }
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create("GetCommandShortcuts: exception", ex));
            return new Dictionary<string, string>();
        }
    }

    // Builds shortcut string. ⌘, ⌃, ⌥, ⇧, F1, ⇧M. 
    private string GetDisplayStringFromInputBinding(KeyboardInputBinding keyboardBinding)
    {
        if (keyboardBinding == null)
        {
            return "";
        }

        var shortcutDisplay = "";
        
        // Modifier order is fixed as Command, Control, Option, Shift, each followed by the
        // separator, so Command+Shift+M renders as ⌘, separator, ⇧, separator, then the key.
        if (keyboardBinding.Modifiers.HasFlag(KeyboardKeyModifiers.Cmd))
        {
            shortcutDisplay += KeyboardInputBinding.COMMAND_KEY_SYMBOL + KeyboardInputBinding.SEPARATOR;
        }

        if (keyboardBinding.Modifiers.HasFlag(KeyboardKeyModifiers.Ctrl))
        {
            shortcutDisplay += KeyboardInputBinding.CONTROL_KEY_SYMBOL + KeyboardInputBinding.SEPARATOR;
        }

        if (keyboardBinding.Modifiers.HasFlag(KeyboardKeyModifiers.Alt))
        {
            shortcutDisplay += KeyboardInputBinding.OPTION_KEY_SYMBOL + KeyboardInputBinding.SEPARATOR;
        }

        if (keyboardBinding.Modifiers.HasFlag(KeyboardKeyModifiers.Shift))
        {
            shortcutDisplay += KeyboardInputBinding.SHIFT_KEY_SYMBOL + KeyboardInputBinding.SEPARATOR;
        }

        // Prepare the key part of the shortcut
        var keyShortcutDisplay = 
            (BackendPlatformInfo.IsMacOrIos && KeyboardKey.HasPrintableCharacter(keyboardBinding.Key) ) 
                ? $"{keyboardBinding.Key.MacMenuCharacter}" : keyboardBinding.Key.ConfigurationString;
        
        shortcutDisplay += keyShortcutDisplay;
        
        return shortcutDisplay;
    }

    /// <summary>
    /// Returns a dictionary of Thoughts based on Ids in User.RecentThoughts, with each thought mapped to its
    /// asosciated brain name. Thoughts from brains that cannot be accessed by the current user are left out.
    /// This also throws out the current active thought.
    /// </summary>
    public async Task<Dictionary<Thought, string>> GetRecentThoughtsFromIdsAsync(IInteractionContext interactionContext, bool excludeActiveThought = true, bool excludeThoughtsFromOtherBrains = false)
    {
        Dictionary<Thought, string> recentThoughts = new Dictionary<Thought, string>();

        List<RecentThoughtInfo> recentThoughtInfos = interactionContext.ClientInfo.GetRecentThoughts();

        // The active thought is removed by id so the list does not offer the thought already open.
        if (excludeActiveThought)
        {
            var activeThought = recentThoughtInfos.FirstOrDefault(t => t.Id == interactionContext.BrainContext.ActiveThought.Id);
            if (activeThought != null)
            {
                recentThoughtInfos.Remove(activeThought);
            }
        }

        // The user's meta home thought is always dropped, whatever the flags.
        var metaHomeThoughtId = UserMetaBrainHelper.GetMetaHomeThoughtId(interactionContext.ClientInfo.UserId);
        var metaHomeThought = recentThoughtInfos.FirstOrDefault(t => t.Id == metaHomeThoughtId);
        if (metaHomeThought != null)
        {
            recentThoughtInfos.Remove(metaHomeThought);
        }

        // Group the thought infos by brain ID
        var thoughtsByBrainId = recentThoughtInfos.GroupBy(thought => thought.BrainId)
            .ToDictionary(group => group.Key, group => group.ToList());

        // fetch newest thought info's that were modified outside of our context.
        // All thought info's that belong to our current brain can be fetched from our BrainContext,
        // which might have a more up to date "modified on" then whatever was loaded into the recent thoughts

        List<Thought> unorderedThoughts = new();
        Dictionary<Guid, string> brainNames = new();

        // Thoughts are fetched per brain so each brain's own context applies its forgotten and
        // private visibility rules; thoughts it filters out simply drop from the result.
        foreach (var brainId in thoughtsByBrainId.Keys)
        {
            //if its from the active brain
            if (brainId == interactionContext.BrainContext.Brain.Id)
            {
                var includeForgottenThoughts = interactionContext.BrainContext.IncludeForgottenThoughts;
                var shouldHidePrivateThoughts = interactionContext.BrainContext.ShouldHidePrivateThoughts;
                var ids = thoughtsByBrainId[brainId].Select(t => t.Id);

                ThoughtListResponse? response = await interactionContext.BrainContext.GetThoughtsAsync(ids, includeForgottenThoughts, shouldHidePrivateThoughts);

                if (response.IsSuccess())
                {
                    // Apply all the inherited properies
                    foreach (Thought thought in response.Thoughts)
                    {
                        // Type inheritance is applied with the owning brain's type tree; thoughts
                        // from another brain must use that brain's tree.
                        interactionContext.BrainContext.BrainGraph.ThoughtTypeTree.ApplyInheritance(thought);
                        unorderedThoughts.Add(thought);
                    }
                    
                    // Add welrelio name (this is already inside cache)
                    brainNames[brainId] = interactionContext.BrainContext.Brain.Name;
                }

            }
            else if(!excludeThoughtsFromOtherBrains)
            {
                // Declared outside the try so the finally can release it; release is also called
                // with null when no context was obtained, including on the continue path.
                BrainContext? tempBrainContext = null;
                try
                {
                    tempBrainContext = await _shortUseBrainContextCache.TryGetBrainContextAsync(
                        brainId,
                        interactionContext.ClientInfo.UserId);

                    if (tempBrainContext != null)
                    {
                        var includeForgottenThoughts = tempBrainContext.IncludeForgottenThoughts;
                        var shouldHidePrivateThoughts = tempBrainContext.ShouldHidePrivateThoughts;
                        var ids = thoughtsByBrainId[brainId].Select(t => t.Id);

                        var response = await tempBrainContext.GetThoughtsAsync(ids, includeForgottenThoughts, shouldHidePrivateThoughts);

                        if (response.IsSuccess())
                        {
                            // Apply all the inherited properies
                            foreach (Thought thought in response.Thoughts)
                            {
                                tempBrainContext.BrainGraph.ThoughtTypeTree.ApplyInheritance(thought);
                                unorderedThoughts.Add(thought);
                            }

                            // Add welrelio name (this is already inside cache)
                            brainNames[brainId] = tempBrainContext.Brain.Name;
                        }
                    }
                    else
                    {
                        continue;
                    }
                }
                finally
                {
                    await _shortUseBrainContextCache.ReleaseBrainContextAsync(tempBrainContext);
                }
            }
        }

        // Iterating the recent list, not the fetched thoughts, keeps the recent order; thoughts
        // that were not returned are skipped.
        foreach (var thoughtInfo in recentThoughtInfos)
        {
            // should use fetched thought from welrelio context if user is viewing recently modified data
            var recentThought = unorderedThoughts.SingleOrDefault(t => t.Id == thoughtInfo.Id);

            if (recentThought == null) continue;

            // Add throws on a duplicate thought key; the name lookup cannot miss, since a thought
            // is present only if its brain's fetch succeeded.
            recentThoughts.Add(recentThought, brainNames[recentThought.BrainId]);
        }

        return recentThoughts;
    }
}
