using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core.GuidedExperience;
using WelreLio.Core.Model;
using VulcanShared.Control;
using VulcanShared.Model;

namespace VulcanShared.Controls.GuidedExperience.Modules
{
/// <summary>
/// Static factory for the first-run tour. Steps run in list order, and every SkipToStepId must name
/// an Id in this list. Steps share state through ctx.Data string keys ("first-child-id",
/// "mini-brain-root-id", "hobbies-id", "health-id", "cooking-id"). Each key holds a Guid as a
/// string and may be absent, so every reader checks before use.
/// </summary>
public static class OnboardingModule
{
public const string ModuleId = "onboarding";

// Plex-adjacent tooltip position. On Brains the card sits to the right of
// the Plex (left of the content area); in Notes it sits below the Plex
// (above the content area).
private static GuidedTooltipPosition PlexAdjacentPosition(GuidedExperienceContext ctx, bool contentSide)
{
    // Looked up at run time, so the placement follows the page current when the tooltip is
    // positioned.
    var page = ctx.ServiceProvider?
        .GetService<VulcanShared.Control.BrainPageLocator>()?.Current;
    // Only the Notes location switches to the stacked layout. A null service provider, locator or
    // current page leaves notes false, which gives the side-by-side Brains placement.
    bool notes = page?.NavLocation == WelreLio.Core.Model.NavLocation.Notes;

    // contentSide places the card against the content area rather than against the Plex.
    if (contentSide)
        {
        return notes
            ? GuidedTooltipPosition.Top     // card sits above content area
            : GuidedTooltipPosition.Left;   // card sits left of content area
        }

    return notes
        ? GuidedTooltipPosition.Bottom  // thought card sits below Plex
        : GuidedTooltipPosition.Right;  // thought card sits right of Plex
}

/// <summary>
/// Hooks resolve their services through ctx.ServiceProvider when they run. Any lookup may return
/// null, and every hook then does nothing rather than failing the step.
/// </summary>
public static GuidedModule Build(IServiceProvider serviceProvider) => new()
{
Id = ModuleId,
TitleKey = "OnboardingModule.Title",
DescriptionKey = "OnboardingModule.Description",
Trigger = GuidedModuleTrigger.NewUserNoBrains,
Version = 1,
StartRoute = "/brains",
EstimatedMinutes = 8,
Steps =
[
// -----------------------------------------------------------------
// LOGIN PROMPT — shown before the welcome for users who have not yet
// signed into their account.
// -----------------------------------------------------------------
new GuidedStep
{
// No back and no skip, so this step can only be left by the custom content itself, and it is shown
// only while signed out.
Id = "login-prompt",
Type = GuidedStepType.Dialog,
ContentKey = "OnboardingModule.LoginPrompt.Description",
CustomContentComponent = typeof(OnboardingLoginPromptContent),
HideDialogChrome = true,
AllowBack = false,
AllowSkip = false,
RequiredRoute = "/brains",
IsVisible = ctx =>
{
var clientInfo = ctx.ServiceProvider?.GetService<VulcanClientInfo>();
// When client info cannot be resolved the prompt is hidden, so a missing service never blocks the
// tour at a step with no back or skip.
return clientInfo is not null && !clientInfo.IsLoggedIn;
},
},

// -----------------------------------------------------------------
// WELCOME — Custom step; only shown after login has been handled above.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "welcome",
Type = GuidedStepType.Dialog,
ContentKey = "OnboardingModule.Welcome.Content",
CustomContentComponent = typeof(OnboardingWelcomeContent),
AllowBack = false,
RequiredRoute = "/brains",
},

// -----------------------------------------------------------------
// CLICK NEW BRAIN — highlight the plus button, wait for "+Brain" click.
// Auto-advances once the new-brain dialog is shown.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "click-new-brain",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.ClickNewBrain.Title",
ContentKey = "OnboardingModule.ClickNewBrain.Content",
Highlight = new GuidedStepHighlight
{
CssSelector = ".new-brain-button",
PaddingPx = 4,
TooltipPosition = GuidedTooltipPosition.Bottom,
},
AutoAdvanceOnEvent = "new-brain-dialog-shown",
AllowBack = false,
AllowSkip = false,
RequiredRoute = "/brains",
},

// -----------------------------------------------------------------
// FILL IN NEW BRAIN — stay on /brains, teach user to type name then press
// Create. Highlights the new-brain dialog.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "fill-new-brain",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.FillNewBrain.Title",
ContentKey = "OnboardingModule.FillNewBrain.Content",
Highlight = new GuidedStepHighlight
{
CssSelector = ".dialog-base",
PaddingPx = 0,
TooltipPosition = GuidedTooltipPosition.Bottom,
},
AutoAdvanceOnEvent = "brain-created",
AllowBack = false,
AllowSkip = false,
RequiredRoute = "/brains",
},

// -----------------------------------------------------------------
// BRAIN LOADING — silent invisible step while the new brain's
// page loads.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "brain-loading",
Type = GuidedStepType.Dialog,
AutoAdvanceOnEvent = "brain-page-loaded",
},

