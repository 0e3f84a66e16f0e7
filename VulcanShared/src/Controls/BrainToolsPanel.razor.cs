/*
 * Renders a full-height sidebar that shows one tool at a time, chosen by the cascaded interaction
 * context's tools-panel type: a to-do list, a day navigator, an AI chat, tutorials, or an
 * integrity scan, with a report control as the fallback for every other case. Setup runs only when
 * a context is cascaded. It initializes the injected interaction manager with that context,
 * subscribes to the context's cascading state changes and to client toolbar configuration changes,
 * and builds toolbar menu data. A state change triggers a rerender. A configuration change
 * rebuilds the menu data, disposing the old data first, and then rerenders. Dispose detaches both
 * handlers and disposes the current menu data.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Keza.View;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Client;
using VulcanShared.Commands;
using VulcanShared.Controls.GuidedExperience;
using VulcanShared.Control;
using VulcanShared.GuidedExperience;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;
using Theme = Ixlerio.View.Theme;
using Venus;

namespace VulcanShared.Controls
{
    public class BrainToolsPanel : VenusComponentBase, IDisposable
    {
        private const bool ENABLE_TOOLBAR = false;

        // Reference to the DayNavigator for external access (e.g., keyboard shortcuts)
        private Pages.BrainView.DayNavigator? _dayNavigator;

        /// <summary>
        /// Supplies the values that pick the tool: ToolsPanelType, AiChatDisplayMode and Brain. It
        /// also raises the CascadingStateChange event that drives rerendering.
        /// </summary>
        [CascadingParameter] public IInteractionContext InteractionContext { get; set; }
        [Parameter] public BrainSettings CurrentBrainSettings { get; set; }
        [Parameter] public Theme ContentAreaTheme { get; set; }
        [Parameter] public BrainContext BrainContext { get; set; }

        [Inject] GuidedModuleRunner GuidedModuleRunner { get; set; }

        [Inject] VulcanClientInfo InjectedClientInfo { get; set; }

        [Inject]
        private PageContainerLocator PageContainerLocator { get; set; }

        [Inject] VulcanClientInfo ClientInfo { get; set; }

        [Inject]
        private VulcanCommandManager VulcanCommandManager { get; set; }

        [Inject]
        private VulcanInteractionManager InteractionManager { get; set; }

        [Inject]
        private CoreConfiguration CoreConfiguration { get; set; }

        private Venus.MenuData? _menuData;

        /// <summary>
        /// Gets the day navigator reference for external access (e.g., keyboard shortcuts).
        /// </summary>
        public Pages.BrainView.DayNavigator? GetDayNavigatorReference() => _dayNavigator;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers identify source positions for Blazor's diffing, so they must stay
            // distinct within this method. Gaps, such as 2 to 13, are allowed.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", "sidebar-container");
            builder.AddAttribute(2, "class", "h-full w-full bg-vapp-surface-2 flex flex-col");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "flex-1 overflow-auto relative");

            if (InteractionContext.ToolsPanelType == ToolsPanelType.ToDoList
                && !(InteractionManager.BrainContext.GetCurrentBrainSettings(InteractionManager.TabState.TabId)?.DisableToDoList ?? true))
            {
                builder.OpenComponent<ToDoListControl>(15);
                builder.AddComponentParameter(16, "ContentAreaTheme", ContentAreaTheme);
                builder.CloseComponent();
            }
            else if (InteractionContext.ToolsPanelType == ToolsPanelType.DayNavigator)
            {
                builder.OpenComponent<Pages.BrainView.DayNavigator>(17);
                // This is the only place the field is assigned, so it keeps the last captured
                // navigator after the panel switches to another tool.
                builder.AddComponentReferenceCapture(18, value => _dayNavigator = (Pages.BrainView.DayNavigator)value);
                builder.CloseComponent();
            }
            else if (CoreConfiguration.EnableAi
                && InjectedClientInfo?.UserSettings?.IsAiEnabled == true
                && InteractionContext.ToolsPanelType == ToolsPanelType.AiChat
                && InteractionContext.AiChatDisplayMode == AiChatDisplayMode.Sidebar)
            {
                builder.OpenComponent<AiChatControl>(19);
                builder.AddComponentParameter(20, "BrainContext", BrainContext);
                builder.AddComponentParameter(21, "DisplayMode", InteractionContext.AiChatDisplayMode);
                builder.CloseComponent();
            }
            else if (InteractionContext.ToolsPanelType == ToolsPanelType.Tutorials && GuidedModuleRunner.IsAvailable)
            {
                builder.OpenComponent<TutorialsPanel>(22);
                builder.CloseComponent();
            }
            else if (InteractionContext.ToolsPanelType == ToolsPanelType.Integrity)
            {
                builder.OpenComponent<Dialogs.DataIntegrityScanDialog>(24);
                builder.AddComponentParameter(25, "ActionBrain", InteractionContext.Brain);
                builder.AddComponentParameter(26, "IsToolsPanel", true);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<ReportControl>(23);
                builder.CloseComponent();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        protected override async Task InitializeAsync()
        {
            if (InteractionContext != null)
            {
                // The manager is initialized before the handlers are attached and before the menu
                // data is built. The menu data is built against this same manager.
                InteractionManager.Initialize(InteractionContext, null, null, PageContainerLocator.Current, null, null);

                InteractionContext.CascadingStateChange += CascadingStateChangeHandler;
                
                // Listen for toolbar configuration changes
                ClientInfo.ToolbarConfigChanged += OnToolbarConfigChanged;

                await LoadToolbarMenuDataAsync();
            }
        }

        private async Task LoadToolbarMenuDataAsync()
        {   
            // Fetches the user's custom toolbar configuration, which is merged into the
            // "ToolsPanelToolbar" menu.
            var customConfig = await ClientInfo.GetToolbarConfigAsync();
            // Disposes the previous menu data before replacing it, so repeated reloads triggered
            // by configuration changes don't leave old instances undisposed.
            _menuData?.Dispose();
            _menuData = VulcanCommandManager.GetMenuDataWithCustomConfig(
                "ToolsPanelToolbar", 
                InteractionManager, 
                customConfig);
        }

        /// <summary>
        /// Uses async void to match the event-handler signature. InvokeAsync marshals the rerender
        /// onto the renderer's synchronization context, because the event may be raised outside it.
        /// </summary>
        private async void OnToolbarConfigChanged(object? sender, EventArgs e)
        {
            await LoadToolbarMenuDataAsync();
            await InvokeAsync(StateHasChanged);
        }

        private void CascadingStateChangeHandler(object source, EventArgs args)
        {   
            StateHasChanged();
        }

        public void Dispose()
        {
            if (InteractionContext != null)
            {
                InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;
            }
            
            // Runs unconditionally. Removing a handler that was never attached does nothing in
            // .NET, so this is harmless when the context was null.
            ClientInfo.ToolbarConfigChanged -= OnToolbarConfigChanged;

            _menuData?.Dispose();
        }
    }
}
