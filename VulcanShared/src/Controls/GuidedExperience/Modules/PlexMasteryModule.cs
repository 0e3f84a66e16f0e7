using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using WelreLio.Core.GuidedExperience;
using VulcanShared.Control;
using VulcanShared.Pages.BrainView;

namespace VulcanShared.Controls.GuidedExperience.Modules;

/// <summary>
/// Comprehensive Plex guided experience. Walks the user through the
/// Plex surface — what the gates around a thought are, what each gate
/// position means, creating and linking thoughts, structure vs. cross
/// links, thought properties, multi-select and the context menus.
/// </summary>
public static class PlexMasteryModule
{
    public const string ModuleId = "plex-mastery";

    /// <summary>
    /// The list order is the tour order. The linking-setup step must stay ahead of every step whose
    /// IsVisible calls HasSampleThoughts, because only SeedHomeAndSampleThoughtsAsync writes
    /// "sampleThoughtIds".
    /// </summary>
    public static GuidedModule Build(IServiceProvider serviceProvider)
    {
        return new GuidedModule
        {
            Id = ModuleId,
            TitleKey = "PlexMasteryModule.Title",
            DescriptionKey = "PlexMasteryModule.Description",
            Trigger = GuidedModuleTrigger.Manual,
            Version = 1,
            EstimatedMinutes = 8,
            Steps = new List<GuidedStep>
            {
                BuildWelcomeStep(),
                BuildGatesOverviewStep(serviceProvider),
                BuildGatePositionsStep(serviceProvider),
                BuildTryCreateChildStep(serviceProvider),
                BuildCreateThoughtDialogStep(serviceProvider),
                BuildThoughtCreatedStep(serviceProvider),
                BuildLinkingSetupStep(serviceProvider),
                BuildLinkingIntroStep(serviceProvider),
                BuildTryLinkThoughtsStep(serviceProvider),
                BuildLinkCreatedStep(serviceProvider),
                BuildLinkTypesExplainedStep(serviceProvider),
                BuildLinkingCleanupStep(serviceProvider),
                BuildPropertiesIntroStep(serviceProvider),
                BuildPropertiesDialogStep(serviceProvider),
                BuildDismissPropertiesStep(serviceProvider),
                BuildAltClickStep(serviceProvider),
                BuildMultiSelectIntroStep(serviceProvider),
                BuildSelectionPanelStep(serviceProvider),
                BuildTrySelectionContextMenuStep(serviceProvider),
                BuildSelectionContextMenuStep(serviceProvider),
                BuildSelectionActionsStep(serviceProvider),
                BuildContextMenuIntroStep(serviceProvider),
                BuildContextMenuStep(serviceProvider),
                BuildNavigationTipStep(),
                BuildCompleteStep(),
            },
        };
    }

    // ── Step builders ────────────────────────────────────────────────

    private static GuidedStep BuildWelcomeStep() => new()
    {
        Id = "welcome",
        Type = GuidedStepType.Dialog,
        TitleKey = "PlexMasteryModule.Title",
        ContentKey = "PlexMasteryModule.Welcome.Content",
        AllowBack = false,
    };

    private static GuidedStep BuildGatesOverviewStep(IServiceProvider _) => new()
    {
        Id = "gates-overview",
        Type = GuidedStepType.Spotlight,
        TitleKey = "PlexMasteryModule.GatesOverview.Title",
        ContentKey = "PlexMasteryModule.GatesOverview.Content",
        Highlight = new GuidedStepHighlight
        {
            // Highlight the active thought so the user sees the gates
            // around it.
            CssSelector = "[data-active-thought]",
            PaddingPx = 36,
            TooltipPosition = GuidedTooltipPosition.Bottom,
        },
        OnEnter = async ctx =>
        {
            // Both the service provider and the VulcanJS service may be absent. The gate overlay
            // is then skipped instead of failing the step.
            var js = ctx.ServiceProvider?.GetService<VulcanJS>();
            if (js != null)
                await js.PlexAnimatorInvokeVoidAsync("showGateHighlights");
        },
        OnExit = async ctx =>
        {
            // Paired with the show call on entry, so the gate overlay does not outlive this step.
            var js = ctx.ServiceProvider?.GetService<VulcanJS>();
            if (js != null)
                await js.PlexAnimatorInvokeVoidAsync("removeGateHighlights");
        },
    };

