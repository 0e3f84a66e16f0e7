/*
 * Logo component settings: CSS classes (default 25rem width), narrow-screen and glow switches, and
 * an id for each instance.
 */
using Microsoft.AspNetCore.Components;

namespace VulcanShared.Controls;

public partial class WelreLioLogo : ComponentBase
{
    [Parameter]
    public string ExtraClasses { get; set; } = "w-[25rem]";

    [Parameter]
    public bool ShowFullLogoOnNarrowScreens { get; set; }

    [Parameter]
    public bool ShowGlow { get; set; }

    /// <summary>
    /// The first 8 hex digits of a dash-free GUID.
    /// </summary>
    private readonly string id = Guid.NewGuid().ToString("N")[..8];
}
