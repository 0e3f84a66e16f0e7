namespace WelreLio.Core.GuidedExperience;

/// <summary>
/// States how a <see cref="GuidedExperience"/> module is discovered and materialized. Additive values only — never
/// renumber an existing member (it is persisted in the repo's module catalog and index).
/// </summary>
public enum GuidedModuleTrigger : int {

    /// <summary>Started manually by the user.</summary>
    Manual = 0,

    /// <summary>Discovered at login for new users — materialized into the user's welcome Brain.</summary>
    NewUserNoBrains = 1,

}
