using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Deku.Services.Controls;

/// <summary>
/// The page DekuErrorBoundary navigates to after an unhandled exception. The exception comes
/// through LastException, set just before the navigation; the page shows it with the option to
/// reload and to send a report.
/// </summary>
[Route("/error")]
public class ErrorPage : ComponentBase
{
    public static Exception? LastException { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "h-screen overflow-y-auto");
        builder.OpenComponent<ShowExceptionWidget>(2);
        builder.AddComponentParameter(3, "Exception", LastException);
        builder.AddComponentParameter(4, "ShowLinkToHome", true);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
