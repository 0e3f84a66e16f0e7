/*
 * Renames an attachment through a text-input dialog. Show stores the attachment, requests a
 * re-render so the input is prefilled with its name, and opens the dialog; when the input gains
 * focus for a file or directory attachment, the part of the name before its extension is selected.
 * On submit, RenameAttachmentAsync asks whether to keep the old extension when a file's new name
 * has none. ExecuteRenameAsync then saves through the brain context that owns the attachment,
 * clears Attachment and hides the dialog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Vulcan.Model;
using Venus;
using Venus.Controls.Dialogs;
using WelreLio.Client;

namespace VulcanShared.Controls.Dialogs;

public class RenameAttachmentDialog : ComponentBase
{
    // Static logger for class-level logging
    private static readonly ILogger logger = LogManager.GetLogger(typeof(RenameAttachmentDialog).FullName);

    private SimpleTextInputDialog _dialog;

    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }

    [Inject]
    MetaBrainManager MetaBrainManager { get; set; }

    [Inject]
    VenusSession VenusSession { get; set; }

    [Inject]
    VenusJS VenusJS { get; set; }

    [Inject]
    ILocalizer Localizer { get; set; }

    /// <summary>
    /// Set by Show and cleared after each submit, so Show must run before the focus and submit
    /// handlers read it.
    /// </summary>
    public Attachment Attachment { get; set; }

    // The field can take the focus again after a rename, when Attachment is already cleared.
    bool IsFileAttachment => Attachment?.Type == AttachmentType.InternalFile || Attachment?.Type == AttachmentType.InternalDirectory;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SimpleTextInputDialog>(0);
        builder.AddComponentParameter(1, "Title", Localizer["EditAttachmentDialog.RenameAttachment"]);
        builder.AddComponentParameter(2, "Placeholder", Localizer["EditAttachmentDialog.RenameAttachment", 1]);
        builder.AddComponentParameter(3, "PrefillTextInputValue", Attachment?.Name);
        builder.AddComponentParameter(4, "OnFocusedCallbackAsync", new Func<ElementReference, Task>(OnRenameFileFieldFocusedAsync));
        builder.AddComponentParameter(5, "OnSubmitAsync", new Func<string, Task>(RenameAttachmentAsync));
        builder.AddComponentReferenceCapture(6, value => _dialog = (SimpleTextInputDialog)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Example: for "report.v2.pdf" the extension is ".pdf" and the last dot is at index 9, so the
    /// range ..9 selects "report.v2" and leaves the extension unselected.
    /// </summary>
    private async Task OnRenameFileFieldFocusedAsync(ElementReference element)
    {
        if (IsFileAttachment && GetFileExtensionInfo(Attachment.Name, out int dotIndex, out _))
        {
            Range range = ..dotIndex;
            await VenusJS.DomUtilsInvokeVoidAsync("SelectRangeInTextInputElement", element, range, false);
        }
    }

    /// <summary>
    /// Example: renaming the file "notes.txt" to "summary" shows a prompt whose first action saves
    /// "summary.txt" and whose second saves "summary". Typing "summary.md", or renaming an
    /// attachment that is not a file, goes straight to ExecuteRenameAsync. When the prompt is
    /// shown, this method returns before any choice is made.
    /// </summary>
    private async Task RenameAttachmentAsync(string newName)
    {
        bool fileExtensionExists = GetFileExtensionInfo(newName, out _, out _);
        if (IsFileAttachment && !fileExtensionExists && GetFileExtensionInfo(Attachment.Name, out _, out var fileExtension))
        {
            var newNameWithExtension = newName + fileExtension;

            VenusSession.DisplayAlert(
                Localizer.Format("EditAttachmentDialog.KeepExtensionPrompt", fileExtension),
                null,
                [Localizer["EditAttachmentDialog.KeepExtension"], Localizer["EditAttachmentDialog.RemoveExtension"]],
                [async () => await ExecuteRenameAsync(newNameWithExtension),
                 async () => await ExecuteRenameAsync(newName)]);
        }
        else
        {
            await ExecuteRenameAsync(newName);
        }
    }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so changing "notes.txt" to "Notes.txt" counts
    /// as a rename.
    /// </summary>
    private async Task ExecuteRenameAsync(string newName)
    {
        // Don't do anything if the name hasn't really changed
        if (newName == Attachment.Name)
        {
            Attachment = null;
            _dialog.Hide();
            return;
        }

        var attachmentId = Attachment.Id;
        BrainContext brainContext = InteractionContext.BrainContext;

        // Handle attachments from other brains, such as the local brain for the People page parent
        if (Attachment.BrainId != InteractionContext.BrainContext.BrainId)
        {
            // The meta brain context is looked up by the user id of the current brain's owner.
            brainContext = await MetaBrainManager.GetMetaBrainContextAsync(InteractionContext.BrainContext.Brain.UserId);
        }

        AttachmentsResponse response = await brainContext.SetAttachmentNameAsync(newName, attachmentId);
        // Errors only raise an alert; the dialog still closes and Attachment is still cleared.
        if (response.HasErrors())
        {
            VenusSession.DisplayAlert("Error setting name: " + response.Errors[0]);
        }

        Attachment = null;
        _dialog.Hide();
    }

    // We don't just use Path.GetExtension() because it assumes there are no dots
    // in the file name that aren't the extension dot, which is wrong.
    // See https://learn.microsoft.com/en-us/dotnet/api/system.io.path.getextension?view=netframework-4.8.1
    private bool GetFileExtensionInfo(string? input, out int dotIndex, out string fileExtension)
    {
        // Returns false for null or empty input, for a name without an extension, or when
        // Path.GetExtension throws an ArgumentException, which is logged. In those cases dotIndex
        // stays -1 and fileExtension stays empty.
        bool foundExtension = false;
        dotIndex = -1;
        fileExtension = string.Empty;
        if (!string.IsNullOrEmpty(input))
        {
            try
            {
                // GetExtension() throws an exception in some cases so we use it as a guard
                fileExtension = Path.GetExtension(input);
                foundExtension = !string.IsNullOrEmpty(fileExtension);
                if (foundExtension)
                {
                    // Reached only when an extension was found, so the last dot is the one that
                    // begins it.
                    dotIndex = input.LastIndexOf('.');
                }
            }
            catch (ArgumentException e)
            {
                logger.Error(LogMessage.Create("Invalid characters in file name: " + e.Message));
            }
        }

        return foundExtension;
    }

    public void Show(Attachment attachment)
    {
        Attachment = attachment;
        // Requests a re-render so PrefillTextInputValue carries the new name. _dialog must already
        // have been captured by an earlier render.
        _ = InvokeAsync(StateHasChanged);
        _dialog.Show(Attachment.Name);
    }
}