// -----------------------------------------------------------------
// MEET THE PLEX — explain welrelio concept. Highlight the Plex and
// place the card beside it.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "meet-the-plex",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.MeetThePlex.Title",
ContentKey = "OnboardingModule.MeetThePlex.Content",
Highlight = new GuidedStepHighlight
{
ElementId = "plexContainer",
PaddingPx = 1,
TooltipPosition = GuidedTooltipPosition.Right,
TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, contentSide: false),
},
AllowBack = false,
},

// -----------------------------------------------------------------
// TRY CREATE THOUGHT — user opens the create-thought dialog from the
// active thought. A drag-hint arrow points toward it while the step
// is active.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "try-create-thought",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.TryCreateThought.Title",
ContentKey = "OnboardingModule.TryCreateThought.Content",
Highlight = new GuidedStepHighlight
{
CssSelector = "[data-active-thought]",
PaddingPx = 120,
// Tall stacked popup: action rows at top, mini-map ~270px,
// Create thought field + colorbar below. Extra bottom padding
// prevents the floating panel from colliding with the tooltip.
PaddingBottomPx = 250,
TooltipPosition = GuidedTooltipPosition.Right,
TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, contentSide: false),
},
AutoAdvanceOnEvent = "create-thought-dialog-shown",
// Skipping jumps straight to the mini-brain generation.
SkipToStepId = "generate-mini-brain",
DimBackground = false,
BlurBackground = false,
OnEnter = async ctx =>
{
// Without the JS service there is no arrow, but the step still advances on
// "create-thought-dialog-shown". OnExit removes the arrow on leaving.
var js = ctx.ServiceProvider?.GetService<VulcanJS>();
if (js is not null)
await js.PlexAnimatorInvokeVoidAsync("showGateDragArrow", null, 1, 0, 150);
},
OnExit = async ctx =>
{
var js = ctx.ServiceProvider?.GetService<VulcanJS>();
if (js is not null)
await js.PlexAnimatorInvokeVoidAsync("removeDragHint");
},
},

// -----------------------------------------------------------------
// NAME FIRST THOUGHT — keep the dialog open and highlight it. User
// types a name into the field and presses Enter or Create to trigger
// the PlexThoughtCreated event.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "name-first-thought",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.NameFirstThought.Title",
ContentKey = "OnboardingModule.NameFirstThought.Content",
Highlight = new GuidedStepHighlight
{
CssSelector = ".popup-window",
PaddingPx = 24,
TooltipPosition = GuidedTooltipPosition.Bottom,
},
AutoAdvanceOnEvent = "plex-thought-created",
SkipToStepId = "generate-mini-brain",
DimBackground = false,
BlurBackground = false,
OnExit = async ctx =>
{
// The created thought's Guid is read from the "plex-thought-created" entry in ctx.Data. It is
// copied only when it is a Guid, and it is stored as a string because later steps read it with "as
// string". If no Guid is present, "first-child-id" stays unset and try-navigate highlights
// nothing.
if (ctx.Data.TryGetValue("plex-thought-created", out var rid) && rid is Guid id)
ctx.Data["first-child-id"] = id.ToString();
await Task.CompletedTask;
},
},

// -----------------------------------------------------------------
// TRY NAVIGATE — highlight the new thought in the Plex.
// Auto-advances on the thought-navigated event.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "try-navigate",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.TryNavigate.Title",
ContentKey = "OnboardingModule.TryNavigate.Content",
Highlight = new GuidedStepHighlight
{
ElementId = "plexContainer",
PaddingPx = 1,
TooltipPosition = GuidedTooltipPosition.Right,
TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, contentSide: false),
},
AutoAdvanceOnEvent = "thought-navigated",
SkipToStepId = "generate-mini-brain",
DimBackground = false,
BlurBackground = false,
OnEnter = async ctx =>
{
var js = ctx.ServiceProvider?.GetService<VulcanJS>();
if (js is not null)
{
// A missing "first-child-id" yields null. Filtering it out means highlightThoughts is never called
// with a null id or an empty list.
var childId = ctx.Data.TryGetValue("first-child-id", out var f) ? f as string : null;
var ids = new[] { childId }.Where(id => id is not null).ToArray();
if (ids.Length > 0)
await js.PlexAnimatorInvokeVoidAsync("highlightThoughts", new object[] { ids });
}
},
OnExit = async ctx =>
{
var js = ctx.ServiceProvider?.GetService<VulcanJS>();
if (js is not null) await js.PlexAnimatorInvokeVoidAsync("removeDragHint");
},
},

