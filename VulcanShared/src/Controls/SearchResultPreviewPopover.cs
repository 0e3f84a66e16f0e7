using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using WelreLio.Core;
using WelreLio.Core.Model;

namespace VulcanShared.Controls;

/// <summary>
/// A card preview of the hovered search result or recent thought, shown beside the search output
/// (ContainerId) at the hovered row's height. Hiding waits a moment so that moving from row to
/// row does not flicker; HidePreviewImmediately does not wait.
/// </summary>
public class SearchResultPreviewPopover : VenusComponentBase
{
    private const int HideDelayMs = 150;

    [Parameter] public string ContainerId { get; set; } = "";
    [CascadingParameter] public IInteractionContext? InteractionContext { get; set; }

    private IAttachmentSource? _source;
    private double _top;
    private CancellationTokenSource? _hideCts;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_source == null)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fixed hidden sm:block w-96 max-h-[60vh] overflow-hidden rounded-lg shadow-xl bg-vapp-surface-1 border border-vapp-border p-3 pointer-events-none");
        builder.AddAttribute(2, "style", $"z-index: 9998; top: {Math.Max(0, _top).ToString(System.Globalization.CultureInfo.InvariantCulture)}px; right: 0.5rem;");
        builder.AddAttribute(3, "data-preview-for", ContainerId);
        builder.OpenComponent<ThoughtOrLinkCard>(4);
        builder.SetKey(_source.Id);
        builder.AddComponentParameter(5, "Source", _source);
        builder.AddComponentParameter(6, "ShowLabel", true);
        builder.AddComponentParameter(7, "ShowType", true);
        builder.AddComponentParameter(8, "ShowAttachments", true);
        builder.AddComponentParameter(9, "MaxAttachmentsToShow", 3);
        builder.AddComponentParameter(10, "ShowNotes", true);
        builder.AddComponentParameter(11, "ShowModificationDate", true);
        builder.CloseComponent();
        builder.CloseElement();
    }

    public async Task ShowPreviewForResultAsync(SearchResult result, double top)
    {
        if (result.IsFromOtherBrain)
            return;

        var source = result.Source as IAttachmentSource;
        if (source == null && result.EntityType == EntityType.Thought && InteractionContext?.BrainContext != null)
            source = (await InteractionContext.BrainContext.GetThoughtAsync(result.SourceId)).Thought;
        if (source != null)
            await ShowPreviewForSourceAsync(source, top);
    }

    public async Task ShowPreviewForSourceAsync(IAttachmentSource source, double top)
    {
        _hideCts?.Cancel();
        _source = source;
        _top = top;
        await InvokeAsync(StateHasChanged);
    }

    public void HidePreview()
    {
        _hideCts?.Cancel();
        var cts = _hideCts = new CancellationTokenSource();
        _ = Task.Delay(HideDelayMs, cts.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled)
                InvokeAsync(HidePreviewImmediately);
        }, TaskScheduler.Default);
    }

    public void HidePreviewImmediately()
    {
        _hideCts?.Cancel();
        if (_source == null)
            return;
        _source = null;
        StateHasChanged();
    }
}