    private static GuidedStep BuildGatePositionsStep(IServiceProvider _) => new()
    {
        Id = "gate-positions",
        Type = GuidedStepType.Spotlight,
        TitleKey = "PlexMasteryModule.GatePositions.Title",
        ContentKey = "PlexMasteryModule.GatePositions.Content",
        Highlight = new GuidedStepHighlight
        {
            CssSelector = "[data-active-thought]",
            PaddingPx = 36,
            TooltipPosition = GuidedTooltipPosition.Bottom,
        },
        OnEnter = async ctx =>
        {
            // This step shows and clears the gate highlights on its own, so the overlay is present
            // whenever it is on screen. Moving here from gates-overview clears the overlay on that
            // step's exit and shows it again on this step's entry.
            var js = ctx.ServiceProvider?.GetService<VulcanJS>();
            if (js != null)
                await js.PlexAnimatorInvokeVoidAsync("showGateHighlights");
        },
        OnExit = async ctx =>
        {
            var js = ctx.ServiceProvider?.GetService<VulcanJS>();
            if (js != null)
                await js.PlexAnimatorInvokeVoidAsync("removeGateHighlights");
        },
    };

    /// <summary>
    /// Focus on welrelio's home thought and seed three child thoughts so
    /// subsequent steps (linking, cleanup) have something real to operate on.
    /// </summary>
    private static async Task SeedHomeAndSampleThoughtsAsync(GuidedExperienceContext ctx)
    {
        // With no brain page or brain context this returns before "sampleThoughtIds" is written.
        // HasSampleThoughts then reports false, and the linking steps are skipped rather than
        // shown with nothing to link.
        var brainPageLocator = ctx.ServiceProvider?.GetService<BrainPageLocator>();
        var brainContext = brainPageLocator?.Current?.BrainContext;
        if (brainContext == null)
            return;

        // Focus on Brain.HomeThoughtId, falling back to the current
        // thought's first parent, then the active thought.
        Guid home = brainContext.BrainGraph?.Brain?.HomeThoughtId ?? Guid.Empty;
        // Fallback order: welrelio's HomeThoughtId, then the current thought's first parent, then
        // the active thought. The ?? applies to the nullable parent id, so a missing graph, a
        // missing parent list or an empty parent list all land on ActiveThoughtId.
        if (home == Guid.Empty)
        {
            home = brainContext.CurrentThoughtGraph?.Parents?.FirstOrDefault()?.Id
                ?? brainContext.ActiveThoughtId;
        }
        ctx.Data["homeThoughtId"] = home;

        // The sample children are created only after the home thought has been activated and a
        // fixed 500 ms pause has passed.
        await brainContext.ActivateThoughtAsync(home);
        await Task.Delay(500);

        var ids = new List<Guid>();
        string[] names = { "Travel", "Photography", "Budget" };
        foreach (var name in names)
        {
            // Each name is tried on its own. A throw skips only that name, and the loop goes on to
            // the next one.
            try
            {
                var response = await brainContext.CreateThoughtAsync(
                    home,
                    WelreLio.Core.Model.LinkRelation.Child,
                    name,
                    WelreLio.Core.Model.ThoughtKind.Normal,
                    null,
                    autoCapitalize: false,
                    processForMultiplesAndLabels: false,
                    activate: true);
                // A null response, or one with no thoughts, adds nothing. Only the first returned
                // thought's Id is kept, so the list holds only the creations that succeeded, in
                // the order Travel, Photography, Budget.
                if (response?.Thoughts?.Any() == true)
                    ids.Add(response.Thoughts.First().Id);
            }
            catch { /* best-effort */ }
        }
        // Written whenever a brain context exists, even when it is empty. An empty or one-item
        // list hides the linking steps the same way a missing entry does.
        ctx.Data["sampleThoughtIds"] = ids;
    }

    private static bool HasSampleThoughts(GuidedExperienceContext ctx)
    {
        if (!ctx.Data.TryGetValue("sampleThoughtIds", out var v)) return false;
        // The lifted comparison is false when the entry is not a List<Guid>, because null >= 2 is
        // false. The linking steps therefore need at least two of the three seeds. If only
        // "Budget" fails, the count is 2 and they show; if two fail, the count is 1 and they are
        // all hidden.
        return (v as List<Guid>)?.Count >= 2;
    }