// -----------------------------------------------------------------
// NAVIGATE EXPLAINED — celebrate navigation, explain welrelio shifted.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "navigate-explained",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.NavigateExplained.Title",
ContentKey = "OnboardingModule.NavigateExplained.Content",
Highlight = new GuidedStepHighlight
{
CssSelector = "[data-active-thought]",
PaddingPx = 120,
// Extra padding above the active thought.
PaddingTopPx = 200,
TooltipPosition = GuidedTooltipPosition.Right,
TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, contentSide: false),
},
},

// -----------------------------------------------------------------
// GENERATE MINI BRAIN — programmatic creation of a "My Life" parent
// with 5 kid thoughts, so the following steps have a small brain to
// work with. Silent — runs the creation, then advances.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "generate-mini-brain",
Type = GuidedStepType.Dialog,
AutoAdvance = true,
OnEnter = async ctx =>
{
// Creates the "My Life" parent with 5 kid thoughts, then
// snapshots the parent's, Hobbies' and Health's Guids into
// ctx.Data — stable across renames, so later steps can drive
// highlights even after the user renames one of them.
var brainContext = ctx.ServiceProvider?
.GetService<VulcanShared.Control.BrainPageLocator>()?.Current?.BrainContext;
// Without a brain page nothing is created and no ids are stored. AutoAdvance still moves the tour
// on.
if (brainContext is null) return;

// Anchor at the home thought so the new "My Life" subtree is
// not nested under whatever thought the user is currently
// navigated to.
var rootId = brainContext.BrainGraph?.Brain?.HomeThoughtId ?? Guid.Empty;
// Guid.Empty means welrelio has no home thought. In that case the subtree is anchored at the
// currently active thought instead.
if (rootId == Guid.Empty)
    rootId = brainContext.ActiveThoughtId; // fallback
await brainContext.ActivateThoughtAsync(rootId);

// Lets the pan to the anchor settle before the new nodes appear.
await Task.Delay(500);   // let the pan settle before firing the burst

var parentId = Guid.Empty;
// A thrown creation is swallowed. parentId then stays Guid.Empty and the step exits at the check
// below, still advancing because AutoAdvance is set.
try
{
    var parentResult = await brainContext.CreateThoughtAsync(
        rootId, LinkRelation.Child, "My Life",
        WelreLio.Core.Model.ThoughtKind.Normal,
        null, true, false, true);

    // Only the first returned thought is taken as the parent; an empty or null result leaves
    // parentId as Guid.Empty.
    if (parentResult?.Thoughts?.Any() == true)
        parentId = parentResult.Thoughts.First().Id;
}
catch { /* best-effort: without a parent there is nothing to build */ }

// Without a parent, no ctx.Data keys are written. Every later step that reads
// "mini-brain-root-id", "hobbies-id" or "health-id" then skips its highlight, drag hint or
// navigation, and the tour keeps going.
if (parentId == Guid.Empty) return;

// Let the user see the new "My Life" node before its kids
// burst out around it.
await Task.Delay(250);

// Activating the parent first makes the kids appear around it.
await brainContext.ActivateThoughtAsync(parentId);

// "Hobbies" and "Health" must match the dictionary lookups below. Renaming an entry here drops its
// id from ctx.Data, and the steps that read it silently show no hint.
var kidNames = new[] { "Work", "Health", "Hobbies", "Family", "Learning" };
// Only kids whose creation returned a thought get an entry. A failed name is simply absent, and
// the ContainsKey checks below rely on that.
var kidIds = new Dictionary<string, Guid>();

// Create every kid in order so the burst is visible.
foreach (var name in kidNames)
{
    try
    {
        var r = await brainContext.CreateThoughtAsync(parentId,
            LinkRelation.Child, name,
            WelreLio.Core.Model.ThoughtKind.Normal,
            null, true, false, false);
        if (r?.Thoughts?.Any() == true)
            kidIds[name] = r.Thoughts.First().Id;
    }
    catch { /* best-effort: skip failed kid and continue */ }
}

await brainContext.ActivateThoughtAsync(parentId);

// Stored as a string. link-types-summary parses it back with Guid.TryParse, and
// multi-parent-explained passes it straight to JS.
ctx.Data["mini-brain-root-id"] = parentId.ToString();
// Each id is written only when its kid was created, so an absent key means that thought does not
// exist.
if (kidIds.ContainsKey("Hobbies"))
    ctx.Data["hobbies-id"] = kidIds["Hobbies"].ToString();
if (kidIds.ContainsKey("Health"))
    ctx.Data["health-id"] = kidIds["Health"].ToString();

await brainContext.ActivateThoughtAsync(parentId);
},
},
new GuidedStep
{
Id = "mini-brain-intro",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.MiniBrainIntro.Title",
ContentKey = "OnboardingModule.MiniBrainIntro.Content",
Highlight = new GuidedStepHighlight
{
ElementId = "plexContainer",
PaddingPx = 1,
TooltipPosition = GuidedTooltipPosition.Right,
TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, contentSide: false),
},
},

