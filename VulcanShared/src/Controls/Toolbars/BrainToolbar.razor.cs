/*
 * Renders the brain toolbar as a Blazor component in two parts. The first is a
 * ToolbarRenderFragmentProvider, whose captured reference supplies search controls, popups and
 * per-command button fragments. The second is a TopToolbarTemplate whose center holds the account
 * toolbar, shown only outside embed mode, and a MenuToolbar built from _menuData. Menu data is
 * loaded during InitializeAsync and rebuilt when the toolbar or AI-script configuration changes or
 * the session finishes setup, and each rebuild disposes the previous MenuData. While the provider
 * reports an active search, the shared opacity class fades the toolbar items out, and Dispose
 * detaches every event handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;
using Venus.Controls.Toolbar;
using Venus;
using System.Security.Cryptography;
using Venus.Controls.Menu;
using Venus.Controls;
using VulcanShared.Services;

namespace VulcanShared.Controls.Toolbars
{

    /// <summary>
    /// Hosts the top toolbar together with a shared ToolbarRenderFragmentProvider.
    /// </summary>
    public class BrainToolbar : VenusComponentBase, IDisposable
    {
        /// <summary>
        /// Used only to warn when a menu item id resolves to no render fragment.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.Toolbars.BrainToolbar");

        /// <summary>
        /// Cascaded from an ancestor; BrainContext, Brain and the other derived properties
        /// dereference it, so it must be present before initialization or rendering.
        /// </summary>
        [CascadingParameter]
        public IInteractionContext InteractionContext
        {
            get;
            set;
        }

        private BrainContext BrainContext => InteractionContext.BrainContext;

        /// <summary>
        /// Read through the injected locator on each access, so it reflects whichever container is
        /// current at that moment.
        /// </summary>
        private PageContainer PageContainer => PageContainerLocator.Current;
        [Inject]
        private VenusSession VenusSession
        {
            get; set;
        }

        [Inject]
        private AiChatStateService AiChatStateService
        {
            get; set;
        }

        [Inject]
        private TabState TabState
        {
            get; set;
        }

        [Inject]
        private VulcanClientInfo ClientInfo
        {
            get; set;
        }

        [Inject]
        private VulcanCommandManager VulcanCommandManager
        {
            get; set;
        }

        [Inject]
        private PageContainerLocator PageContainerLocator
        {
            get; set;
        }

        [Inject]
        private BackendPlatformInfo BackendPlatformInfo
        {
            get; set;
        }

        [Inject]
        private VulcanConfiguration VulcanConfiguration
        {
            get; set;
        }

        [Inject]
        private ILocalizer Localizer
        {
            get; set;
        }

        [Inject]
        private NavigationManager NavigationManager
        {
            get; set;
        }

        [Inject]
        private VulcanInteractionManager InteractionManager
        {
            get; set;
        }



        public ExtendedBrainInfo Brain => BrainContext.Brain;

        /// <summary>
        /// Owned by this component: disposed before each replacement and in Dispose; while null or
        /// empty, no menu row is rendered.
        /// </summary>
        private MenuData _menuData;
        private TopToolbarTemplate _topToolbar;
        /// <summary>
        /// Null until the first render captures the provider; members that forward to it use
        /// null-conditional calls, so calling them earlier does nothing.
        /// </summary>
        private ToolbarRenderFragmentProvider _fragmentProvider;
        /// <summary>
        /// Recomputed on every menu load and passed to the provider as IsSearchRightAligned.
        /// </summary>
        private bool _isSearchAfterSpacer;


        private string BrainName => Brain.Name;
        /// <summary>
        /// Settings are looked up per tab, so two tabs on the same brain can differ.
        /// </summary>
        private BrainSettings BrainSettings => BrainContext.GetCurrentBrainSettings(TabState.TabId);
        /// <summary>
        /// True only when BrainBox is enabled, an account is signed in and the brain grants write
        /// access; for example, with an account present but CanWrite false the result is false.
        /// </summary>
        private bool ShowBrainBoxButton => (!VulcanConfiguration.DisableBrainBox && InteractionContext.ClientInfo.Account != null)
            ? InteractionContext.Brain.AccessContext.CanWrite : false;

        private bool IsEmbedMode => ClientInfo.IsEmbed;
        private bool ShowAccountMenu => !IsEmbedMode;

        public SearchInputControl SearchInputControl => _fragmentProvider?.SearchInputControl;
        public SearchOutputControl SearchOutputControl => _fragmentProvider?.SearchOutputControl;

        /// <summary>
        /// Comparing with true treats a missing provider or search control as not searching.
        /// </summary>
        private bool IsSearchActive => _fragmentProvider?.SearchInputControl?.IsSearching == true;
        /// <summary>
        /// Shared by provider items, the menu toolbar and AI script buttons, so all of them fade
        /// out and stop taking pointer input while a search runs.
        /// </summary>
        private string ToolbarItemOpacityClass => IsSearchActive
            ? "opacity-0 pointer-events-none transition-opacity duration-200"
            : "opacity-100 transition-opacity duration-200";

        /// <summary>
        /// The provider is rendered first so its reference gets captured; its three callbacks
        /// re-render this component, which recomputes the opacity class and the menu.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ToolbarRenderFragmentProvider>(0);
            builder.AddAttribute(1, "ItemClass", ToolbarItemOpacityClass);
            builder.AddAttribute(2, "OnSearchStateChanged", new Action(StateHasChanged));
            builder.AddAttribute(3, "OnDataLoaded", new Action(StateHasChanged));
            builder.AddAttribute(4, "OnActiveThoughtChanged", new Action(StateHasChanged));
            builder.AddAttribute(5, "IsSearchRightAligned", _isSearchAfterSpacer);
            builder.AddComponentReferenceCapture(6, value => _fragmentProvider = (ToolbarRenderFragmentProvider)value);
            builder.CloseComponent();
            builder.AddMarkupContent(7, "\n\n");

            builder.OpenComponent<TopToolbarTemplate>(8);
            builder.AddAttribute(9, "AdjustForSideBar", false);
            builder.AddAttribute(10, "PaddingClass", "px-1");
            // The taller h-20 bar is used only on the Vulcan backend outside embed mode; every
            // other case gets h-10.
            builder.AddAttribute(11, "HeightClass", BackendPlatformInfo.IsVulcan && !IsEmbedMode ? "h-20" : "h-10");
            builder.AddAttribute(12, "BorderAttributes", "");
            builder.AddAttribute(13, "Center", (RenderFragment)(centerBuilder =>
            {
                if (!IsEmbedMode)
                {
                    centerBuilder.OpenComponent<VulcanTopToolbar>(14);
                    centerBuilder.AddAttribute(15, "Brain", Brain);
                    centerBuilder.AddAttribute(16, "ShowAccountMenu", ShowAccountMenu);
                    centerBuilder.CloseComponent();
                }

                // The null-conditional Count makes a null item list compare as not greater than
                // zero, so the row is skipped.
                if (_menuData != null && _menuData.MenuItems?.Count > 0)
                {
                    centerBuilder.OpenElement(17, "div");
                    centerBuilder.AddAttribute(18, "class", "flex flex-row items-center gap-1 h-10 w-full px-0 sm:px-1");

                    centerBuilder.OpenComponent<MenuToolbar>(19);
                    centerBuilder.AddAttribute(20, "MenuData", _menuData);
                    centerBuilder.AddAttribute(21, "Id", "brain-toolbar-menu");
                    centerBuilder.AddAttribute(22, "ShowLabels", false);
                    centerBuilder.AddAttribute(23, "GroupButtons", false);
                    centerBuilder.AddAttribute(24, "AllowWrap", false);
                    // Since wrapping is disabled, mobile users scroll overflowing items instead.
                    centerBuilder.AddAttribute(25, "UseScrolling", VenusSession.IsMobileUser);
                    centerBuilder.AddAttribute(26, "Vertical", false);
                    centerBuilder.AddAttribute(27, "TextSize", "");
                    // Each menu item id is resolved to a button through
                    // GetBrainToolbarRenderFragment.
                    centerBuilder.AddAttribute(28, "GetCustomRenderFragmentFunc", new Func<string, RenderFragment>(GetBrainToolbarRenderFragment));
                    centerBuilder.AddAttribute(29, "OnMenuItemClickedAsync", new Func<string, Task>(MenuItemClickedAsync));
                    centerBuilder.AddAttribute(30, "ItemClass", ToolbarItemOpacityClass);
                    centerBuilder.CloseComponent();

                    centerBuilder.CloseElement();
                }
            }));
            builder.AddComponentReferenceCapture(31, value => _topToolbar = (TopToolbarTemplate)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Resolution order is AI script ids, then the main menu button id, then the provider; null
        /// comes back when the provider is not yet captured or does not know the id, and in that
        /// case a warning is logged.
        /// </summary>
        private RenderFragment GetBrainToolbarRenderFragment(string id)
        {
            if (AiScript.IsScriptCommandId(id))
            {
                return RenderAiScriptButton(id);
            }

            // The main menu button (View.ShowMainMenu) opens the main menu, as on the window's toolbar.
            if (id == "MainMenuButtonCustomRenderFragment")
            {
                return mainMenuBuilder => { mainMenuBuilder.OpenComponent<MainMenuButton>(0); mainMenuBuilder.CloseComponent(); };
            }

            RenderFragment fragment = _fragmentProvider?.GetRenderFragment(id);
            if (fragment == null)
            {
                logger.Warn(LogMessage.Create($"BrainToolbar: No render fragment found for command ID '{id}'", Array.Empty<object>()));
                return null;
            }
            return fragment;
        }

        protected override async Task InitializeAsync()
        {
            // Only the interaction context and page container are supplied to the interaction
            // manager; every other argument is null.
            InteractionManager.Initialize(InteractionContext, null, null, PageContainer, null, null, null, null, null, null, null, null, null);
            // Handlers are attached before the first load, so a configuration change during
            // loading still triggers a rebuild.
            ClientInfo.ToolbarConfigChanged += OnToolbarConfigChanged;
            ClientInfo.AiScriptsConfigChanged += OnAiScriptsConfigChanged;

            // SetupComplete is subscribed only while probing is unfinished, so a completed session
            // does not cause an extra reload.
            if (VenusSession.ProbeState != Venus.Model.ProbeState.Completed)
            {
                VenusSession.SetupComplete += OnVenusSessionReady;
            }

            await LoadToolbarMenuDataAsync();

            await LoadAiScriptsAsync();
        }

        /// <summary>
        /// Detaches itself first so the reload runs once per subscription; InvokeAsync moves the
        /// re-render onto the component's dispatcher because the event may be raised outside it.
        /// </summary>
        private async void OnVenusSessionReady(object sender, EventArgs e)
        {
            VenusSession.SetupComplete -= OnVenusSessionReady;
            await LoadToolbarMenuDataAsync();
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Does not render by itself; callers follow it with StateHasChanged. Builds menu data
        /// under the "BrainToolbar" key, merged with the user's custom configuration, then
        /// recomputes search placement.
        /// </summary>
        private async Task LoadToolbarMenuDataAsync()
        {
            CustomToolbarConfig customConfig = await ClientInfo.GetToolbarConfigAsync();
            _menuData?.Dispose();
            _menuData = VulcanCommandManager.GetMenuDataWithCustomConfig("BrainToolbar", InteractionManager, customConfig);
            _isSearchAfterSpacer = IsSearchAfterSpacer(_menuData?.MenuItems);
         }


        /// <summary>
        /// The loaded config is not kept here; RenderAiScriptButton later reads it through
        /// GetLoadedAiScriptsConfig.
        /// </summary>
        private async Task LoadAiScriptsAsync()
        {
            // Load AI scripts so script buttons appear in the toolbar
            await ClientInfo.GetAiScriptsConfigAsync();
        }

        /// <summary>
        /// AI scripts appear as menu items, so the whole menu data is rebuilt rather than patched.
        /// </summary>
        private async void OnAiScriptsConfigChanged(object sender, EventArgs e)
        {
            // Rebuild the toolbar whenever AI scripts are created, renamed, or deleted
            await LoadToolbarMenuDataAsync();
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// "*****" marks a spacer item, and the result is true only if View.ShowSearch comes after
        /// some spacer. For example, [A, "*****", View.ShowSearch] gives true, [View.ShowSearch,
        /// "*****"] gives false, and a null list gives false.
        /// </summary>
        private bool IsSearchAfterSpacer(List<MenuItemDefinition> menuItems)
        {
            if (menuItems == null) return false;

            bool foundSpacer = false;
            foreach (MenuItemDefinition item in menuItems)
            {
                if (item.Id == "*****")
                {
                    foundSpacer = true;
                }
                else if (item.Id == "View.ShowSearch" && foundSpacer)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Renders a toolbar button for an AI script command.
        /// Looks up the script by ID and renders a CompactButton wired to the script helper.
        /// </summary>
        private RenderFragment RenderAiScriptButton(string commandId)
        {
            // An id that does not parse to a script GUID, or a script not present in the loaded
            // config, produces no button.
            Guid? scriptId = AiScript.ParseScriptId(commandId);
            if (!scriptId.HasValue) return null;

            AiScript script = ClientInfo.GetLoadedAiScriptsConfig().GetScript(scriptId.Value);
            if (script == null) return null;

            // The resolved script object is captured by the closure, so a click runs that instance
            // even if the config is reloaded later.
            return builder =>
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", ToolbarItemOpacityClass);

                builder.OpenComponent<CompactButton>(2);
                builder.AddAttribute(3, "FAIcon", script.Icon);
                builder.AddAttribute(4, "Label", script.Name);
                builder.AddAttribute(5, "Tooltip", script.Name);
                builder.AddAttribute(6, "OnClickCallback", EventCallback.Factory.Create(this, async () =>
                {
                    await ExecuteAiScriptAsync(script);
                }));
                builder.AddAttribute(7, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
                builder.CloseComponent();

                builder.CloseElement();
            };
        }



        /// <summary>
        /// Executes an AI script from the toolbar through the AI script helper.
        /// </summary>
        private Task ExecuteAiScriptAsync(AiScript script)
        {
            // Hands the script to the helper together with the brain, interaction and chat state
            // it needs to run.
            return AiScriptHelper.ExecuteAsync(
                script,
                BrainContext,
                InteractionContext,
                AiChatStateService,
                ClientInfo);
        }

        /// <summary>
        /// Raised when the user's toolbar layout changes; the menu is rebuilt and re-rendered the
        /// same way as for AI script changes.
        /// </summary>
        private async void OnToolbarConfigChanged(object sender, EventArgs e)
        {
            await LoadToolbarMenuDataAsync();
            await InvokeAsync(StateHasChanged);
        }

        private Task MenuItemClickedAsync(string id)
        {
            // Clicks arriving before the provider is captured complete immediately without effect.
            return _fragmentProvider?.MenuItemClickedAsync(id) ?? Task.CompletedTask;
        }


        /// <summary>
        /// These popup commands reach the provider's menus, and they do nothing until the first
        /// render has captured the provider.
        /// </summary>
        public void ShowTagsMenu() => _fragmentProvider?.ShowTagsMenu();
        public void ShowTypesMenu() => _fragmentProvider?.ShowTypesMenu();
        public void ShowPinsMenu() => _fragmentProvider?.ShowPinsMenu();
        public void ShowSelectionMenu() => _fragmentProvider?.ShowSelectionMenu();

        /// <summary>
        /// Forwarded to the provider, and it does nothing until the first render has captured the
        /// provider.
        /// </summary>
        public void ClosePopups()
        {
            _fragmentProvider?.ClosePopups();
        }

        public void Dispose()
        {
            // All three handlers are removed unconditionally; removing a SetupComplete handler
            // that was never attached, or already detached itself, has no effect in C#.
            ClientInfo.ToolbarConfigChanged -= OnToolbarConfigChanged;
            ClientInfo.AiScriptsConfigChanged -= OnAiScriptsConfigChanged;
            VenusSession.SetupComplete -= OnVenusSessionReady;
            // Releases the last menu data built by LoadToolbarMenuDataAsync.
            _menuData?.Dispose();
        }
    }
}
