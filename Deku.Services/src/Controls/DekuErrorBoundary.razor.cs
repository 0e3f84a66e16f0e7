/*
 * Wraps child components and catches their exceptions. With no exception it renders the child
 * content; after one, it renders the caller's error content, or an empty div with class
 * blazor-error-boundary when none is given. Each caught exception goes to LogException: a
 * JSDisconnectedException is only logged at debug level, and any other is reported, stored on
 * ErrorPage.LastException and followed by navigation to /error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using WelreLio.Sys.Logging;
using Venus;
using VulcanShared;

namespace Deku.Services.Controls;

public class DekuErrorBoundary : ErrorBoundaryBase
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.DekuErrorBoundary");

    [Inject]
    private NavigationManager NavigationManager { get; set; }

    [Inject]
    private VenusSession VenusSession { get; set; }

    protected override async Task OnErrorAsync(Exception exception)
    {
        LogException(exception);
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        if (CurrentException is null)
        {
            builder.AddContent(0, ChildContent);
        }
        else if (ErrorContent is not null)
        {
            builder.AddContent(1, ErrorContent(CurrentException));
        }
        else
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "blazor-error-boundary");
            builder.CloseElement();
        }
    }

    private void LogException(Exception exception)
    {
        if (exception is JSDisconnectedException)
        {
            logger.Debug(LogMessage.Create("Circuit disconnected, skipping error page navigation"));
            return;
        }

        DekuUtilities.HandleUnhandledException(nameof(DekuErrorBoundary), exception, false);
        // The exception is stored before navigating so the error page can read it once it loads.
        ErrorPage.LastException = exception;
        NavigationManager.NavigateTo("/error");
    }
}
