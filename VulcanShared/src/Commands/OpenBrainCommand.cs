/*
 * Opens the action brain in a chosen place: in-app navigation, a new window, or a desktop-client
 * link. ExecuteAsync switches on the mode fixed by each subclass. A brain that is neither local
 * nor synced is not opened; the Brain.Sync command runs instead. In menus, the plain open shows in
 * normal mode, while the home-thought, new-tab and new-window variants show only in alternate
 * mode. Their toolbar visibility ignores the mode.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using WelreLio.Sys;
using Venus;
using Venus.CommandManager;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Shared logic for opening a brain. Each subclass sets OpenBrainInMode in its constructor to pick
/// where welrelio opens.
/// </summary>
public abstract class OpenBrainCommandBase : VulcanCommandBaseAsync
{
    /// <summary>
    /// Each value selects one case of the switch in ExecuteAsync.
    /// </summary>
    protected enum OpenBrainIn
    {
        CurrentTab,
        CurrentTabToHomeThought,
        NewTab,
        NewWindow,
        DesktopClient,
        WithoutIndexing,
    }

    /// <summary>
    /// The property is init-only, so the mode can only be set during construction. A subclass that
    /// never sets it gets CurrentTab, the enum's default value.
    /// </summary>
    protected OpenBrainIn OpenBrainInMode { get; init; }

    protected OpenBrainCommandBase(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsKeyboardBindable => false;

    public override bool CanExecute()
    {
        // Enabled for any available brain, including one not yet synced; ExecuteAsync sends such a
        // brain to Brain.Sync instead.
        return IsActionBrainAvailable;
    }

    protected override async Task ExecuteAsync()
    {
        if (!IsActionBrainLocalOrSynced)
        {
            // The interaction manager is re-initialized with only this brain before Brain.Sync is
            // run by id. The method then returns without navigating.
            InteractionManager.Initialize(null, null, ActionBrain);
            InteractionManager.DependencyResolver.Resolve<VulcanCommandManager>()
                .ExecuteCommandById(InteractionManager, "Brain.Sync");
            return;
        }

        // This route is computed for every mode, though the home-thought and desktop-client cases
        // build their own routes.
        string brainRoute = Utils.GetBrainRoute(ActionBrain.Id);
        switch (OpenBrainInMode)
        {
            case OpenBrainIn.CurrentTab:
                // The second argument is true, so welrelio opens in the current tab; NewTab
                // passes false.
                await InteractionManager.HandleNavigateToBrainAsync(new NavigateToBrainEventArgs(brainRoute, true));
                break;
            case OpenBrainIn.CurrentTabToHomeThought:
                string homeRoute = Utils.GetBrainRoute(ActionBrain.Id, ActionBrain.HomeThoughtId);
                // The second argument is true only on Vulcan, which matches CurrentTab there and
                // NewTab on other platforms.
                await InteractionManager.HandleNavigateToBrainAsync(new NavigateToBrainEventArgs(homeRoute,
                    BackendPlatformInfo.IsVulcan));
                break;
            case OpenBrainIn.NewTab:
                await InteractionManager.HandleNavigateToBrainAsync(new NavigateToBrainEventArgs(brainRoute, false));
                break;
            case OpenBrainIn.NewWindow:
                // Deku uses its native window manager and does nothing if none is registered.
                // Other platforms open a 1920x1080 browser window through JS interop, named after
                // welrelio.
                if (BackendPlatformInfo.IsDeku)
                {
                    IWindowManager windowManager =
                        InteractionManager.DependencyResolver.Resolve<IWindowManager>();
                    if (windowManager != null)
                    {
                        windowManager.CreateNewWindow(startPath: brainRoute);
                    }
                }
                else
                {
                    await InteractionManager.JSRuntime.InvokeVoidAsync("open", brainRoute, ActionBrain.Name,
                        "width=1920,height=1080");
                }
                break;
            case OpenBrainIn.DesktopClient:
                // The desktop link is built from the front-end domain and points at welrelio's
                // home thought.
                string domain = Utils.GetDomain(InteractionManager.CloudConfiguration.FrontEndBaseUrl);
                string desktopRoute = WelreLio.Client.BrainContext.MakeBrainThoughtLinkURL(ActionBrain.Id, ActionBrain.HomeThoughtId, domain);
                // Navigates through NavigationManager rather than HandleNavigateToBrainAsync,
                // unlike every other case in this switch.
                InteractionManager.NavigationManager.NavigateTo(desktopRoute);
                break;
            case OpenBrainIn.WithoutIndexing:
                // Passes the same second argument as the home-thought case, but uses the plain
                // route and adds a third argument of true.
                await InteractionManager.HandleNavigateToBrainAsync(new NavigateToBrainEventArgs(brainRoute,
                    BackendPlatformInfo.IsVulcan, true));
                break;
        }
    }
}

[ModifierUpdate]
public class OpenBrainCommand : OpenBrainCommandBase
{
    static OpenBrainCommand()
    {
        Ids[typeof(OpenBrainCommand)] = "Brain.OpenBrain";
    }

    public OpenBrainCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
        OpenBrainInMode = OpenBrainIn.CurrentTab;
    }

    public override bool IsVisible()
    {
        // Hidden in alternate mode, where OpenBrainToHomeThoughtCommand takes its place; the
        // toolbar shows it in either mode.
        return IsActionBrainLocalOrSynced && !ShowAlternateCommands;
    }

    public override bool IsVisibleForToolbar()
    {
        return IsActionBrainLocalOrSynced;
    }
}

/// <summary>
/// Opens welrelio at its home thought. It is the alternate-mode counterpart of OpenBrainCommand.
/// </summary>
[ModifierUpdate]
public class OpenBrainToHomeThoughtCommand : OpenBrainCommandBase
{
    static OpenBrainToHomeThoughtCommand()
    {
        Ids[typeof(OpenBrainToHomeThoughtCommand)] = "Brain.OpenBrainToHomeThought";
    }

    public OpenBrainToHomeThoughtCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
        OpenBrainInMode = OpenBrainIn.CurrentTabToHomeThought;
    }

    public override bool IsVisible()
    {
        return IsActionBrainLocalOrSynced && ShowAlternateCommands;
    }

    public override bool IsVisibleForToolbar()
    {
        return IsActionBrainLocalOrSynced;
    }

    /// <summary>
    /// The home-thought, new-tab and new-window commands return ShowAlternateCommands here;
    /// OpenBrainCommand leaves this to its base.
    /// </summary>
    public override bool IsAlternativeShowing()
    {
        return ShowAlternateCommands;
    }
}

[ModifierUpdate]
public class OpenBrainInNewTabCommand : OpenBrainCommandBase
{
    static OpenBrainInNewTabCommand()
    {
        Ids[typeof(OpenBrainInNewTabCommand)] = "Brain.OpenBrainInNewTab";
    }

    public OpenBrainInNewTabCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
        OpenBrainInMode = OpenBrainIn.NewTab;
    }

    public override bool IsVisible()
    {
        // Hidden on narrow devices and outside alternate mode. The toolbar check drops only the
        // mode condition.
        return IsActionBrainLocalOrSynced && !InteractionManager.DependencyResolver
            .Resolve<WelreLio.Client.INativeClientUtilities>().IsNarrowDevice && ShowAlternateCommands;
    }

    public override bool IsVisibleForToolbar()
    {
        return IsActionBrainLocalOrSynced && !InteractionManager.DependencyResolver
            .Resolve<WelreLio.Client.INativeClientUtilities>().IsNarrowDevice;
    }

    public override bool IsAlternativeShowing()
    {
        return ShowAlternateCommands;
    }
}

[ModifierUpdate]
public class OpenBrainInNewWindowCommand : OpenBrainCommandBase
{
    static OpenBrainInNewWindowCommand()
    {
        Ids[typeof(OpenBrainInNewWindowCommand)] = "Brain.OpenBrainInNewWindow";
    }

    public OpenBrainInNewWindowCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
        OpenBrainInMode = OpenBrainIn.NewWindow;
    }

    public override bool IsVisible()
    {
        // Shown only on the desktop variants of either platform, and in menus only in alternate
        // mode.
        return IsActionBrainLocalOrSynced && (IsVulcanDesktop || IsDekuDesktop) && ShowAlternateCommands;
    }

    public override bool IsVisibleForToolbar()
    {
        return IsActionBrainLocalOrSynced && (IsVulcanDesktop || IsDekuDesktop);
    }

    public override bool IsAlternativeShowing()
    {
        return ShowAlternateCommands;
    }
}

/// <summary>
/// Offered only on Vulcan, and it does not depend on welrelio's sync state.
/// </summary>
public class OpenBrainInDesktopClientCommand : OpenBrainCommandBase
{
    static OpenBrainInDesktopClientCommand()
    {
        Ids[typeof(OpenBrainInDesktopClientCommand)] = "Brain.OpenBrainInDesktopClient";
    }

    public OpenBrainInDesktopClientCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
        OpenBrainInMode = OpenBrainIn.DesktopClient;
    }

    public override bool IsVisible()
    {
        // Visibility ignores sync state. However, the inherited CanExecute still requires an
        // available brain, and ExecuteAsync still sends an unsynced brain to Brain.Sync.
        return BackendPlatformInfo.IsVulcan;
    }
}