// -----------------------------------------------------------------
// CREATE COOKING — user opens the create-thought dialog again so the
// next step can name the new thought "Cooking", which we capture so
// later steps can link Cooking and Health.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "create-cooking",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.CreateCooking.Title",
ContentKey = "OnboardingModule.CreateCooking.Content",
Highlight = new GuidedStepHighlight
{
CssSelector = "[data-active-thought]",
PaddingPx = 120,
// Tall stacked popup: action rows at top, mini-map ~270px,
// Create thought field + colorbar below. Extra bottom padding
// prevents the floating panel from colliding with the tooltip.
PaddingBottomPx = 250,
TooltipPosition = GuidedTooltipPosition.Right,
TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, contentSide: false),
},
AutoAdvanceOnEvent = "create-thought-dialog-shown",
// Skipping jumps ahead to the multi-parent step.
SkipToStepId = "try-multi-parent",
DimBackground = false,
BlurBackground = false,
OnEnter = async ctx =>
{
// Same arrow as try-create-thought; the matching OnExit removes it.
var js = ctx.ServiceProvider?.GetService<VulcanJS>();
if (js is not null)
await js.PlexAnimatorInvokeVoidAsync("showGateDragArrow", null, 1, 0, 150);
},
OnExit = async ctx =>
{
var js = ctx.ServiceProvider?.GetService<VulcanJS>();
if (js is not null)
await js.PlexAnimatorInvokeVoidAsync("removeDragHint");
},
},

// -----------------------------------------------------------------
// NAME COOKING — popup window stays open; user types the name and
// hits Enter. Capture the new thought's ID for the linking steps.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "name-cooking",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.NameCooking.Title",
ContentKey = "OnboardingModule.NameCooking.Content",
Highlight = new GuidedStepHighlight
{
CssSelector = ".popup-window",
PaddingPx = 24,
TooltipPosition = GuidedTooltipPosition.Bottom,
},
AutoAdvanceOnEvent = "plex-thought-created",
SkipToStepId = "try-multi-parent",
DimBackground = false,
BlurBackground = false,
OnExit = async ctx =>
{
// Reads the same "plex-thought-created" entry as name-first-thought. The Guid is stored as a
// string under "cooking-id", which both linking steps and the explained steps need; without it
// their drag hints are skipped.
if (ctx.Data.TryGetValue("plex-thought-created", out var rid) && rid is Guid id)
ctx.Data["cooking-id"] = id.ToString();
await Task.CompletedTask;
},
},
new GuidedStep
{
Id = "navigate-to-hobbies",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.NavigateToHobbies.Title",
ContentKey = "OnboardingModule.NavigateToHobbies.Content",
Highlight = new GuidedStepHighlight
{
ElementId = "plexContainer",
PaddingPx = 1,
TooltipPosition = GuidedTooltipPosition.Right,
TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, contentSide: false),
},
AutoAdvanceOnEvent = "thought-navigated",
DimBackground = false,
BlurBackground = false,
OnEnter = async ctx =>
{
var js = ctx.ServiceProvider?.GetService<VulcanJS>();
if (js is not null)
{
// Without "hobbies-id" nothing is highlighted, but the step still advances on "thought-navigated".
var hobbiesId = ctx.Data.TryGetValue("hobbies-id", out var h) ? h as string : null;
if (hobbiesId is not null)
await js.PlexAnimatorInvokeVoidAsync("highlightThoughts", new object[] { new[] { hobbiesId } });
}
},
OnExit = async ctx =>
{
var js = ctx.ServiceProvider?.GetService<VulcanJS>();
if (js is not null) await js.PlexAnimatorInvokeVoidAsync("removeDragHint");
},
},

