using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using Venus.Controls;
using WelreLio.Core.Model;

namespace VulcanShared.Controls;

/// <summary>
/// A popup listing attachments to pick one from: either at a click position, where the picked
/// attachment is opened (a thought with several attachments in the plex), or for a thought with a
/// caller-supplied action on the pick (e.g. using an attachment as the thought's icon).
/// </summary>
public class AttachmentPickerPopup : ComponentBase
{
    [CascadingParameter] public IInteractionContext InteractionContext { get; set; }
    [Inject] private VenusSession VenusSession { get; set; } = default!;

    private ContextPopover _popover;
    private List<Attachment> _attachments = new();
    private Func<Attachment, Task> _onPickAsync;
    private string _title;

    /// <summary>
    /// Shows the attachments at the given position; picking one opens it.
    /// </summary>
    public Task ShowAsync(List<Attachment> attachments, double clientX, double clientY)
    {
        _onPickAsync = null;
        _title = null;
        return ShowAtAsync(attachments, clientX, clientY);
    }

    /// <summary>
    /// Shows the attachments of a thought in the middle of the window; picking one runs onPickAsync.
    /// </summary>
    public Task ShowForThoughtAsync(List<Attachment> attachments, Guid thoughtId, Func<Attachment, Task> onPickAsync, string title = null)
    {
        _onPickAsync = onPickAsync;
        _title = title;
        return ShowAtAsync(attachments, VenusSession.Width / 2.0, VenusSession.Height / 2.0);
    }

    public void Hide() => _popover?.HidePopover();

    private async Task ShowAtAsync(List<Attachment> attachments, double x, double y)
    {
        _attachments = attachments ?? new List<Attachment>();
        await InvokeAsync(StateHasChanged);
        _popover?.ShowPopover(x, y);
    }

    private async Task PickAsync(Attachment attachment)
    {
        Hide();
        if (_onPickAsync != null)
        {
            await _onPickAsync(attachment);
        }
        else if (InteractionContext?.AttachmentOpener != null)
        {
            await InteractionContext.AttachmentOpener.OpenExternallyAsync(attachment);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ContextPopover>(0);
        builder.AddComponentParameter(1, "Class", "");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(_ => { }));
        builder.AddAttribute(3, "PopoverContent", (RenderFragment)(content =>
        {
            content.OpenElement(4, "div");
            content.AddAttribute(5, "class", "popup-window flex flex-col py-1 text-sm max-h-[60vh] overflow-y-auto");
            if (!string.IsNullOrEmpty(_title))
            {
                content.OpenElement(6, "div");
                content.AddAttribute(7, "class", "px-3 py-1 font-bold text-vapp-text-primary");
                content.AddContent(8, _title);
                content.CloseElement();
            }
            foreach (var attachment in _attachments)
            {
                content.OpenElement(9, "div");
                content.SetKey(attachment.Id);
                content.AddAttribute(10, "class", "cursor-pointer px-3 py-1 hover:bg-vapp-btn-hover truncate");
                content.AddAttribute(11, "keyboard-selectable", "");
                content.AddAttribute(12, "onclick", EventCallback.Factory.Create(this, () => PickAsync(attachment)));
                content.AddContent(13, attachment.Name);
                content.CloseElement();
            }
            content.CloseElement();
        }));
        builder.AddComponentReferenceCapture(14, value => _popover = (ContextPopover)value);
        builder.CloseComponent();
    }
}
