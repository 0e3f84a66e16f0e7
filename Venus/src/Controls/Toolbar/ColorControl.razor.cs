/*
 * Wraps a ColorPickerGrid in a bordered panel that is centered and width-capped, with vertical
 * scrolling once the content is taller than 70% of the viewport. The current and default colors
 * are upper-cased before they go to the grid, and both callbacks are forwarded unchanged.
 * OnParametersSet does nothing.
 */
using Microsoft.AspNetCore.Components;

namespace Venus.Controls.Toolbar;

public class ColorControl : ComponentBase
{
    [Parameter]
    public string? CurrentColor { get; set; }

    [Parameter]
    public string? DefaultColor { get; set; }
    
    [Parameter]
    public Func<string?, bool, Task>? OnColorSetAsync { get; set; }
    
    [Parameter]
    public Func<Task>? OnColorRemovedAsync { get; set; }

    protected override void OnParametersSet()
    {
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "bg-vapp-elevated-2 border border-vapp-border rounded-md shadow max-w-xs sm:max-w-sm md:max-w-md lg:max-w-lg mx-auto");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "overflow-y-auto");
        __builder.AddAttribute(4, "style", "max-height:70vh;");
        __builder.OpenComponent<ColorPickerGrid>(5);
        // Upper-casing gives the grid one letter case to compare against. The null-conditional
        // keeps a null color null instead of throwing.
        __builder.AddComponentParameter(6, "CurrentColor", CurrentColor?.ToUpper());
        __builder.AddComponentParameter(7, "DefaultColor", DefaultColor?.ToUpper());
        __builder.AddComponentParameter(8, "OnColorSetAsync", OnColorSetAsync);
        __builder.AddComponentParameter(9, "OnColorRemovedAsync", OnColorRemovedAsync);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
