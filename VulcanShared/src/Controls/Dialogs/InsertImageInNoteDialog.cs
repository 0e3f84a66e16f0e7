/*
 * Wraps an AttachmentUploadDialog that is set up for image files and inserts the uploaded images
 * into a note editor. ShowAsync records which NoteEditControl to target and opens the dialog.
 * HandleUploadsCompletedAsync passes every uploaded local path to that editor and then hides the
 * dialog. The photo-picker and take-photo actions come from the cascaded InteractionContext.
 */
using WelreLio.Sys;
using Venus;
using Venus.Controls.Dialogs;
using VulcanShared.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace VulcanShared.Controls.Dialogs;

public class InsertImageInNoteDialog : VenusComponentBase
{
    /// <summary>
    /// Replaced on each ShowAsync call, so uploads go to the editor from the most recent call.
    /// </summary>
    NoteEditControl _targetNoteEditControl;

    AttachmentUploadDialog _baseDialog;

    [Inject] VulcanConfiguration VulcanConfiguration { get; set; }
    [Inject] ILocalizer Localizer { get; set; }

    [CascadingParameter] public IInteractionContext InteractionContext { get; set; }

    /// <summary>
    /// Used both as the WinUI picker filter and as FileTypeLimits, which keeps the two lists in
    /// step.
    /// </summary>
    static readonly string[] ImageFileTypes = [".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg", ".bmp"];

    /// <summary>
    /// Builds new options on each read. WinUI filters by file extension, Android by the MIME
    /// wildcard, and Apple platforms by the uniform type identifier public.image.
    /// </summary>
    PickOptions ImageFilePickOptions
    {
        get
        {
            var imageFileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, ImageFileTypes },
                { DevicePlatform.Android, new[] { "image/*" } },
                { DevicePlatform.iOS, new[] { "public.image" } },
                { DevicePlatform.macOS, new[] { "public.image" } },
                { DevicePlatform.MacCatalyst, new[] { "public.image" } },
            });

            return new PickOptions { FileTypes = imageFileTypes };
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<AttachmentUploadDialog>(0);
        __builder.AddComponentParameter(1, "UploadPath", (object)VulcanConfiguration.UploadTempDirectory);
        __builder.AddComponentParameter(2, "TitleOverride", (object)Localizer["InsertImageDialog.Title"]);
        // InteractionContext is dereferenced directly here, so the cascading value has to be
        // present whenever this component renders.
        __builder.AddComponentParameter(3, "OnPhotoPickerClickedAsync", (object)InteractionContext.OnPhotoPickerOverrideAsync);
        __builder.AddComponentParameter(4, "OnTakePhotoClickedAsync", (object)InteractionContext.OnTakePhotoOverrideAsync);
        __builder.AddComponentParameter(5, "OnUploadsCompletedAsync", (object)(Func<List<string>, bool, Task>)HandleUploadsCompletedAsync);
        __builder.AddComponentParameter(6, "FilePickOptions", (object)ImageFilePickOptions);
        __builder.AddComponentParameter(7, "FileTypeLimits", (object)ImageFileTypes);
        // Several images can be uploaded at once, and all of their paths go to the editor
        // together.
        __builder.AddComponentParameter(8, "AllowMultipleAttachmentsUpload", (object)true);
        __builder.AddComponentParameter(9, "FooterHintText", (object)Localizer["InsertImageDialog.PasteHint"]);
        __builder.AddComponentReferenceCapture(10, (__value) => {
        _baseDialog = (VulcanShared.Controls.Dialogs.AttachmentUploadDialog)__value;
        });
        __builder.CloseComponent();
    }

    public Task ShowAsync(NoteEditControl noteEditControl)
    {
        _targetNoteEditControl = noteEditControl;

        // Before the first render the reference is null: the target is still recorded, but nothing
        // opens.
        _baseDialog?.Show();
        return Task.CompletedTask;
    }

    async Task HandleUploadsCompletedAsync(List<string> uploadPaths, bool isFolderUpload)
    {
        // Copied into a local before any await, so a ShowAsync call during the insertion does not
        // change which editor this call uses.
        NoteEditControl noteEditControl = _targetNoteEditControl;

        // A missing editor or an empty or null path list just closes the dialog without inserting
        // anything.
        if (noteEditControl is null || uploadPaths is null || uploadPaths.Count == 0)
        {
            _baseDialog?.Hide();
            return;
        }

        await noteEditControl.InsertImagesFromLocalPathsAsync(uploadPaths);

        // Runs only after the insertion completes; if the insertion throws, the exception
        // propagates and the dialog stays open.
        _baseDialog?.Hide();
    }
}
