using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core.GuidedExperience;
using WelreLio.Core.Model;
using VulcanShared.Control;
using VulcanShared.Model;

namespace VulcanShared.Controls.GuidedExperience.Modules;

/// <summary>
/// Mastering Content Area — a 21-step tour of the content area: the
/// properties header, the icon picker, hero images, notes, the editor
/// toolbar, attachments and view modes. Welcome switches to the expanded
/// content view; complete shows the tools panel again and restores the
/// user's edit-controls setting.
/// </summary>
public static class ContentAreaModule
{
    public const string ModuleId = "content-area-mastery";

    /// <summary>
    /// Picks the tooltip side for content-area steps, depending on whether
    /// the current page is on the content location.
    /// contentSide=false requests the OPPOSITE edge.
    /// </summary>
    private static GuidedTooltipPosition PlexAdjacentPosition(
        GuidedExperienceContext ctx, bool contentSide)
    {
        // Anchor on the CURRENT page from the locator.
        var page = ctx.ServiceProvider?.GetService<BrainPageLocator>()?.Current;
        // A null page covers three cases: no ServiceProvider, no BrainPageLocator registered, or
        // no current page. All of them count as not on the content side, so the tooltip goes Right
        // for contentSide=true and Left for false.
        var plexOnContentSide = page != null
            && page.NavLocation == NavLocation.Notes;
        // The two branches mirror each other. Whatever edge contentSide=true picks for a given
        // page, contentSide=false picks the other.
        if (contentSide)
        {
            return plexOnContentSide
                ? GuidedTooltipPosition.Left     // Plex on the content column: the area is to the right
                : GuidedTooltipPosition.Right;   // Plex elsewhere: the content column is on the left
        }
        // Mirror of the branch above. For the same page this always returns the side that
        // contentSide=true does not.
        return plexOnContentSide
            ? GuidedTooltipPosition.Right
            : GuidedTooltipPosition.Left;
    }