    /// <summary>
    /// No Next-driven action here. The step waits for the "create-thought-dialog-shown" event, and
    /// dimming and blur are off so the map stays visible.
    /// </summary>
    private static GuidedStep BuildTryCreateChildStep(IServiceProvider _) => new()
    {
        Id = "try-create-child",
        Type = GuidedStepType.Spotlight,
        TitleKey = "PlexMasteryModule.TryCreateChild.Title",
        ContentKey = "PlexMasteryModule.TryCreateChild.Content",
        Highlight = new GuidedStepHighlight
        {
            // Highlight the plex animator surface so the user has a feel for
            // the workspace before the create dialog opens.
            ElementId = "plexContainer",
            PaddingPx = 1,
            TooltipPosition = GuidedTooltipPosition.Auto,
        },
        AutoAdvanceOnEvent = "create-thought-dialog-shown",
        DimBackground = false,
        BlurBackground = false,
    };

    /// <summary>
    /// Moves on only after the "plex-thought-created" event, that is, after a thought has actually
    /// been created from the dialog.
    /// </summary>
    private static GuidedStep BuildCreateThoughtDialogStep(IServiceProvider _) => new()
    {
        Id = "create-thought-dialog",
        Type = GuidedStepType.Spotlight,
        TitleKey = "PlexMasteryModule.CreateThoughtDialog.Title",
        ContentKey = "PlexMasteryModule.CreateThoughtDialog.Content",
        Highlight = new GuidedStepHighlight
        {
            CssSelector = ".popup-window",
            PaddingPx = 24,
            TooltipPosition = GuidedTooltipPosition.Bottom,
        },
        // Wait for a real create to happen before moving to the next
        // step.
        AutoAdvanceOnEvent = "plex-thought-created",
        DimBackground = false,
        BlurBackground = false,
    };

    private static GuidedStep BuildThoughtCreatedStep(IServiceProvider _) => new()
    {
        Id = "thought-created",
        Type = GuidedStepType.Spotlight,
        TitleKey = "PlexMasteryModule.ThoughtCreated.Title",
        ContentKey = "PlexMasteryModule.ThoughtCreated.Content",
        Highlight = new GuidedStepHighlight
        {
            ElementId = "plexContainer",
            PaddingPx = 1,
            TooltipPosition = GuidedTooltipPosition.Auto,
        },
        BlurBackground = false,
        DimBackground = false,
    };

    /// <summary>
    /// Custom step with AutoAdvance and no text. It exists to run the seeding on entry, after the
    /// user's own create and before the linking steps check for samples.
    /// </summary>
    private static GuidedStep BuildLinkingSetupStep(IServiceProvider _) => new()
    {
        Id = "linking-setup",
        Type = GuidedStepType.Dialog,
        AutoAdvance = true,
        OnEnter = async ctx =>
        {
            // Seed three child thoughts so the subsequent linking steps
            // have something to operate on.
            await SeedHomeAndSampleThoughtsAsync(ctx);
        },
    };

    /// <summary>
    /// Shown only when HasSampleThoughts finds at least two seeded ids.
    /// </summary>
    private static GuidedStep BuildLinkingIntroStep(IServiceProvider _) => new()
    {
        Id = "linking-intro",
        Type = GuidedStepType.Spotlight,
        TitleKey = "PlexMasteryModule.LinkingIntro.Title",
        ContentKey = "PlexMasteryModule.LinkingIntro.Content",
        Highlight = new GuidedStepHighlight
        {
            ElementId = "plexContainer",
            PaddingPx = 1,
            TooltipPosition = GuidedTooltipPosition.Auto,
        },
        DimBackground = false,
        BlurBackground = false,
        IsVisible = ctx => HasSampleThoughts(ctx),
    };