// -----------------------------------------------------------------
// TRY MULTI-PARENT — a drag arrow from Hobbies to Cooking shows the
// user how to link the two thoughts by dragging.
// Auto-advances on the link-created event.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "try-multi-parent",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.TryMultiParent.Title",
ContentKey = "OnboardingModule.TryMultiParent.Content",
Highlight = new GuidedStepHighlight
{
ElementId = "plexContainer",
PaddingPx = 1,
TooltipPosition = GuidedTooltipPosition.Right,
TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, contentSide: false),
},
AutoAdvanceOnEvent = "link-created",
SkipToStepId = "try-jump-link",
DimBackground = false,
BlurBackground = false,
OnEnter = async ctx =>
{
var js = ctx.ServiceProvider?.GetService<VulcanJS>();
if (js is null) return;
// Both ids are needed for the arrow. If Cooking was never created, for instance because its steps
// were skipped, no hint is shown, but the step still waits for "link-created".
var hobbiesId = ctx.Data.TryGetValue("hobbies-id", out var h) ? h as string : null;
var cookingId = ctx.Data.TryGetValue("cooking-id", out var c) ? c as string : null;
if (hobbiesId is null || cookingId is null) return;
// Drag arrow from Hobbies toward Cooking.
await js.PlexAnimatorInvokeVoidAsync("showDragHint", hobbiesId, 1, cookingId, true);
},
OnExit = async ctx =>
{
var js = ctx.ServiceProvider?.GetService<VulcanJS>();
if (js is not null)
await js.PlexAnimatorInvokeVoidAsync("removeDragHint");
},
},

// -----------------------------------------------------------------
// MULTI-PARENT EXPLAINED — celebrate the new link and explain that
// the same thought can live in many places (brain becomes a graph).
// -----------------------------------------------------------------
new GuidedStep
{
Id = "multi-parent-explained",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.MultiParentExplained.Title",
ContentKey = "OnboardingModule.MultiParentExplained.Content",
Highlight = new GuidedStepHighlight
{
ElementId = "plexContainer",
PaddingPx = 1,
TooltipPosition = GuidedTooltipPosition.Right,
TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, contentSide: false),
},
DimBackground = false,
BlurBackground = false,
OnEnter = async ctx =>
{
// While the user is reading about multi-parent semantics,
// navigate welrelio to Cooking so they see the
// demonstration in-place. Small delay so the explained
// tooltip lands before welrelio shifts under it.
System.Guid.TryParse(ctx.Data.TryGetValue("cooking-id", out var coo) ? coo as string : null, out var cookingGuid);
var brainContext = ctx.ServiceProvider?
    .GetService<VulcanShared.Control.BrainPageLocator>()?.Current?.BrainContext;
// A failed TryParse leaves cookingGuid as Guid.Empty, so this one check covers both a missing and
// an unparsable cooking-id; navigation is then skipped, but the highlights below still run.
if (brainContext is not null && cookingGuid != Guid.Empty)
{
    // The first pause lets the tooltip land before the Plex shifts. The second lets the move
    // finish before highlighting, adding 800 ms in total.
    await Task.Delay(400);
    await brainContext.ActivateThoughtAsync(cookingGuid);
    await Task.Delay(400);
}

var js = ctx.ServiceProvider?.GetService<VulcanJS>();
if (js is not null)
    {
    // Hobbies and the mini-brain root are highlighted together. Any id that is missing is filtered
    // out rather than sent as null, and an empty list skips the call.
    var highlightIds = new[] {
        ctx.Data.TryGetValue("hobbies-id", out var fh) ? fh as string : null,
        ctx.Data.TryGetValue("mini-brain-root-id", out var rid) ? rid as string : null,
    }.Where(id => id is not null).ToArray();
    if (highlightIds.Length > 0)
        await js.PlexAnimatorInvokeVoidAsync("highlightThoughts", new object[] { highlightIds });
    }
},
OnExit = async ctx =>
{
var js = ctx.ServiceProvider?.GetService<VulcanJS>();
if (js is not null) await js.PlexAnimatorInvokeVoidAsync("removeDragHint");
},
},

