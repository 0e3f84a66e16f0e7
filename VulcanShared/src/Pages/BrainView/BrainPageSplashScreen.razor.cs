/*
 * Draws a full-screen overlay with a pulsing single-colour logo and fades it out when IsVisible
 * becomes false. Update requests a rerender through the component's dispatcher, so a changed
 * IsVisible can be shown without a new parameter set from the parent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VulcanShared.Controls;

namespace VulcanShared.Pages.BrainView;

public class BrainPageSplashScreen : ComponentBase
{
    [Parameter]
    public bool IsVisible { get; set; }

    public void Update() =>
        this.InvokeAsync(this.StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Showing is instant (duration-0), while hiding fades over 500 ms. pointer-events-none
        // lets clicks pass through the hidden overlay.
        var visibilityClasses = this.IsVisible
            ? "duration-0  opacity-100"
            : "duration-500 opacity-0 pointer-events-none";

        // Sequence numbers are fixed literals, so the renderer can diff this tree across renders.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "absolute inset-0 z-[1000] flex items-center justify-center w-full h-full bg-vapp-surface-2 transition ease‑out " + visibilityClasses);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "relative h-1/6 w-1/6 pulse-bounce");

        builder.OpenComponent<WelreLioLogoIcon>(4);
        builder.AddComponentParameter(5, "ExtraClasses", "w-full h-full");
        builder.AddComponentParameter(6, "Monotone", true);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }
}
