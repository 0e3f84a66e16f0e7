using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Model;

namespace VulcanShared.Pages.BrainView;

/// <summary>
/// The "/new-note" page ("Add to WelreLio"): the text typed here goes into the user's BrainBox (the
/// Inbox thought of the meta brain) as a new child thought named by its first line, with the whole
/// text as its notes. A web address as the first line becomes a thought with that address
/// attached, as CreateThoughtAsync does for any URL name.
/// </summary>
public class NewNoteControl : VenusComponentBase
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Pages.BrainView.NewNoteControl");

    [Inject] private VulcanClientInfo ClientInfo { get; set; } = default!;
    [Inject] private BrainProvider BrainProvider { get; set; } = default!;
    [Inject] private ILocalizer Localizer { get; set; } = default!;

    private string _text = "";
    private bool _isSaving;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-2 p-4 w-full max-w-2xl mx-auto");
        builder.OpenElement(2, "textarea");
        builder.AddAttribute(3, "class", "w-full h-64 p-2 rounded border border-vapp-border bg-transparent");
        builder.AddAttribute(4, "value", _text);
        builder.AddAttribute(5, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _text = e.Value?.ToString() ?? ""));
        builder.CloseElement();
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "class", "self-end px-4 py-1 rounded bg-vapp-primary text-white disabled:opacity-50");
        builder.AddAttribute(8, "disabled", _isSaving || string.IsNullOrWhiteSpace(_text));
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create(this, AddAsync));
        builder.AddContent(10, Localizer["Inbox.AddToWelreLio"]);
        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task AddAsync()
    {
        var text = _text.Trim();
        if (text.Length == 0 || ClientInfo.Account == null)
            return;

        _isSaving = true;
        try
        {
            var userId = ClientInfo.Account.UserId;
            using var metaBrainContext = await BrainProvider.TryGetBrainContextAsync(ClientInfo.ClientId, userId, UserMetaBrainHelper.GetBrainId(userId));
            if (metaBrainContext == null)
            {
                logger.Error(LogMessage.Create("New note: could not open the meta brain."));
                return;
            }

            var name = text.Split('\n')[0].Trim();
            var response = await metaBrainContext.CreateThoughtAsync(UserMetaBrainHelper.GetInboxThoughtId(userId),
                LinkRelation.Child, name, ThoughtKind.Normal, null, false, false, false);
            if (!response.IsSuccess() || response.Thoughts.Count == 0)
            {
                logger.Error(LogMessage.Create($"New note: the thought was not created: {string.Join("; ", response.Errors ?? [])}"));
                return;
            }

            // A single line is the thought's name and needs no notes.
            if (text != name)
                await metaBrainContext.SaveNotesAsync(response.Thoughts[0].Id, Attachment.EntityType.Thought, text, false, NoteType.MarkdownText);
            _text = "";
        }
        finally
        {
            _isSaving = false;
        }
    }
}