// -----------------------------------------------------------------
// TRY JUMP LINK — drag Cooking onto Health. Uses the cooking-id /
// health-id captured earlier. Auto-advances on the link-created event.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "try-jump-link",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.TryJumpLink.Title",
ContentKey = "OnboardingModule.TryJumpLink.Content",
Highlight = new GuidedStepHighlight
{
ElementId = "plexContainer",
PaddingPx = 1,
TooltipPosition = GuidedTooltipPosition.Right,
TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, contentSide: false),
},
AutoAdvanceOnEvent = "link-created",
SkipToStepId = "link-types-summary",
DimBackground = false,
BlurBackground = false,
OnEnter = async ctx =>
{
var js = ctx.ServiceProvider?.GetService<VulcanJS>();
if (js is null) return;
// Both ends must be known. When either key is missing the hint is skipped and the user can still
// link by hand or skip.
var cookingId = ctx.Data.TryGetValue("cooking-id", out var c) ? c as string : null;
var healthId = ctx.Data.TryGetValue("health-id", out var h) ? h as string : null;
if (cookingId is null || healthId is null) return;
// Drag arrow from Cooking toward Health.
await js.PlexAnimatorInvokeVoidAsync("showDragHint", cookingId, 3, healthId, true);
},
OnExit = async ctx =>
{
var js = ctx.ServiceProvider?.GetService<VulcanJS>();
if (js is not null)
await js.PlexAnimatorInvokeVoidAsync("removeDragHint");
},
},

// -----------------------------------------------------------------
// JUMP LINK EXPLAINED — what just happened. Navigate to Cooking
// and highlight Health (the new jump-link parent) so the user sees
// it directly in the diagram.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "jump-link-explained",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.JumpLinkExplained.Title",
ContentKey = "OnboardingModule.JumpLinkExplained.Content",
Highlight = new GuidedStepHighlight
{
ElementId = "plexContainer",
PaddingPx = 1,
TooltipPosition = GuidedTooltipPosition.Right,
TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, contentSide: false),
},
DimBackground = false,
BlurBackground = false,
OnEnter = async ctx =>
{
// Navigate to Cooking, pause, then highlight Health.
var brainContext = ctx.ServiceProvider?.GetService<VulcanShared.Control.BrainPageLocator>()?.Current?.BrainContext;
// TryParse on a null string returns false, so a missing cooking-id skips navigation while Health
// is still highlighted below.
if (brainContext is not null
    && Guid.TryParse(ctx.Data.TryGetValue("cooking-id", out var cookingId) ? cookingId as string : null, out var cookingGuid))
{
    await brainContext.ActivateThoughtAsync(cookingGuid);
    await Task.Delay(400);
}

var js = ctx.ServiceProvider?.GetService<VulcanJS>();
var healthId = ctx.Data.TryGetValue("health-id", out var h) ? h as string : null;
// Runs whether or not navigation happened; only a missing JS service or health-id suppresses the
// highlight.
if (js is not null && healthId is not null)
    await js.PlexAnimatorInvokeVoidAsync("highlightThoughts", new object[] { new[] { healthId } });
},
OnExit = async ctx =>
{
var js = ctx.ServiceProvider?.GetService<VulcanJS>();
if (js is not null) await js.PlexAnimatorInvokeVoidAsync("removeDragHint");
},
},

// -----------------------------------------------------------------
// LINK TYPES SUMMARY — celebratory close. Restore the mini-brain root
// as the active thought for the remaining content-area/toolbar tours.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "link-types-summary",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.LinkTypesSummary.Title",
Highlight = new GuidedStepHighlight
{
ElementId = "plexContainer",
PaddingPx = 1,
TooltipPosition = GuidedTooltipPosition.Right,
TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, contentSide: false),
},
ContentKey = "OnboardingModule.LinkTypesSummary.Content",
OnEnter = async ctx =>
{
var brainContext = ctx.ServiceProvider?
    .GetService<VulcanShared.Control.BrainPageLocator>()?.Current?.BrainContext;
if (brainContext is null) return;
var rootId = ctx.Data.TryGetValue("mini-brain-root-id", out var rid) ? rid as string : null;
// Restores the mini-brain root as the active thought. When generation failed there is no key, and
// the user stays on whatever thought is active.
if (rootId is not null && Guid.TryParse(rootId, out var guid))
    await brainContext.ActivateThoughtAsync(guid);
},
},