    /// <summary>
    /// Advances only on the "link-created" event. It is hidden together with the other linking
    /// steps when fewer than two samples exist, so the user is never asked to link with nothing
    /// seeded.
    /// </summary>
    private static GuidedStep BuildTryLinkThoughtsStep(IServiceProvider _) => new()
    {
        Id = "try-link-thoughts",
        Type = GuidedStepType.Spotlight,
        TitleKey = "PlexMasteryModule.TryLinkThoughts.Title",
        ContentKey = "PlexMasteryModule.TryLinkThoughts.Content",
        Highlight = new GuidedStepHighlight
        {
            ElementId = "plexContainer",
            PaddingPx = 1,
            TooltipPosition = GuidedTooltipPosition.Auto,
        },
        AutoAdvanceOnEvent = "link-created",
        // The user advances by linking two thoughts (the link-created
        // event auto-continues the module).
        DimBackground = false,
        BlurBackground = false,
        IsVisible = ctx => HasSampleThoughts(ctx),
    };

    /// <summary>
    /// Same visibility rule as the other linking steps.
    /// </summary>
    private static GuidedStep BuildLinkCreatedStep(IServiceProvider _) => new()
    {
        Id = "link-created",
        Type = GuidedStepType.Spotlight,
        TitleKey = "PlexMasteryModule.LinkCreated.Title",
        ContentKey = "PlexMasteryModule.LinkCreated.Content",
        Highlight = new GuidedStepHighlight
        {
            ElementId = "plexContainer",
            PaddingPx = 1,
            TooltipPosition = GuidedTooltipPosition.Auto,
        },
        BlurBackground = false,
        DimBackground = false,
        IsVisible = ctx => HasSampleThoughts(ctx),
    };

    /// <summary>
    /// Explain Structure vs. Cross links once the user has actually formed
    /// one. Pure mental model — no UI to look at — so it works fine as
    /// its own Stage without an anchor.
    /// </summary>
    private static GuidedStep BuildLinkTypesExplainedStep(IServiceProvider _) => new()
    {
        Id = "link-types-explained",
        Type = GuidedStepType.Dialog,
        TitleKey = "PlexMasteryModule.LinkTypesExplained.Title",
        ContentKey = "PlexMasteryModule.LinkTypesExplained.Content",
        BlurBackground = false,
        DimBackground = false,
    };

    /// <summary>
    /// Cleanup beat between the linking discussions and the entry into
    /// properties, rendered by its own content component.
    /// </summary>
    private static GuidedStep BuildLinkingCleanupStep(IServiceProvider _) => new()
    {
        Id = "linking-complete",
        Type = GuidedStepType.Dialog,
        CustomContentComponent = typeof(LinkingCleanupContent),
        BlurBackground = false,
        DimBackground = false,
        IsVisible = ctx => HasSampleThoughts(ctx),
    };

    /// <summary>
    /// Advances on "properties-dialog-shown", so the properties-dialog step that follows always
    /// starts with the dialog open.
    /// </summary>
    private static GuidedStep BuildPropertiesIntroStep(IServiceProvider _) => new()
    {
        Id = "properties-intro",
        Type = GuidedStepType.Spotlight,
        TitleKey = "PlexMasteryModule.PropertiesIntro.Title",
        ContentKey = "PlexMasteryModule.PropertiesIntro.Content",
        // Target the thought pane whose context menu triggers Properties.
        Highlight = new GuidedStepHighlight
        {
            CssSelector = "[data-active-thought]",
            PaddingPx = 24,
            TooltipPosition = GuidedTooltipPosition.Bottom,
        },
        AutoAdvanceOnEvent = "properties-dialog-shown",
        DimBackground = false,
        BlurBackground = false,
    };

    private static GuidedStep BuildPropertiesDialogStep(IServiceProvider _) => new()
    {
        Id = "properties-dialog",
        Type = GuidedStepType.Spotlight,
        TitleKey = "PlexMasteryModule.PropertiesDialog.Title",
        ContentKey = "PlexMasteryModule.PropertiesDialog.Content",
        Highlight = new GuidedStepHighlight
        {
            CssSelector = ".dialog-base",
            PaddingPx = 12,
            TooltipPosition = GuidedTooltipPosition.Bottom,
        },
    };

