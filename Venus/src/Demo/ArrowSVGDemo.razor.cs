/*
 * Renders a showcase of the ArrowSVG component by building the Blazor render tree directly: a
 * heading, a row of four small arrows pointing up, down, left and right, a row of two larger left
 * and right arrows, and a single still larger down arrow. Each arrow is opened as a child
 * component, given a Direction and a CSS Class, then closed before the next one starts.
 */
using Microsoft.AspNetCore.Components;
using Venus.Controls.SVGs;

namespace Venus.Demo;

public class ArrowSVGDemo : ComponentBase
{
    /// <summary>
    /// The integer passed first to each builder call is a sequence number that Blazor's diffing
    /// uses to match frames between renders, so each must stay unique and in increasing order here.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<div class=\"h2 py-6\">ArrowSVG</div>\r\n\r\n");
        // This element must be closed after its four arrows, so that they become its children
        // inside the flex row.
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "flex gap-2");
        __builder.OpenComponent<Venus.Controls.SVGs.ArrowSVG>(3);
        // TypeCheck makes the compiler confirm the value is an ArrowSVG.Dir before it is boxed to
        // object for the parameter.
        __builder.AddComponentParameter(4, "Direction", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Venus.Controls.SVGs.ArrowSVG.Dir>(Venus.Controls.SVGs.ArrowSVG.Dir.Up));
        __builder.AddComponentParameter(5, "Class", (object)"h-4");
        __builder.CloseComponent();
        // The markup text between arrows only carries whitespace from the layout.
        __builder.AddMarkupContent(6, "\r\n\t");
        __builder.OpenComponent<Venus.Controls.SVGs.ArrowSVG>(7);
        __builder.AddComponentParameter(8, "Direction", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Venus.Controls.SVGs.ArrowSVG.Dir>(Venus.Controls.SVGs.ArrowSVG.Dir.Down));
        __builder.AddComponentParameter(9, "Class", (object)"h-4");
        __builder.CloseComponent();
        __builder.AddMarkupContent(10, "\r\n\t");
        __builder.OpenComponent<Venus.Controls.SVGs.ArrowSVG>(11);
        __builder.AddComponentParameter(12, "Direction", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Venus.Controls.SVGs.ArrowSVG.Dir>(Venus.Controls.SVGs.ArrowSVG.Dir.Left));
        __builder.AddComponentParameter(13, "Class", (object)"h-4");
        __builder.CloseComponent();
        __builder.AddMarkupContent(14, "\r\n\t");
        __builder.OpenComponent<Venus.Controls.SVGs.ArrowSVG>(15);
        __builder.AddComponentParameter(16, "Direction", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Venus.Controls.SVGs.ArrowSVG.Dir>(Venus.Controls.SVGs.ArrowSVG.Dir.Right));
        __builder.AddComponentParameter(17, "Class", (object)"h-4");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\r\n\r\n");
        // The second row adds top padding and uses h-8, so these arrows are drawn larger than the
        // h-4 row above.
        __builder.OpenElement(19, "div");
        __builder.AddAttribute(20, "class", "flex gap-2 pt-2");
        __builder.OpenComponent<Venus.Controls.SVGs.ArrowSVG>(21);
        __builder.AddComponentParameter(22, "Direction", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Venus.Controls.SVGs.ArrowSVG.Dir>(Venus.Controls.SVGs.ArrowSVG.Dir.Left));
        __builder.AddComponentParameter(23, "Class", (object)"h-8");
        __builder.CloseComponent();
        __builder.AddMarkupContent(24, "\r\n\t");
        __builder.OpenComponent<Venus.Controls.SVGs.ArrowSVG>(25);
        __builder.AddComponentParameter(26, "Direction", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Venus.Controls.SVGs.ArrowSVG.Dir>(Venus.Controls.SVGs.ArrowSVG.Dir.Right));
        __builder.AddComponentParameter(27, "Class", (object)"h-8");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(28, "\r\n\r\n");
        // This last arrow sits outside any flex row and carries its own h-12 height and top
        // padding.
        __builder.OpenComponent<Venus.Controls.SVGs.ArrowSVG>(29);
        __builder.AddComponentParameter(30, "Direction", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Venus.Controls.SVGs.ArrowSVG.Dir>(Venus.Controls.SVGs.ArrowSVG.Dir.Down));
        __builder.AddComponentParameter(31, "Class", (object)"h-12 pt-2");
        __builder.CloseComponent();
    }
}