// -----------------------------------------------------------------
// CONTENT AREA — highlight the content area and reset the
// closed-tutorial-reminder setting.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "content-area",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.ContentArea.Title",
ContentKey = "OnboardingModule.ContentArea.Content",
OnEnter = async ctx =>
{
    // Clears the closed-tutorial-reminder setting every time this step is entered; a missing
    // client info skips it.
    var info = ctx.ServiceProvider?.GetService<VulcanClientInfo>();
    if (info is not null)
        info.SetUserSettingAndSave(UserSettingType.ClosedTutorialReminder, false);
    await Task.CompletedTask;
},
Highlight = new GuidedStepHighlight
{
ElementId = "contentAreaOuter",
PaddingPx = 1,
TooltipPosition = GuidedTooltipPosition.Left,
TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, contentSide: true),
},
},

// -----------------------------------------------------------------
// TRY NOTES — highlights the attachments-and-note-section column.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "try-notes",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.TryNotes.Title",
ContentKey = "OnboardingModule.TryNotes.Content",
Highlight = new GuidedStepHighlight
{
ElementId = "attachments-and-note-section",
PaddingPx = 4,
TooltipPosition = GuidedTooltipPosition.Left,
TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, contentSide: true),
},
},

// -----------------------------------------------------------------
// THOUGHT NAME CONTENT — highlight the thought-properties display.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "thought-name-content",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.ThoughtNameContent.Title",
ContentKey = "OnboardingModule.ThoughtNameContent.Content",
Highlight = new GuidedStepHighlight
{
ElementId = "thought-properties-display",
PaddingPx = 4,
TooltipPosition = GuidedTooltipPosition.Left,
TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, contentSide: true),
},
},

// -----------------------------------------------------------------
// ATTACHMENT TIP + SPOTLIGHT ATTACHMENT
// First step highlights the whole content area; the following steps add
// an attachment and spotlight its preview.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "attachment-tip",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.AttachmentTip.Title",
ContentKey = "OnboardingModule.AttachmentTip.Content",
SkipToStepId = "main-toolbar",
Highlight = new GuidedStepHighlight
{
ElementId = "contentAreaOuter",
PaddingPx = 1,
TooltipPosition = GuidedTooltipPosition.Left,
TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, contentSide: true),
},
},
// Silently add one URL attachment to the active thought so there is a
// [data-attachment-id] element for spotlight-attachment (next) to
// highlight as the action target.
new GuidedStep
{
Id = "create-tutorial-url-attachment",
Type = GuidedStepType.Dialog,
AutoAdvance = true,
OnEnter = async ctx =>
{
var brainContext = ctx.ServiceProvider?
    .GetService<VulcanShared.Control.BrainPageLocator>()?.Current?.BrainContext;
if (brainContext is null) return;
// Guid.Empty means no thought is active. Nothing is attached in that case, and
// spotlight-attachment may find no [data-attachment-id] element.
var activeId = brainContext.ActiveThoughtId;
if (activeId == System.Guid.Empty) return;
try
{
    await brainContext.AttachExternalUrlPathAsync(
        activeId,
        Attachment.EntityType.Thought,
        "WelreLio",
        "https://thoughtmap.example",
        true);
}
catch { /* best-effort: if it fails, the highlight falls back to whatever anchor exists */ }
// Gives the new attachment time to render before spotlight-attachment looks up its selector.
await Task.Delay(250);
},
},
new GuidedStep
{
Id = "spotlight-attachment",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.SpotlightAttachment.Title",
ContentKey = "OnboardingModule.SpotlightAttachment.Content",
SkipToStepId = "main-toolbar",
AutoAdvanceOnEvent = "attachment-preview-opened",
Highlight = new GuidedStepHighlight
{
CssSelector = "[data-attachment-id]",
PaddingPx = 2,
TooltipPosition = GuidedTooltipPosition.Left,
TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, contentSide: true),
},
},

// -----------------------------------------------------------------
// ATTACHMENT PREVIEW TOUR — widen the highlight to the full content
// area and explain the preview in one tooltip. The next step has the
// user close the preview so the rest of the onboarding plays out
// against the unmodified layout.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "attachment-preview-tour",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.AttachmentPreviewTour.Title",
ContentKey = "OnboardingModule.AttachmentPreviewTour.Content",
SkipToStepId = "main-toolbar",
Highlight = new GuidedStepHighlight
{
ElementId = "contentAreaOuter",
PaddingPx = 1,
TooltipPosition = GuidedTooltipPosition.Left,
TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, contentSide: true),
},
},
new GuidedStep
{
Id = "close-attachment-preview",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.CloseAttachmentPreview.Title",
ContentKey = "OnboardingModule.CloseAttachmentPreview.Content",
SkipToStepId = "main-toolbar",
AutoAdvanceOnEvent = "attachment-preview-closed",
Highlight = new GuidedStepHighlight
{
ElementId = "attachment-preview-close-btn",
PaddingPx = 6,
TooltipPosition = GuidedTooltipPosition.Top,
TooltipPositionFunc = ctx => PlexAdjacentPosition(ctx, contentSide: true),
},
OnExit = async ctx =>
{
// Closes the preview from code on exit as well, so the toolbar steps do not depend on the user
// having pressed the close button.
var page = ctx.ServiceProvider?.GetService<VulcanShared.Control.BrainPageLocator>()?.Current;
if (page is not null)
await page.CloseContentAreaAttachmentPreviewAsync();
},
},