    /// <summary>
    /// Must follow properties-dialog. It waits for "properties-dialog-dismissed", which fires when
    /// the dialog closes.
    /// </summary>
    private static GuidedStep BuildDismissPropertiesStep(IServiceProvider _) => new()
    {
        Id = "dismiss-properties",
        Type = GuidedStepType.Spotlight,
        TitleKey = "PlexMasteryModule.DismissProperties.Title",
        ContentKey = "PlexMasteryModule.DismissProperties.Content",
        Highlight = new GuidedStepHighlight
        {
            ElementId = "plexContainer",
            PaddingPx = 1,
            TooltipPosition = GuidedTooltipPosition.Auto,
        },
        AutoAdvanceOnEvent = "properties-dialog-dismissed",
        // The user closes the dialog to continue (auto-advance fires on
        // close).
        DimBackground = false,
        BlurBackground = false,
    };

    private static GuidedStep BuildAltClickStep(IServiceProvider _) => new()
    {
        Id = "alt-click",
        Type = GuidedStepType.Dialog,
        TitleKey = "PlexMasteryModule.AltClick.Title",
        ContentKey = "PlexMasteryModule.AltClick.Content",
    };

    /// <summary>
    /// Advances on "multiple-thoughts-selected". The selection-panel steps that follow anchor to
    /// "selected-thoughts-panel", so they rely on a multi-selection existing.
    /// </summary>
    private static GuidedStep BuildMultiSelectIntroStep(IServiceProvider _) => new()
    {
        Id = "multi-select-intro",
        Type = GuidedStepType.Spotlight,
        TitleKey = "PlexMasteryModule.MultiSelectIntro.Title",
        ContentKey = "PlexMasteryModule.MultiSelectIntro.Content",
        Highlight = new GuidedStepHighlight
        {
            ElementId = "plexContainer",
            PaddingPx = 1,
            TooltipPosition = GuidedTooltipPosition.Auto,
        },
        AutoAdvanceOnEvent = "multiple-thoughts-selected",
        // Advances once the user has selected multiple thoughts.
        DimBackground = false,
        BlurBackground = false,
    };

    private static GuidedStep BuildSelectionPanelStep(IServiceProvider _) => new()
    {
        Id = "selection-panel",
        Type = GuidedStepType.Spotlight,
        TitleKey = "PlexMasteryModule.SelectionPanel.Title",
        ContentKey = "PlexMasteryModule.SelectionPanel.Content",
        Highlight = new GuidedStepHighlight
        {
            ElementId = "selected-thoughts-panel",
            PaddingPx = 8,
            TooltipPosition = GuidedTooltipPosition.Auto,
        },
        DimBackground = false,
        BlurBackground = false,
    };

    /// <summary>
    /// Invitation to open the selection context menu; advances once the
    /// menu is shown.
    /// </summary>
    private static GuidedStep BuildTrySelectionContextMenuStep(IServiceProvider _) => new()
    {
        Id = "try-selection-context-menu",
        Type = GuidedStepType.Spotlight,
        TitleKey = "PlexMasteryModule.TrySelectionContextMenu.Title",
        ContentKey = "PlexMasteryModule.TrySelectionContextMenu.Content",
        // Anchor to the selected-thoughts panel.
        Highlight = new GuidedStepHighlight
        {
            ElementId = "selected-thoughts-panel",
            PaddingPx = 8,
            TooltipPosition = GuidedTooltipPosition.Auto,
        },
        AutoAdvanceOnEvent = "selection-context-menu-shown",
        DimBackground = false,
        BlurBackground = false,
    };

    /// <summary>
    /// Reached after the "selection-context-menu-shown" event, so the menu is expected to be open
    /// inside .popup-window.
    /// </summary>
    private static GuidedStep BuildSelectionContextMenuStep(IServiceProvider _) => new()
    {
        Id = "selection-context-menu",
        Type = GuidedStepType.Spotlight,
        TitleKey = "PlexMasteryModule.SelectionContextMenu.Title",
        ContentKey = "PlexMasteryModule.SelectionContextMenu.Content",
        Highlight = new GuidedStepHighlight
        {
            // The animator renders the menu inside .popup-window.
            CssSelector = ".popup-window",
            PaddingPx = 12,
            TooltipPosition = GuidedTooltipPosition.Auto,
        },
        DimBackground = false,
        BlurBackground = false,
        // Hide the selection menu when the step exits so it doesn't stay
        // open during the following steps.
        OnExit = async ctx =>
        {
            // Every hop is null-conditional. Exiting is a no-op when the page, the plex control or
            // _selectedThoughtsPanel is missing.
            var brainPage = ctx.ServiceProvider?.GetService<BrainPageLocator>()?.Current;
            if (brainPage != null)
            {
                brainPage.PlexControl?._selectedThoughtsPanel?.HideContextMenu(string.Empty);
            }
        },
    };

