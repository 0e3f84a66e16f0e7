using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WelreLio.Core.GuidedExperience
{
    #region Context

    /// <summary>
    /// Shared mutable context across guided steps within a module.
    /// Acts as a simple key-value bag so steps can pass data forward.
    /// </summary>
    public class GuidedExperienceContext
    {
        /// <summary>
        /// The context is shared and mutable; a step can see whatever an earlier step put in Data.
        /// </summary>
        public IServiceProvider ServiceProvider { get; set; }
        public Guid UserId { get; set; }

        /// <summary>
        /// Welrelio created during the CreateBrain step, if any.
        /// </summary>
        public Guid? CreatedBrainId { get; set; }

        /// <summary>
        /// Generic key-value store for inter-step communication.
        /// </summary>
        public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
    }

    #endregion

    #region Progress

    /// <summary>
    /// Persisted progress across all modules for a single user.
    /// Serialized as JSON and stored in the user's GuidedExperienceProgress column.
    /// </summary>
    public class GuidedExperienceProgress
    {
        /// <summary>
        /// Per-module progress keyed by module id.
        /// </summary>
        [JsonProperty("Modules")]
        public Dictionary<string, GuidedModuleProgress> Modules { get; set; } = new Dictionary<string, GuidedModuleProgress>();
    }

    /// <summary>
    /// Per-module progress tracked inside GuidedExperienceProgress.
    /// </summary>
    public class GuidedModuleProgress
    {
        /// <summary>
        /// The JSON names are fixed explicitly, so renaming a property will not change the stored
        /// column contents.
        /// </summary>
        [JsonProperty("ModuleId")]
        public string ModuleId { get; set; }

        [JsonProperty("UserId")]
        public Guid UserId { get; set; }

        /// <summary>
        /// Id of the current step the user is on.
        /// </summary>
        [JsonProperty("CurrentStepId")]
        public string CurrentStepId { get; set; }

        /// <summary>
        /// Set of step ids the user has already seen.
        /// </summary>
        [JsonProperty("CompletedStepIds")]
        public HashSet<string> CompletedStepIds { get; set; } = new HashSet<string>();

        /// <summary>
        /// IsCompleted and CompletedDate are separate members, and nothing here keeps them
        /// consistent.
        /// </summary>
        [JsonProperty("IsCompleted")]
        public bool IsCompleted { get; set; }

        [JsonProperty("IsDismissed")]
        public bool IsDismissed { get; set; }

        [JsonProperty("CompletedDate")]
        public DateTime? CompletedDate { get; set; }

        [JsonProperty("LastAccessedDate")]
        public DateTime? LastAccessedDate { get; set; }

        /// <summary>
        /// Version of the module definition when progress was saved. Lets us
        /// invalidate progress if the module is redesigned.
        /// </summary>
        [JsonProperty("ModuleVersion")]
        public int ModuleVersion { get; set; }
    }

    #endregion

    #region Module

    /// <summary>
    /// Defines a sequence of steps for one guided experience (e.g. onboarding).
    /// </summary>
    public class GuidedModule
    {
        public string Id { get; set; }
        public string TitleKey { get; set; }
        public string DescriptionKey { get; set; }
        public GuidedModuleTrigger Trigger { get; set; }
        public List<GuidedStep> Steps { get; set; } = new List<GuidedStep>();
        /// <summary>
        /// Progress records the ModuleVersion it was saved under, so raising this number marks
        /// older progress as out of date.
        /// </summary>
        public int Version { get; set; } = 1;

        /// <summary>
        /// Estimated total duration in minutes (shown to user for transparency).
        /// </summary>
        public int EstimatedMinutes { get; set; }

        /// <summary>
        /// Optional route hint ("/" for the main brain page).
        /// </summary>
        public string StartRoute { get; set; }
    }

    #endregion

    #region Step

    /// <summary>
    /// A single segment within a guided module.
    /// </summary>
    public class GuidedStep
    {
        public string Id { get; set; }
        public GuidedStepType Type { get; set; }

        /// <summary>
        /// Localization key consumed by the client's translate pipe.
        /// </summary>
        public string TitleKey { get; set; }

        /// <summary>
        /// Localization key for the body content.
        /// </summary>
        public string ContentKey { get; set; }

        /// <summary>
        /// Fully-qualified Avalonia component type, resolved by the client
        /// via a registry. Null means use default ActionTooltip rendering.
        /// </summary>
        public Type CustomContentComponent { get; set; }

        /// <summary>
        /// A null highlight is allowed; nothing here requires a target element.
        /// </summary>
        public GuidedStepHighlight Highlight { get; set; }

        /// <summary>
        /// Server hook run before the step's UI is shown. Should set up any
        /// pre-conditions for this step.
        /// </summary>
        public Func<GuidedExperienceContext, Task> OnEnter { get; set; }

        /// <summary>
        /// Server hook run after the step is exited (user advanced or skipped).
        /// </summary>
        public Func<GuidedExperienceContext, Task> OnExit { get; set; }

        /// <summary>
        /// If set, step is only shown when the predicate returns true.
        /// Allows conditional branches (e.g., show "add a link" step only if the
        /// user actually created two nodes).
        /// </summary>
        public Func<GuidedExperienceContext, bool> IsVisible { get; set; }

        /// <summary>
        /// If set, gate the user from advancing until the predicate returns true.
        /// Server checks this; client just waits for the explicit advance call.
        /// </summary>
        public Func<GuidedExperienceContext, bool> CanAdvance { get; set; }

        /// <summary>
        /// AllowBack, AllowSkip, DimBackground and BlurBackground all default to true, so a step
        /// has to turn them off explicitly.
        /// </summary>
        public bool AllowBack { get; set; } = true;

        public bool AllowSkip { get; set; } = true;

        /// <summary>
        /// If true, the step auto-advances after its UI is shown and
        /// prerequisites are met - no "OK" button, no user click required.
        /// Used for steps that are informative ("here's what just happened").
        /// </summary>
        public bool AutoAdvance { get; set; }

        /// <summary>
        /// If set, the step auto-advances after the named client event fires
        /// (e.g., clicking "Options", clicking "Sign Up"). Takes precedence
        /// over the OK button. Mutually exclusive with AutoAdvance.
        /// </summary>
        public string AutoAdvanceOnEvent { get; set; }

        /// <summary>
        /// If true, the tooltip's white background card is nearly invisible
        /// (dark rgba(0,0,0,0.001)) so only the element being pointed to is
        /// visible. The pointer arrow and text still render. Used for the
        /// final "welcome" step so welrelio is visible behind the tooltip.
        /// </summary>
        public bool HideDialogChrome { get; set; }

        /// <summary>
        /// Advancing this step requires navigating to this Avalonia Shell navigation
        /// key (e.g., "System.BrainDisplay"). When the user navigates, advance happens
        /// and the new screen is shown in the same window - the tooltip drops next to
        /// the target element on the new screen. Overrides AutoAdvanceOnEvent.
        /// </summary>
        public string RequiredRoute { get; set; }

        /// <summary>
        /// If the user skips THIS step, jump directly to the step with this Id
        /// instead of advancing linearly. Used in Course 1 so Skip on the
        /// "Create Account" step moves to the "Healthy Mind" completion item.
        /// </summary>
        public string SkipToStepId { get; set; }

        /// <summary>
        /// When false, the background behind the tooltip is NOT dimmed and
        /// the spotlight-hole clip is NOT applied. Welrelio screen stays
        /// fully visible and interactive while the tooltip floats on top.
        /// Used for the final welcome step after first login.
        /// </summary>
        public bool DimBackground { get; set; } = true;

        /// <summary>
        /// When false, welrelio thoughts behind the tooltip are NOT blurred.
        /// Default true (blur ON for an intentional modal look).
        /// </summary>
        public bool BlurBackground { get; set; } = true;
    }

    #endregion

    #region Highlight

    /// <summary>
    /// Describes which UI element to spotlight and where to anchor the tooltip.
    /// </summary>
    public class GuidedStepHighlight
    {
        /// <summary>
        /// CSS-style selector resolved by the client. Supports:
        ///   - "#elementId" for an explicit element
        ///   - "./BrainListItem[0]" relative path within brain list
        /// </summary>
        public string CssSelector { get; set; }

        /// <summary>
        /// Combination of selector-string and element id hints.
        /// Server-driven steps usually only set ElementId.
        /// </summary>
        public string ElementId { get; set; }

        /// <summary>
        /// Padding around the highlighted element, in pixels.
        /// </summary>
        public int PaddingPx { get; set; } = 8;

        /// <summary>
        /// Per-edge padding overrides. Null means fall back to the uniform PaddingPx.
        /// </summary>
        public int? PaddingTopPx { get; set; }
        /// <summary>
        /// Each null edge uses PaddingPx, which defaults to 8.
        /// </summary>
        public int? PaddingRightPx { get; set; }
        public int? PaddingBottomPx { get; set; }
        public int? PaddingLeftPx { get; set; }

        /// <summary>
        /// Where to anchor the tooltip relative to the highlighted element.
        /// </summary>
        public GuidedTooltipPosition TooltipPosition { get; set; }
        /// <summary>
        /// The delegate can compute the position from the context, next to the fixed
        /// TooltipPosition value; which one wins is not decided here.
        /// </summary>
        public Func<GuidedExperienceContext, GuidedTooltipPosition> TooltipPositionFunc { get; set; }
    }

    #endregion
}