// -----------------------------------------------------------------
// MAIN TOOLBAR (top)
// -----------------------------------------------------------------
new GuidedStep
{
Id = "main-toolbar",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.MainToolbar.Title",
ContentKey = "OnboardingModule.MainToolbar.Content",
Highlight = new GuidedStepHighlight
{
ElementId = "toolbar-section",
PaddingPx = 0,
TooltipPosition = GuidedTooltipPosition.Bottom,
},
},

// -----------------------------------------------------------------
// RIGHT SIDE TOOLBAR — explain how the side toolbar hosts the
// in-page tool panels.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "side-toolbar",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.SideToolbar.Title",
ContentKey = "OnboardingModule.SideToolbar.Content",
Highlight = new GuidedStepHighlight
{
ElementId = "right-sidebar-toolbar",
PaddingPx = 0,
TooltipPosition = GuidedTooltipPosition.Left,
},
},

// -----------------------------------------------------------------
// AI — switch to the Ai tool and explain the AI chat panel.
// Pin the side-toolbar tab to Ai (= AiBrainCommands) with the chat in
// its normal display mode.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "ai-intro",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.AiIntro.Title",
ContentKey = "OnboardingModule.AiIntro.Content",
Highlight = new GuidedStepHighlight
{
ElementId = "sidebar-container",
PaddingPx = 0,
TooltipPosition = GuidedTooltipPosition.Left,
},
OnEnter = async ctx =>
{
// Sets normal chat display and the AiBrainCommands panel so the highlighted sidebar shows the AI
// chat. A null page leaves the sidebar as it is.
var page = ctx.ServiceProvider?.GetService<VulcanShared.Control.BrainPageLocator>()?.Current;
if (page is not null)
{
    page.SetAiChatDisplayMode(AiChatDisplayMode.Sidebar);
    page.SetToolsPanel(ToolsPanelType.AiChat);
}
await Task.CompletedTask;
},
},

// -----------------------------------------------------------------
// TUTORIALS — highlight the tutorials button and auto-advance when the
// Tutorials panel is shown.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "tutorials-intro",
Type = GuidedStepType.Action,
TitleKey = "OnboardingModule.TutorialsIntro.Title",
ContentKey = "OnboardingModule.TutorialsIntro.Content",
Highlight = new GuidedStepHighlight
{
// Stable id on the side-toolbar button that surfaces this panel.
ElementId = "View.ShowInteractiveTutorials",
PaddingPx = 2,
TooltipPosition = GuidedTooltipPosition.Left,
},
AutoAdvanceOnEvent = "tutorials-panel-shown",
},

// -----------------------------------------------------------------
// COMPLETE — final card, shown with confetti.
// -----------------------------------------------------------------
new GuidedStep
{
Id = "complete",
Type = GuidedStepType.Dialog,
ContentKey = "OnboardingModule.Complete.Content",
CustomContentComponent = typeof(OnboardingCompleteContent),
HideDialogChrome = true,
BlurBackground = false,
DimBackground = false,
OnEnter = async ctx =>
{
    // Keep the Tutorials panel visible through the final congrats step so the
    // tutorials affordance is still on screen as the wizard wraps up.
    var page = ctx.ServiceProvider?.GetService<VulcanShared.Control.BrainPageLocator>()?.Current;
    // Unhides the tools panel before selecting Tutorials, so the chosen panel is actually on
    // screen. A null page leaves both untouched.
    page?.SetToolsPanelHidden(false);
    page?.SetToolsPanel(WelreLio.Core.Model.ToolsPanelType.Tutorials);
    var js = ctx.ServiceProvider?.GetService<VulcanJS>();
    // With no JS service the confetti is skipped and the final card still shows.
    js?.GuidedExperienceInvokeVoidAsync("fireConfetti");
    await Task.CompletedTask;
},
},
],
};
}
}
