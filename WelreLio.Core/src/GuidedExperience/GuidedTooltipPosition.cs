namespace WelreLio.Core.GuidedExperience;

/// <summary>
/// Where a <see cref="GuidedExperience"/> step's tooltip-style card (the <c>Tooltip</c> step type and the
/// docked <c>Action</c> card) is anchored relative to its target.
/// </summary>
public enum GuidedTooltipPosition : int {

    /// <summary>Let the view pick a default based on the target's position.</summary>
    Auto,

    /// <summary>Anchor the card's bottom-left corner to the target's top-left corner.</summary>
    Top,

    /// <summary>Anchor the card's top-left corner to the target's bottom-left corner.</summary>
    Bottom,

    /// <summary>Anchor the card's top-right corner to the target's top-left corner.</summary>
    Left,

    /// <summary>Anchor the card's top-left corner to the target's top-right corner.</summary>
    Right,

}
