using Microsoft.AspNetCore.Components;
using Venus;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Request;
using WelreLio.Core.Response;
using System.Linq;
using System.Security.Cryptography;
using WelreLio.Cloud.Core.Model;
using VulcanShared.Controls;
using VulcanShared.Dialogs;
using VulcanShared.Model;
using WelreLio.Cloud.UserManagement;
using WelreLio.Cloud.UserManagement.Vulcan;
using System.Text.Json;
using WelreLio.Sys;

namespace VulcanShared.Pages.BrainView;

public partial class BrainPage
{
    /// <summary>
    /// Shows an attachment either outside the app or in the in-page preview, chosen by the user's
    /// PreviewAttachmentsOnClick setting;
    /// only File, Link and Note attachments whose location passes the text check get their text
    /// content loaded.
    /// </summary>
    public async Task ViewAttachmentAsync(Attachment attachment)
    {
        // Without previews the attachment is opened in the system default app (PDF viewer, image viewer, etc.).
        if (!ClientInfo.UserSettings.PreviewAttachmentsOnClick)
        {
            await AttachmentOpener.OpenExternallyAsync(attachment);
            return;
        }

        // Clearing _previewedUrl makes sure a URL from an earlier preview is not shown alongside
        // this attachment.
        _isPreviewingAttachment = true;
        _previewedAttachment = attachment;
        _previewedUrl = null;

        var textTypes = attachment.Type is AttachmentType.InternalFile or AttachmentType.Link
                                         or AttachmentType.NotesV9;
        if (textTypes && AttachmentPreviewHelper.IsDisplayableAsText(attachment.Location))
        {
            // Only the markdown half of the returned pair is used; the first element is discarded.
            var (_, markdown) = await BrainContext.GetTextAttachmentContentAsync(attachment.Id);
            _previewedTextContent = markdown;
            _previewedTextName = attachment.Name;
            _previewedTextAttachmentId = attachment.Id;
            // Guid.Empty marks that the text comes from an attachment id, not from a note entity;
            // ViewParentNoteMarkdownAsync sets the opposite pair.
            _previewedTextNoteEntityId = Guid.Empty;
        }

        // The null-conditional on attachment is redundant here because attachment was already
        // dereferenced above.
        GuidedModuleRunner?.NotifyEvent("attachment-preview-opened", attachment?.Id);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Opens the text preview for the currently-selected Note/Meeting's notes markdown,
    /// saving pending edits first.
    /// </summary>
    public async Task ViewParentNoteMarkdownAsync()
    {
        // Without an editor there is no selected entity or overlay to preview, so nothing changes.
        if (NoteEditControl == null) return;

        // Saving first means the markdown read below includes edits not yet persisted; skipping it
        // would preview stale content.
        await NoteEditControl.SaveIfDirtyAsync();

        Attachment? attachment;
        string markdown;
        string name;

        var entityId = NoteEditControl.EntityId;
        var activeAttachmentId = NoteEditControl.ActiveAttachmentId;
        if (activeAttachmentId.HasValue)
        {
            // Overlay already open — resolve the content from the overlay's own attachment.
            var attachmentId = activeAttachmentId.Value;
            var fetched = await BrainContext.GetMarkdownAttachmentContentAsync(attachmentId);
            attachment              = fetched.Item1;
            markdown                = fetched.Item2;
            name                    = attachment.Name;
            // Exactly one of the two ids is non-empty after either branch, so later code can tell
            // an overlay attachment from entity notes.
            _previewedTextAttachmentId = attachmentId;
            _previewedTextNoteEntityId = Guid.Empty;
        }
        else
        {
            // No overlay yet — open from the currently-selected entity.
            var sourceType = NoteEditControl.EntityContext?.Source.SourceType ?? Attachment.EntityType.Unknown;
            (markdown, _, _) = await BrainContext.GetMarkdownForNotesAsync(entityId, sourceType);
            attachment         = await BrainContext.GetNotesAttachmentAsync(entityId, sourceType);
            // The notes are shown under this fixed name whatever the entity is called.
            name               = "Notes.md";
            _previewedTextAttachmentId = Guid.Empty;
            _previewedTextNoteEntityId = entityId;
        }

        _isPreviewingAttachment = true;
        _previewedAttachment = attachment;
        _previewedUrl        = null;
        _previewedTextContent = markdown;
        _previewedTextName    = name;

        await InvokeAsync(StateHasChanged);
    }
}
