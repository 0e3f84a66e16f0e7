namespace WelreLio.Core.GuidedExperience;

/// <summary>
/// The set of step types a <see cref="GuidedExperience"/> module's authored <c>Spec.json</c> may use. Additive
/// values only — never renumber an existing member (it is persisted in the repo's module catalog and
/// index).
/// </summary>
public enum GuidedStepType : int {

    /// <summary>Centered modal-style card with Back / Continue — overview, intermission teaches, "why this
    /// order" rationales, and the closing ceremony.</summary>
    Dialog = 0,

    /// <summary>Dim everything except a rectangle around a target element, with a callout and no click-block
    /// over the target — read-and-safe live-UI demonstrations.</summary>
    Spotlight = 1,

    /// <summary>Callout anchored to a target, drawn without dimming — explain a visible control.</summary>
    Tooltip = 2,

    /// <summary>Set-up steps — guide then wait on the user (the next step only appears once the target
    /// changes).</summary>
    Action = 3,

    /// <summary>The reserved hook for the future AI-populated variant.</summary>
    AiAssisted = 4,

}