    /// <summary>
    /// Demonstrates selection actions as a normal Stage so the user can
    /// read about them without acting mid-tour.
    /// </summary>
    private static GuidedStep BuildSelectionActionsStep(IServiceProvider _) => new()
    {
        Id = "selection-actions",
        Type = GuidedStepType.Dialog,
        TitleKey = "PlexMasteryModule.SelectionActions.Title",
        ContentKey = "PlexMasteryModule.SelectionActions.Content",
        DimBackground = false,
        BlurBackground = false,
        // Cleanup on exit: deselect the multi-selection so the user
        // doesn't end the module with the same thoughts still
        // highlighted.
        OnExit = async ctx =>
        {
            // Clears the multi-selection with an empty list, in the plex too. The context-menu
            // steps that follow then start from a single thought rather than the selection.
            var brainPage = ctx.ServiceProvider?.GetService<BrainPageLocator>()?.Current;
            if (brainPage != null)
            {
                await brainPage.SetSelectedThoughtIdsAsync(new List<Guid>(), updatePlex: true);
            }
        },
    };

    /// <summary>
    /// Intro for the context menu — invites the user to right-click a
    /// thought. Auto-advances as soon as the thought context menu opens.
    /// </summary>
    private static GuidedStep BuildContextMenuIntroStep(IServiceProvider _) => new()
    {
        Id = "context-menu-intro",
        Type = GuidedStepType.Spotlight,
        TitleKey = "PlexMasteryModule.ContextMenuIntro.Title",
        ContentKey = "PlexMasteryModule.ContextMenuIntro.Content",
        Highlight = new GuidedStepHighlight
        {
            ElementId = "plexContainer",
            PaddingPx = 1,
            TooltipPosition = GuidedTooltipPosition.Auto,
        },
        AutoAdvanceOnEvent = "thought-context-menu-shown",
        DimBackground = false,
        BlurBackground = false,
    };

    /// <summary>
    /// Reached only after the "thought-context-menu-shown" event, so the thought menu is open when
    /// this step starts.
    /// </summary>
    private static GuidedStep BuildContextMenuStep(IServiceProvider _) => new()
    {
        Id = "context-menu",
        Type = GuidedStepType.Spotlight,
        TitleKey = "PlexMasteryModule.ContextMenu.Title",
        ContentKey = "PlexMasteryModule.ContextMenu.Content",
        // The animator's ThoughtContextMenu renders inside .popup-window;
        // anchor the highlight there so the user can see the actual options.
        Highlight = new GuidedStepHighlight
        {
            CssSelector = ".popup-window",
            PaddingPx = 12,
            TooltipPosition = GuidedTooltipPosition.Auto,
        },
        // Hide the animator's thought context menu on exit so it
        // doesn't linger during the navigation tip and the completion card.
        OnExit = async ctx =>
        {
            // Without a current brain page there is no menu to hide.
            var brainPage = ctx.ServiceProvider?.GetService<BrainPageLocator>()?.Current;
            if (brainPage == null) return;
            brainPage.PlexContextMenuControl?.HideAllMenus();
        },
    };

    private static GuidedStep BuildNavigationTipStep() => new()
    {
        Id = "navigation-tip",
        Type = GuidedStepType.Dialog,
        TitleKey = "PlexMasteryModule.NavigationTip.Title",
        ContentKey = "PlexMasteryModule.NavigationTip.Content",
    };

    /// <summary>
    /// The last step uses its own content component and has no title key. Back is disabled, so the
    /// tour ends here.
    /// </summary>
    private static GuidedStep BuildCompleteStep() => new()
    {
        Id = "complete",
        Type = GuidedStepType.Dialog,
        ContentKey = "PlexMasteryModule.Complete.Content",
        CustomContentComponent = typeof(PlexMasteryCompleteContent),
        AllowBack = false,
    };
}
