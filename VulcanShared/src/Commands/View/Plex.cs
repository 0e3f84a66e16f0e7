/*
 * Commands for the Plex and Tree views: choosing the Plex layout, collapsing and expanding, text
 * size, showing pins, reversing the layout, toggling the sidebar, and moving around the tree. Each
 * class maps itself to a string id in Venus.CommandBase.Ids from its static constructor and
 * answers IsVisible, CanExecute and IsChecked from the current brain settings and interaction
 * context. Layout commands write the Plex_Layout brain setting as the PlexLayout name produced by
 * ToString, then notify CommandStatusHub by id so menus refresh their checked and enabled state.
 * Collapse, expand and the NormalPlusOne toggle treat Normal and NormalPlusOne as a pair,
 * switching between them instead of changing nodes, while the Tree commands forward to the
 * context's TreeView when one exists.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands.View;

/// <summary>
/// Visible and enabled only under the same conditions as PlexExpandAllCommand; the two commands
/// switch the layout between Normal and NormalPlusOne in opposite directions.
/// </summary>
public class PlexCollapseAllCommand : VulcanCommandBaseAsync
{
    /// <summary>
    /// The static constructor stores this type's id in the shared table once, before the first
    /// instance is created or any static member is used.
    /// </summary>
    static PlexCollapseAllCommand()
    {
        // PlexExpandAllCommand notifies this exact string when it switches the layout, so a change
        // here must also be made there.
        Venus.CommandBase.Ids[typeof(PlexCollapseAllCommand)] = "View.PlexCollapseAll";
    }

    public PlexCollapseAllCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    /// <summary>
    /// As a one-shot action it never shows a checkmark.
    /// </summary>
    public override bool IsChecked() => false;

    /// <summary>
    /// Collapse and expand share one visibility rule: nav shown, Plex navigation, not the user meta
    /// brain, and a layout that supports expanding.
    /// </summary>
    public override bool IsVisible()
    {
        // BrainContext is dereferenced below with the null-forgiving operator, so this
        // availability check has to come first.
        if (!IsBrainContextAvailable) return false;
        var settings = BrainSettings;
        if (BrainContext!.IsUserMetaBrain) return false;
        // ExecuteAsync rerenders through the interaction context, so the command is hidden when
        // there is none.
        if (InteractionManager.InteractionContext == null) return false;
        if (!settings.ShowNav) return false;
        // A null navigation type becomes the enum's default value, and passes only if that default
        // is Plex.
        if (CurrentNavigationType.GetValueOrDefault() != NavigationType.Plex) return false;
        // Any layout not listed, such as Force, hides the command. Example: Outline passes and
        // Force fails.
        return settings.PlexLayout is PlexLayout.Outline or PlexLayout.Mindmap or PlexLayout.Normal or PlexLayout.NormalPlusOne;
    }

    /// <summary>
    /// Worked cases: Normal gives visible but disabled; NormalPlusOne, Outline and Mindmap give
    /// enabled as long as IsVisible holds.
    /// </summary>
    public override bool CanExecute()
    {
        if (!IsBrainContextAvailable) return false;
        // In Normal layout there is nothing further to collapse, so the command is shown but
        // disabled.
        if (BrainSettings.PlexLayout == PlexLayout.Normal) return false;
        // Deferring to IsVisible means a hidden command is never enabled.
        return IsVisible();
    }

    protected override async Task ExecuteAsync()
    {
        // In NormalPlusOne, collapsing means dropping back to Normal layout rather than collapsing
        // nodes.
        if (BrainSettings.PlexLayout == PlexLayout.NormalPlusOne)
        {
            // The layout is stored by its enum name, the form written by every layout command in
            // this file.
            await InteractionManager.SetBrainSettingAsync(BrainSettingKey.Plex_Layout, PlexLayout.Normal.ToString());
            // Both this command and the expand command change enabled state when the layout
            // switches, so both ids are notified.
            CommandStatusHub.NotifyStatusChanged(Id);
            CommandStatusHub.NotifyStatusChanged("View.PlexExpandAll");
            // The null-forgiving operator here depends on IsVisible having required an interaction
            // context before the command could run.
            await InteractionManager.InteractionContext!.RerenderAsync(true);
        }
        else if (InteractionManager.InteractionContext != null)
        {
            // For Outline and Mindmap the nodes in the navigation state are collapsed; with no
            // interaction context neither branch does anything.
            await InteractionManager.InteractionContext.NavState.CollapseAllAsync();
            await InteractionManager.InteractionContext.RerenderAsync(true);
        }
    }
}

/// <summary>
/// Mirrors PlexCollapseAllCommand: from Normal it moves to NormalPlusOne, in other layouts it
/// expands all nodes.
/// </summary>
public class PlexExpandAllCommand : VulcanCommandBaseAsync
{
    static PlexExpandAllCommand()
    {
        // PlexCollapseAllCommand notifies this exact string, so the two must stay in step.
        Venus.CommandBase.Ids[typeof(PlexExpandAllCommand)] = "View.PlexExpandAll";
    }

    public PlexExpandAllCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    /// <summary>
    /// An action rather than a toggle, so it is never checked.
    /// </summary>
    public override bool IsChecked() => false;

    /// <summary>
    /// A copy of the collapse command's visibility rule; the two should be changed together so they
    /// stay in step.
    /// </summary>
    public override bool IsVisible()
    {
        if (!IsBrainContextAvailable) return false;
        var settings = BrainSettings;
        if (BrainContext!.IsUserMetaBrain) return false;
        if (InteractionManager.InteractionContext == null) return false;
        if (!settings.ShowNav) return false;
        if (CurrentNavigationType.GetValueOrDefault() != NavigationType.Plex) return false;
        return settings.PlexLayout is PlexLayout.Outline or PlexLayout.Mindmap or PlexLayout.Normal or PlexLayout.NormalPlusOne;
    }

    public override bool CanExecute()
    {
        // The context check comes before BrainSettings is read, as in IsVisible.
        if (!IsBrainContextAvailable) return false;
        // NormalPlusOne is already the expanded form of Normal, so expanding further is disabled
        // there.
        if (BrainSettings.PlexLayout == PlexLayout.NormalPlusOne) return false;
        // Worked cases: Normal and Outline are enabled, NormalPlusOne is disabled, and Force fails
        // through IsVisible.
        return IsVisible();
    }

    protected override async Task ExecuteAsync()
    {
        // From Normal, expanding switches the layout to NormalPlusOne instead of expanding nodes,
        // and then re-activates the current thought so the extra level is loaded.
        if (BrainSettings.PlexLayout == PlexLayout.Normal)
        {
            await InteractionManager.SetBrainSettingAsync(BrainSettingKey.Plex_Layout, PlexLayout.NormalPlusOne.ToString());
            // Both ids are notified because the layout switch changes enabled state for this
            // command and for collapse.
            CommandStatusHub.NotifyStatusChanged(Id);
            CommandStatusHub.NotifyStatusChanged("View.PlexCollapseAll");
            await InteractionManager.InteractionContext!.NavState.ForceActivateThoughtAsync(
                InteractionManager.InteractionContext.NavState.Graph.ActiveThought.Id);
            await InteractionManager.InteractionContext.RerenderAsync(true);
        }
        else if (InteractionManager.InteractionContext != null)
        {
            // Reached for Outline and Mindmap; NormalPlusOne does not get here when CanExecute is
            // honoured.
            await InteractionManager.InteractionContext.NavState.ExpandAllAsync();
            await InteractionManager.InteractionContext.RerenderAsync(true);
        }
    }
}

/// <summary>
/// Selects the Force layout; unlike the other layout commands it is offered only on debug builds.
/// </summary>
public class PlexLayoutForceCommand : VulcanCommandBaseAsync
{
    static PlexLayoutForceCommand()
    {
        Venus.CommandBase.Ids[typeof(PlexLayoutForceCommand)] = "View.PlexLayoutForce";
    }

    public PlexLayoutForceCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override bool IsVisible()
    {
        // This layout command shows only on debug builds.
        if (!BackendPlatformInfo.IsDebug) return false;
        // The debug check runs first, so no brain state is read on other builds.
        if (!IsBrainContextAvailable) return false;
        if (BrainContext!.IsUserMetaBrain) return false;
        if (!BrainSettings.ShowNav) return false;
        // A null navigation type falls back to the enum default, as in the collapse command.
        return CurrentNavigationType.GetValueOrDefault() == NavigationType.Plex;
    }

    /// <summary>
    /// Enabled exactly when visible.
    /// </summary>
    public override bool CanExecute() => IsVisible();

    public override bool IsChecked()
    {
        if (!IsBrainContextAvailable) return false;
        // Checked only for Force itself, so at most one of the layout radio commands matches a
        // stored value other than NormalPlusOne.
        return BrainSettings.PlexLayout == PlexLayout.Force;
    }

    protected override async Task ExecuteAsync()
    {
        // Unlike collapse and expand, no rerender is requested here; only the status notification
        // follows the write.
        await InteractionManager.SetBrainSettingAsync(BrainSettingKey.Plex_Layout, PlexLayout.Force.ToString());
        // Only this command's id is notified.
        CommandStatusHub.NotifyStatusChanged(Id);
    }
}

/// <summary>
/// Selects the Mindmap layout; its visibility rule is the Force command's rule without the
/// debug-build gate.
/// </summary>
public class PlexLayoutMindMapCommand : VulcanCommandBaseAsync
{
    static PlexLayoutMindMapCommand()
    {
        Venus.CommandBase.Ids[typeof(PlexLayoutMindMapCommand)] = "View.PlexLayoutMindMap";
    }

    public PlexLayoutMindMapCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    /// <summary>
    /// Shown only when navigation is visible, the brain is not the user meta brain, and the
    /// navigation type is Plex.
    /// </summary>
    public override bool IsVisible()
    {
        if (!IsBrainContextAvailable) return false;
        if (BrainContext!.IsUserMetaBrain) return false;
        if (!BrainSettings.ShowNav) return false;
        return CurrentNavigationType.GetValueOrDefault() == NavigationType.Plex;
    }

    public override bool CanExecute() => IsVisible();

    public override bool IsChecked()
    {
        if (!IsBrainContextAvailable) return false;
        // Checked only when the stored layout is exactly Mindmap.
        return BrainSettings.PlexLayout == PlexLayout.Mindmap;
    }

    protected override async Task ExecuteAsync()
    {
        // Writes the enum name, which the collapse and expand commands then read back through
        // BrainSettings.PlexLayout.
        await InteractionManager.SetBrainSettingAsync(BrainSettingKey.Plex_Layout, PlexLayout.Mindmap.ToString());
        CommandStatusHub.NotifyStatusChanged(Id);
    }
}

/// <summary>
/// Selects the Normal layout; its checkmark also covers NormalPlusOne.
/// </summary>
public class PlexLayoutNormalCommand : VulcanCommandBaseAsync
{
    static PlexLayoutNormalCommand()
    {
        Venus.CommandBase.Ids[typeof(PlexLayoutNormalCommand)] = "View.PlexLayoutNormal";
    }

    public PlexLayoutNormalCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override bool IsVisible()
    {
        if (!IsBrainContextAvailable) return false;
        if (BrainContext!.IsUserMetaBrain) return false;
        if (!BrainSettings.ShowNav) return false;
        return CurrentNavigationType.GetValueOrDefault() == NavigationType.Plex;
    }

    /// <summary>
    /// Enabled exactly when visible, like the other layout choices.
    /// </summary>
    public override bool CanExecute() => IsVisible();

    public override bool IsChecked()
    {
        if (!IsBrainContextAvailable) return false;
        // Both Normal and NormalPlusOne count as the Normal layout for the checkmark, because
        // NormalPlusOne is a variant of it.
        PlexLayout layout = BrainSettings.PlexLayout;
        // Example: with NormalPlusOne stored, both this command and PlexToggleNormalPlusOneCommand
        // appear checked.
        return layout == PlexLayout.Normal || layout == PlexLayout.NormalPlusOne;
    }

    protected override async Task ExecuteAsync()
    {
        // Picking Normal always resets NormalPlusOne back to plain Normal.
        await InteractionManager.SetBrainSettingAsync(BrainSettingKey.Plex_Layout, PlexLayout.Normal.ToString());
        // Only this id is notified, and no rerender is requested.
        CommandStatusHub.NotifyStatusChanged(Id);
    }
}

/// <summary>
/// Selects the Outline layout, with the same visibility rule as the Mindmap and Normal commands.
/// </summary>
public class PlexLayoutOutlineCommand : VulcanCommandBaseAsync
{
    static PlexLayoutOutlineCommand()
    {
        Venus.CommandBase.Ids[typeof(PlexLayoutOutlineCommand)] = "View.PlexLayoutOutline";
    }

    public PlexLayoutOutlineCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override bool IsVisible()
    {
        if (!IsBrainContextAvailable) return false;
        if (BrainContext!.IsUserMetaBrain) return false;
        if (!BrainSettings.ShowNav) return false;
        return CurrentNavigationType.GetValueOrDefault() == NavigationType.Plex;
    }

    public override bool CanExecute() => IsVisible();

    public override bool IsChecked()
    {
        if (!IsBrainContextAvailable) return false;
        // Checked only for an exact Outline match.
        return BrainSettings.PlexLayout == PlexLayout.Outline;
    }

    protected override async Task ExecuteAsync()
    {
        // Writing Outline leaves the pair of collapse and expand commands visible, since Outline
        // is in their allowed list.
        await InteractionManager.SetBrainSettingAsync(BrainSettingKey.Plex_Layout, PlexLayout.Outline.ToString());
        CommandStatusHub.NotifyStatusChanged(Id);
    }
}

/// <summary>
/// A synchronous command whose real work happens in a toolbar render fragment, not in Execute.
/// </summary>
public class PlexTextSizeCommand : VulcanCommandBase
{
    static PlexTextSizeCommand()
    {
        Venus.CommandBase.Ids[typeof(PlexTextSizeCommand)] = "View.PlexTextSize";
    }

    public PlexTextSizeCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    /// <summary>
    /// Unlike the layout commands, this one is offered for Tree navigation as well as Plex.
    /// </summary>
    public override bool IsVisible()
    {
        if (!IsBrainContextAvailable) return false;
        if (BrainContext!.IsUserMetaBrain) return false;
        if (!BrainSettings.ShowNav) return false;
        NavigationType? nt = CurrentNavigationType;
        // A null navigation type compares unequal to both values, so it hides the command rather
        // than falling back to a default.
        return nt == NavigationType.Plex || nt == NavigationType.Tree;
    }

    public override bool CanExecute() => IsVisible();

    /// <summary>
    /// Executing does nothing; the toolbar shows the custom render fragment instead, which handles
    /// text size itself.
    /// </summary>
    protected override void Execute() { }

    /// <summary>
    /// The toolbar uses this string to find the custom fragment, so it must match the registered
    /// fragment's id.
    /// </summary>
    public override string GetToolbarRenderFragmentId() => "PlexTextSizeCustomRenderFragment";
}

/// <summary>
/// Switches between Normal and NormalPlusOne; it is checked when NormalPlusOne is stored.
/// </summary>
public class PlexToggleNormalPlusOneCommand : VulcanCommandBaseAsync
{
    static PlexToggleNormalPlusOneCommand()
    {
        Venus.CommandBase.Ids[typeof(PlexToggleNormalPlusOneCommand)] = "View.PlexToggleNormalPlusOne";
    }

    public PlexToggleNormalPlusOneCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    /// <summary>
    /// Together with PlexLayoutNormalCommand, NormalPlusOne checks both commands.
    /// </summary>
    public override bool IsChecked()
    {
        if (!IsBrainContextAvailable) return false;
        return BrainSettings.PlexLayout == PlexLayout.NormalPlusOne;
    }

    public override bool IsVisible()
    {
        if (!IsBrainContextAvailable) return false;
        var settings = BrainSettings;
        if (BrainContext!.IsUserMetaBrain) return false;
        // ExecuteAsync dereferences the interaction context unconditionally, so the command is
        // hidden without one.
        if (InteractionManager.InteractionContext == null) return false;
        if (!settings.ShowNav) return false;
        // This toggle is offered only while the layout is Normal or NormalPlusOne, regardless of
        // navigation type.
        return settings.PlexLayout == PlexLayout.Normal || settings.PlexLayout == PlexLayout.NormalPlusOne;
    }

    public override bool CanExecute() => IsVisible();

    /// <summary>
    /// Worked cases: Normal becomes NormalPlusOne and the active thought is force-activated; any
    /// other layout becomes Normal.
    /// </summary>
    protected override async Task ExecuteAsync()
    {
        // The stored layout is read before the write, so the branch depends on the value at the
        // moment of execution.
        if (BrainSettings.PlexLayout == PlexLayout.Normal)
        {
            await InteractionManager.SetBrainSettingAsync(BrainSettingKey.Plex_Layout, PlexLayout.NormalPlusOne.ToString());
            // Turning NormalPlusOne on force-activates the current thought so the additional level
            // is built before the rerender.
            await InteractionManager.InteractionContext!.NavState.ForceActivateThoughtAsync(
                InteractionManager.InteractionContext.NavState.Graph.ActiveThought.Id);
        }
        else
        {
            // When CanExecute is honoured, only NormalPlusOne reaches this branch.
            await InteractionManager.SetBrainSettingAsync(BrainSettingKey.Plex_Layout, PlexLayout.Normal.ToString());
        }
        // Both branches rerender; unlike collapse and expand, no status notification is sent.
        await InteractionManager.InteractionContext!.RerenderAsync(true);
    }
}

/// <summary>
/// Toggles the pins list; its visibility does not depend on navigation being shown or on the
/// navigation type.
/// </summary>
public class ShowPinsInPlexCommand : VulcanCommandBaseAsync
{
    static ShowPinsInPlexCommand()
    {
        Venus.CommandBase.Ids[typeof(ShowPinsInPlexCommand)] = "View.ShowPinsInPlex";
    }

    public ShowPinsInPlexCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    /// <summary>
    /// Requires only a brain context that is not the user meta brain.
    /// </summary>
    public override bool IsVisible() => IsBrainContextAvailable && !BrainContext!.IsUserMetaBrain;

    public override bool CanExecute() => IsVisible();

    public override bool IsChecked()
    {
        if (!IsBrainContextAvailable) return false;
        // The checkmark follows the stored ShowPinsList value.
        return BrainSettings.ShowPinsList;
    }

    /// <summary>
    /// Worked case: with ShowPinsList true, the value written is "false", and the next read of
    /// BrainSettings gives an unchecked item.
    /// </summary>
    protected override async Task ExecuteAsync()
    {
        // The bool is stored as lowercase text ("true"/"false"), the same form the reverse-layout
        // toggle writes.
        await InteractionManager.SetBrainSettingAsync(BrainSettingKey.Show_Pins_List, (!BrainSettings.ShowPinsList).ToString().ToLower());
        CommandStatusHub.NotifyStatusChanged(Id);
    }
}

/// <summary>
/// Flips ReversePlexContent for the current brain; it is hidden for phone users and when navigation
/// is not shown.
/// </summary>
public class ToggleReverseLayoutCommand : VulcanCommandBaseAsync
{
    static ToggleReverseLayoutCommand()
    {
        Venus.CommandBase.Ids[typeof(ToggleReverseLayoutCommand)] = "View.ReverseLayout";
    }

    public ToggleReverseLayoutCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    /// <summary>
    /// The brain-context check comes first in the chain, so BrainSettings is read only when a
    /// context exists.
    /// </summary>
    public override bool IsVisible() => IsBrainContextAvailable && BrainSettings.ShowNav && !InteractionManager.VenusSession.IsPhoneUser;
    public override bool CanExecute() => IsVisible();

    public override bool IsChecked()
    {
        // Short-circuit evaluation keeps BrainSettings from being read without a brain context.
        return IsBrainContextAvailable && BrainSettings.ReversePlexContent;
    }

    protected override async Task ExecuteAsync()
    {
        // The new value flips the shared ReversePlexContent flag, but it is written to the key for
        // the current navigation type.
        bool newValue = !BrainSettings.ReversePlexContent;
        // When there is no interaction context, the Plex key is used.
        NavigationType navType = InteractionManager.InteractionContext?.NavigationType ?? NavigationType.Plex;
        // Example: under Canvas navigation the Navigation_Canvas key is written; a navigation type
        // not listed falls through to the general Reverse_Plex_Content key.
        BrainSettingKey key = navType switch
        {
            NavigationType.Tree => BrainSettingKey.Navigation_Tree_ReversePlexContent,
            NavigationType.Canvas => BrainSettingKey.Navigation_Canvas_ReversePlexContent,
            NavigationType.Plex => BrainSettingKey.Navigation_Plex_ReversePlexContent,
            NavigationType.Cards => BrainSettingKey.Navigation_Cards_ReversePlexContent,
            _ => BrainSettingKey.Reverse_Plex_Content
        };
        // The bool is written as lowercase text, matching the form used by the pins toggle.
        await InteractionManager.SetBrainSettingAsync(key, newValue.ToString().ToLower());
        // The splitter is reinitialised before the rerender so the panes pick up the reversed
        // arrangement.
        InteractionManager.InteractionContext?.InitPlexSplitter();
        // The null-forgiving operator here relies on a context being present, even though the
        // splitter call above tolerates null.
        await InteractionManager.InteractionContext!.RerenderAsync(true);
    }
}

/// <summary>
/// Shows or hides the tools panel of the current interaction context; it is hidden for phone users.
/// </summary>
public class ToggleSidebarCommand : VulcanCommandBase
{
    static ToggleSidebarCommand()
    {
        Venus.CommandBase.Ids[typeof(ToggleSidebarCommand)] = "View.ToggleSidebar";
    }

    public ToggleSidebarCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    /// <summary>
    /// Only a brain context and a non-phone session are required; navigation need not be shown.
    /// </summary>
    public override bool IsVisible() => IsBrainContextAvailable && !InteractionManager.VenusSession.IsPhoneUser;
    public override bool CanExecute() => IsVisible();

    public override bool IsChecked()
    {
        // Comparing with false makes a missing context read as unchecked rather than checked.
        return InteractionManager.InteractionContext?.ToolsPanelHidden == false;
    }

    protected override void Execute()
    {
        // SetToolsPanelHidden gets true when the panel is currently visible, which hides it, and
        // false when it is hidden, which shows it; with no context nothing changes.
        bool show = InteractionManager.InteractionContext?.ToolsPanelHidden != true;
        InteractionManager.InteractionContext?.SetToolsPanelHidden(show);
    }
}

/// <summary>
/// Collapses the tree view's deepest level; the command is kept out of every menu and search.
/// </summary>
public class TreeCollapseDeepestCommand : VulcanCommandBaseAsync
{
    static TreeCollapseDeepestCommand()
    {
        Venus.CommandBase.Ids[typeof(TreeCollapseDeepestCommand)] = "View.TreeCollapseDeepest";
    }

    public TreeCollapseDeepestCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override bool IsChecked() => false;
    /// <summary>
    /// Always hidden, disabled and left out of search, so this command can only run when invoked
    /// directly by its id.
    /// </summary>
    public override bool IsSearchable => false;

    public override bool IsVisible() => false;
    public override bool CanExecute() => false;

    protected override async Task ExecuteAsync()
    {
        // With no interaction context or tree view, the command completes without doing anything.
        if (InteractionManager.InteractionContext?.TreeView != null)
            await InteractionManager.InteractionContext.TreeView.CollapseDeepestAsync();
    }
}

/// <summary>
/// Collapses the tree except at the current position; it is shown only while a tree view exists.
/// </summary>
public class TreeCollapseExceptHereCommand : VulcanCommandBaseAsync
{
    static TreeCollapseExceptHereCommand()
    {
        Venus.CommandBase.Ids[typeof(TreeCollapseExceptHereCommand)] = "View.TreeCollapseExceptHere";
    }

    public TreeCollapseExceptHereCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override bool IsChecked() => false;

    public override bool IsVisible()
    {
        if (!IsBrainContextAvailable) return false;
        // The null-conditional operator makes a missing context count the same as a missing tree
        // view.
        return InteractionManager.InteractionContext?.TreeView != null;
    }
    public override bool CanExecute() => IsVisible();

    protected override async Task ExecuteAsync()
    {
        // The tree view is checked again here, so running without one does nothing instead of
        // dereferencing null.
        if (InteractionManager.InteractionContext?.TreeView != null)
            await InteractionManager.InteractionContext.TreeView.CollapseExceptHereAsync();
    }
}

/// <summary>
/// Expands the children in the tree view; it is visible and enabled under the same tree-view rule
/// as the collapse command.
/// </summary>
public class TreeExpandChildrenCommand : VulcanCommandBaseAsync
{
    static TreeExpandChildrenCommand()
    {
        Venus.CommandBase.Ids[typeof(TreeExpandChildrenCommand)] = "View.TreeExpandChildren";
    }

    public TreeExpandChildrenCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override bool IsChecked() => false;

    public override bool IsVisible()
    {
        if (!IsBrainContextAvailable) return false;
        return InteractionManager.InteractionContext?.TreeView != null;
    }
    public override bool CanExecute() => IsVisible();

    protected override async Task ExecuteAsync()
    {
        // The guard repeats the IsVisible test so that a direct call is also harmless.
        if (InteractionManager.InteractionContext?.TreeView != null)
            await InteractionManager.InteractionContext.TreeView.ExpandChildrenAsync();
    }
}

/// <summary>
/// Counterpart of TreeCollapseDeepestCommand: never visible, never enabled, and excluded from
/// search.
/// </summary>
public class TreeExpandDeepestCommand : VulcanCommandBaseAsync
{
    static TreeExpandDeepestCommand()
    {
        Venus.CommandBase.Ids[typeof(TreeExpandDeepestCommand)] = "View.TreeExpandDeepest";
    }

    public TreeExpandDeepestCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override bool IsChecked() => false;
    /// <summary>
    /// Left out of search, like the collapse-deepest command, so only a direct call by id can reach
    /// it.
    /// </summary>
    public override bool IsSearchable => false;

    public override bool IsVisible() => false;
    public override bool CanExecute() => false;

    protected override async Task ExecuteAsync()
    {
        // The expansion is carried out by the tree view; this command only forwards the call when
        // a view exists.
        if (InteractionManager.InteractionContext?.TreeView != null)
            await InteractionManager.InteractionContext.TreeView.ExpandDeepestAsync();
    }
}

/// <summary>
/// Asks the tree view to locate the active thought; it is shown only when a tree view is present.
/// </summary>
public class TreeLocateActiveThoughtCommand : VulcanCommandBaseAsync
{
    static TreeLocateActiveThoughtCommand()
    {
        Venus.CommandBase.Ids[typeof(TreeLocateActiveThoughtCommand)] = "View.TreeLocateActiveThought";
    }

    public TreeLocateActiveThoughtCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override bool IsChecked() => false;

    public override bool IsVisible()
    {
        if (!IsBrainContextAvailable) return false;
        return InteractionManager.InteractionContext?.TreeView != null;
    }
    public override bool CanExecute() => IsVisible();

    protected override async Task ExecuteAsync()
    {
        // As with the other tree commands, a missing view turns execution into a no-op.
        if (InteractionManager.InteractionContext?.TreeView != null)
            await InteractionManager.InteractionContext.TreeView.LocateActiveThoughtAsync();
    }
}
