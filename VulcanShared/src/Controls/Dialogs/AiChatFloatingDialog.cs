using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Client;
using WelreLio.Core.Model;

namespace VulcanShared.Controls.Dialogs;

/// <summary>
/// The AI chat as a window floating over the brain page, rendered by the page while the chat's
/// display mode is Dialog. It owns the chat in that mode, so a hide request (from the chat's own
/// hide button or the show-chat command) leaves Dialog mode with the tools panel hidden.
/// </summary>
public class AiChatFloatingDialog : ComponentBase, IDisposable
{
    [Parameter] public BrainContext BrainContext { get; set; }
    [CascadingParameter] public IInteractionContext InteractionContext { get; set; }

    private IInteractionContext? _subscribedContext;

    protected override void OnParametersSet()
    {
        if (_subscribedContext != InteractionContext)
        {
            Unsubscribe();
            _subscribedContext = InteractionContext;
            if (_subscribedContext != null)
            {
                _subscribedContext.AiChatHideRequested += OnHideRequested;
            }
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fixed bottom-6 right-6 z-40 w-[440px] max-w-[calc(100vw-3rem)] h-[75vh] rounded-3xl overflow-hidden shadow-2xl border border-vapp-border bg-vapp-surface-3");
        builder.OpenComponent<AiChatControl>(2);
        builder.AddComponentParameter(3, "BrainContext", BrainContext);
        builder.AddComponentParameter(4, "DisplayMode", AiChatDisplayMode.Dialog);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void OnHideRequested(object? sender, EventArgs e)
    {
        InteractionContext?.SetAiChatDisplayMode(AiChatDisplayMode.Sidebar);
        InteractionContext?.SetToolsPanelHidden(true);
    }

    private void Unsubscribe()
    {
        if (_subscribedContext != null)
        {
            _subscribedContext.AiChatHideRequested -= OnHideRequested;
        }
    }

    public void Dispose() => Unsubscribe();
}