    public static GuidedModule Build(IServiceProvider? serviceProvider)
    {
        // List order is the tour order; 21 entries, matching the count in the summary above. Step
        // Ids are referenced as plain strings. try-set-icon, icon-menu and stock-icon-dialog all
        // set SkipToStepId to "hero-image-tip", so renaming or removing that step needs those
        // three updated. Those same three steps, plus notes-section, attachments-intro and
        // complete, turn off dim and blur.
        return new GuidedModule
        {
            Id = ModuleId,
            TitleKey = "ContentAreaModule.Title",
            DescriptionKey = "ContentAreaModule.Description",
            Trigger = GuidedModuleTrigger.Manual,
            Version = 1,
            EstimatedMinutes = 5,
            Steps = new List<GuidedStep>
            {
                new()
                {
                    // The Expanded layout set here is paired with the tools-panel reset in
                    // complete. Neither welcome nor content-overview allows Back, so the user
                    // cannot step back into this OnEnter from the next step.
                    Id = "welcome",
                    Type = GuidedStepType.Dialog,
                    ContentKey = "ContentAreaModule.Welcome.Content",
                    CustomContentComponent = typeof(ContentAreaWelcomeContent),
                    AllowBack = false,
                    OnEnter = async ctx =>
                    {
                        // Switch to the expanded content layout so the content
                        // area fills the screen for the rest of the tour.
                        var page = ctx.ServiceProvider?.GetService<BrainPageLocator>()?.Current;
                        // With no current page the layout switch is skipped and the tour goes on
                        // in whatever layout is already showing. Later highlights such as
                        // contentAreaOuter then depend on that layout.
                        if (page is not null)
                            await page.UpdateContentViewModeAsync(WelreLio.Core.Model.ContentViewMode.Content);
                    }
                },
                new()
                {
                    Id = "content-overview",
                    Type = GuidedStepType.Tooltip,
                    TitleKey = "ContentAreaModule.ContentOverview.Title",
                    ContentKey = "ContentAreaModule.ContentOverview.Content",
                    // Highlight the whole content area.
                    Highlight = new GuidedStepHighlight
                    {
                        ElementId = "contentAreaOuter",
                        PaddingPx = 1,
                        TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, true)
                    },
                    AllowBack = false
                },
                new()
                {
                    Id = "properties-header",
                    Type = GuidedStepType.Tooltip,
                    TitleKey = "ContentAreaModule.PropertiesHeader.Title",
                    ContentKey = "ContentAreaModule.PropertiesHeader.Content",
                    // Anchored on the display header row (icon + title + buttons).
                    Highlight = new GuidedStepHighlight
                    {
                        ElementId = "thought-properties-display",
                        PaddingPx = 4,
                        TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, true)
                    },
                    // Advance once the thought name gets focus.
                    AutoAdvanceOnEvent = "thought-name-focused"
                },
                new()
                {
                    // The identity row: title plus its inline action dots.
                    Id = "name-and-share-row",
                    Type = GuidedStepType.Tooltip,
                    TitleKey = "ContentAreaModule.NameAndShareRow.Title",
                    ContentKey = "ContentAreaModule.NameAndShareRow.Content",
                    Highlight = new GuidedStepHighlight
                    {
                        ElementId = "name-row",
                        PaddingPx = 6,
                        TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, true)
                    },
                    // Turn on the always-visible edit controls for the tour.
                    OnEnter = async ctx =>
                    {
                        // The stash key must match, character for character, the key read in the
                        // complete step, or the restore silently does nothing. If VulcanClientInfo
                        // can't be resolved, nothing is stashed and the setting is left alone.
                        // Complete then finds no entry and also leaves it alone.
                        if (ctx.ServiceProvider?.GetService<VulcanClientInfo>() is { } clientInfo)
                        {
                            // Stash the user's prior value so the complete step
                            // can restore it. Only the first entry stashes, so going Back into
                            // this step keeps the user's own value.
                            if (!ctx.Data.ContainsKey("original-always-show-edit-controls"))
                                ctx.Data["original-always-show-edit-controls"] = clientInfo.UserSettings.AlwaysShowEditControls;
                            // This runs after the stash line so that ctx.Data holds the user's own
                            // value rather than true. It changes the live UserSettings object in
                            // place.
                            clientInfo.UserSettings.AlwaysShowEditControls = true;
                        }
                        // There is no awaited work in this handler. The await keeps the async
                        // lambda returning a Task without the compiler warning for an async method
                        // that never awaits.
                        await Task.CompletedTask;
                    }
                },
                new()
                {
                    // The label field.
                    Id = "label-field",
                    Type = GuidedStepType.Tooltip,
                    TitleKey = "ContentAreaModule.LabelField.Title",
                    ContentKey = "ContentAreaModule.LabelField.Content",
                    Highlight = new GuidedStepHighlight
                    {
                        ElementId = "label-row",
                        PaddingPx = 6,
                        TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, true)
                    }
                },
                new()
                {
                    // The type/tag/icon buttons.
                    Id = "type-tag-icon-buttons",
                    Type = GuidedStepType.Tooltip,
                    TitleKey = "ContentAreaModule.TypeTagIconButtons.Title",
                    ContentKey = "ContentAreaModule.TypeTagIconButtons.Content",
                    Highlight = new GuidedStepHighlight
                    {
                        ElementId = "type-tag-icon-buttons",
                        PaddingPx = 6,
                        TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, true)
                    }
                },
                new()
                {
                    // The round action buttons of the attributes row. Explain-only.
                    Id = "property-action-buttons",
                    Type = GuidedStepType.Tooltip,
                    TitleKey = "ContentAreaModule.PropertyActionButtons.Title",
                    ContentKey = "ContentAreaModule.PropertyActionButtons.Content",
                    Highlight = new GuidedStepHighlight
                    {
                        ElementId = "property-action-buttons",
                        PaddingPx = 6,
                        TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, true)
                    }
                },
                new()
                {
                    // Highlight-free: the context menu is a browser affordance
                    // the tour can't safely summon.
                    Id = "context-menu-tip",
                    Type = GuidedStepType.Dialog,
                    TitleKey = "ContentAreaModule.ContextMenuTip.Title",
                    ContentKey = "ContentAreaModule.ContextMenuTip.Content"
                },
                new()
                {
                    // Highlight the icon picker; opening its menu advances.
                    Id = "try-set-icon",
                    Type = GuidedStepType.Tooltip,
                    TitleKey = "ContentAreaModule.TrySetIcon.Title",
                    ContentKey = "ContentAreaModule.TrySetIcon.Content",
                    Highlight = new GuidedStepHighlight
                    {
                        ElementId = "thought-icon-button",
                        PaddingPx = 8,
                        TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, true)
                    },
                    AutoAdvanceOnEvent = "icon-menu-shown",
                    // No dim/blur: this step is about clicking a real control,
                    // so the backdrop masks stay off.
                    SkipToStepId = "hero-image-tip",
                    DimBackground = false,
                    BlurBackground = false
                },
                new()
                {
                    // Highlight the icon menu that just opened (.popup-window).
                    Id = "icon-menu",
                    Type = GuidedStepType.Tooltip,
                    TitleKey = "ContentAreaModule.IconMenu.Title",
                    ContentKey = "ContentAreaModule.IconMenu.Content",
                    Highlight = new GuidedStepHighlight
                    {
                        CssSelector = ".popup-window",
                        PaddingPx = 12,
                        TooltipPosition = GuidedTooltipPosition.Right
                    },
                    AutoAdvanceOnEvent = "select-stock-icon-dialog-shown",
                    SkipToStepId = "hero-image-tip",
                    DimBackground = false,
                    BlurBackground = false
                },
                new()
                {
                    // The icon-gallery dialog (.dialog-base); picking an icon
                    // advances.
                    Id = "stock-icon-dialog",
                    Type = GuidedStepType.Tooltip,
                    TitleKey = "ContentAreaModule.StockIconDialog.Title",
                    ContentKey = "ContentAreaModule.StockIconDialog.Content",
                    Highlight = new GuidedStepHighlight
                    {
                        CssSelector = ".dialog-base",
                        PaddingPx = 0,
                        TooltipPosition = GuidedTooltipPosition.Right
                    },
                    AutoAdvanceOnEvent = "stock-icon-selected",
                    SkipToStepId = "hero-image-tip",
                    DimBackground = false,
                    BlurBackground = false
                },
                new()
                {
                    // icon-container wraps the thought icon.
                    Id = "icon-result",
                    Type = GuidedStepType.Tooltip,
                    TitleKey = "ContentAreaModule.IconResult.Title",
                    ContentKey = "ContentAreaModule.IconResult.Content",
                    Highlight = new GuidedStepHighlight
                    {
                        ElementId = "icon-container",
                        PaddingPx = 8,
                        TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, true)
                    }
                },
                new()
                {
                    // "Choose a picture" tip.
                    Id = "hero-image-tip",
                    Type = GuidedStepType.Dialog,
                    TitleKey = "ContentAreaModule.HeroImageTip.Title",
                    ContentKey = "ContentAreaModule.HeroImageTip.Content"
                },
                new()
                {
                    // The notes area.
                    Id = "notes-section",
                    Type = GuidedStepType.Tooltip,
                    TitleKey = "ContentAreaModule.NotesSection.Title",
                    ContentKey = "ContentAreaModule.NotesSection.Content"
                    // attachments-and-note-section is the container of the
                    // attachments and notes.
                    ,
                    Highlight = new GuidedStepHighlight
                    {
                        ElementId = "attachments-and-note-section",
                        PaddingPx = 4,
                    TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, true)
                    }
                    ,
                    DimBackground = false,
                    BlurBackground = false
                },
                new()
                {
                    // The Venus editor's toolbar, rendered inline at the top
                    // of the notes area (#venus-editor-toolbar-container).
                    Id = "editor-toolbar",
                    Type = GuidedStepType.Tooltip,
                    TitleKey = "ContentAreaModule.EditorToolbar.Title",
                    ContentKey = "ContentAreaModule.EditorToolbar.Content",
                    Highlight = new GuidedStepHighlight
                    {
                        ElementId = "venus-editor-toolbar-container",
                        PaddingPx = 2,
                        TooltipPosition = GuidedTooltipPosition.Right
                    }
                },
                new()
                {
                    Id = "keyboard-tips",
                    Type = GuidedStepType.Dialog,
                    TitleKey = "ContentAreaModule.KeyboardTips.Title",
                    ContentKey = "ContentAreaModule.KeyboardTips.Content"
                },
                new()
                {
                    // AttachmentsIntro → AttachmentsPreview → ViewModes:
                    // the last cluster of the content-area tour.
                    Id = "attachments-intro",
                    Type = GuidedStepType.Tooltip,
                    TitleKey = "ContentAreaModule.AttachmentsIntro.Title",
                    ContentKey = "ContentAreaModule.AttachmentsIntro.Content",
                    // Highlight the whole outer column.
                    Highlight = new GuidedStepHighlight
                    {
                        ElementId = "contentAreaOuter",
                        PaddingPx = 1,
                        TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, true)
                    }
                    ,
                    DimBackground = false,
                    BlurBackground = false
                },
                new()
                {
                    Id = "attachments-preview",
                    Type = GuidedStepType.Dialog,
                    TitleKey = "ContentAreaModule.AttachmentsPreview.Title",
                    ContentKey = "ContentAreaModule.AttachmentsPreview.Content"
                },
                new()
                {
                    // The view-mode buttons (#toolbar-section), tooltip to the
                    // right.
                    Id = "view-modes",
                    Type = GuidedStepType.Tooltip,
                    TitleKey = "ContentAreaModule.ViewModes.Title",
                    ContentKey = "ContentAreaModule.ViewModes.Content",
                    Highlight = new GuidedStepHighlight
                    {
                        ElementId = "toolbar-section",
                        PaddingPx = 0,
                        TooltipPosition = GuidedTooltipPosition.Right
                    }
                },
                new()
                {
                    // The backlinks strip.
                    Id = "backlinks-tip",
                    Type = GuidedStepType.Dialog,
                    TitleKey = "ContentAreaModule.BacklinksTip.Title",
                    ContentKey = "ContentAreaModule.BacklinksTip.Content"
                },
                new()
                {
                    Id = "complete",
                    Type = GuidedStepType.Dialog,
                    ContentKey = "ContentAreaModule.Complete.Content",
                    CustomContentComponent = typeof(ContentAreaCompleteContent),
                    // The custom content is the surface; the inner dialog
                    // chrome is suppressed.
                    HideDialogChrome = true,
                    // No blur and no dim on the finishing step.
                    BlurBackground = false,
                    DimBackground = false,
                    OnEnter = ctx =>
                    {
                        // The tour starts content-only (welcome -> Expanded);
                        // the Complete step shows the tools panel again.
                        if (ctx.ServiceProvider?.GetService<BrainPageLocator>()?.Current is { } page)
                        {
                            // Only visibility and the panel type are set here. The ToolsPanelType
                            // is fixed to FinctionalFolders no matter which panel was open before
                            // the tour. The Expanded content view mode from welcome is not changed
                            // back in this handler.
                            page.SetToolsPanelHidden(false);
                            // Runs after the unhide call. Both calls only happen when a current
                            // page exists; without one the tools panel stays as it was.
                            page.SetToolsPanel(WelreLio.Core.Model.ToolsPanelType.FinctionalFolders);
                        }
                        // Restore the user's edit-controls setting stashed
                        // when the tour turned it on.
                        if (ctx.Data.TryGetValue("original-always-show-edit-controls", out var saved)
                            && saved is bool wasOn
                            && ctx.ServiceProvider?.GetService<VulcanClientInfo>() is { } clientInfo)
                        {
                            // Restores only when the stashed value exists and is a bool, and
                            // VulcanClientInfo resolves here too. Otherwise AlwaysShowEditControls
                            // keeps its current value, which is true if name-and-share-row turned
                            // it on.
                            clientInfo.UserSettings.AlwaysShowEditControls = wasOn;
                        }
                        // This handler is synchronous (not async), so it hands back an
                        // already-completed task to satisfy the Task-returning OnEnter.
                        return Task.CompletedTask;
                    }
                }
            }
        };
    }
}
