using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Maui.Storage;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys;
using Venus;
using VulcanShared.Model;
using VulcanShared.Services;

namespace VulcanShared.Controls.Dialogs
{
    //
    // Dialogs about a brain as a whole (create, rename, icon, integrity scan, events, reminders,
    // encryption, attachment opening), hosted once per page. ActiveBrainDialogs holds the ones for
    // editing a brain's content.
    //
    public class GeneralBrainDialogs : ComponentBase
    {
        [CascadingParameter]
        public IInteractionContext InteractionContext { get; set; }

        /// <summary>
        /// The brain the dialogs act on; null on pages without a brain (e.g. the brains list).
        /// </summary>
        [Parameter]
        public ExtendedBrainInfo ActionBrain { get; set; }

        [Parameter]
        public Func<PickOptions, bool, bool, Task<string[]>> OnFilePickerOverrideAsync { get; set; }

        /// <summary>
        /// Assigned by the reference captures in BuildRenderTree, null until the first render.
        /// </summary>
        public RemindersDialog _remindersDialog;
        AttachmentOpener _attachmentOpener;
        EventPropertiesDialog _eventPropertiesDialog;
        DataIntegrityScanDialog _dataIntegrityScanDialog;
        NewBrainDialog _newBrainDialog;
        RequestReviewDialog _requestReviewDialog;
        SetBrainIconDialog _setBrainIconDialog;
        RenameBrainDialog _renameBrainDialog;
        EncryptAttachmentDialog _encryptAttachmentDialog;
        DecryptAttachmentDialog _decryptAttachmentDialog;
        CreateThoughtDialog _createThoughtDialog;
        AttachmentAlreadyExistsDialog _attachmentAlreadyExistsDialog;
        ImportExportDialog _importExportDialog;

        public AttachmentOpener AttachmentOpener => _attachmentOpener;

        public CreateThoughtDialog CreateThoughtDialog => _createThoughtDialog;

        public bool IsCreateThoughtDialogShowing => _createThoughtDialog?.IsShowing ?? false;

        [Inject] private VenusSession VenusSession { get; set; }
        [Inject] private ILocalizer Localizer { get; set; }
        [Inject] private ICoreAppActions CoreAppActions { get; set; }
        [Inject] private VulcanClientInfo ClientInfo { get; set; }
        [Inject] private Importer Importer { get; set; }

        /// <summary>
        /// Opens the import/export dialog on import (isExport false) or export of ActionBrain, with
        /// the given format for each direction.
        /// </summary>
        /// <summary>Brain archives handed to the app from outside are queued for import, each into a new brain.</summary>
        public Task BrzFileUploadedAsync(string[] paths)
        {
            Importer.QueueImports(ClientInfo.ClientId, ClientInfo.UserId, ImportType.BrainArchive, null, null, paths.ToList(), Localizer);
            return Task.CompletedTask;
        }

        public void ShowImportExportDialog(ImportType importType, ExportType exportType, bool isExport) =>
            _importExportDialog?.Show(importType, exportType, isExport);

        /// <summary>
        /// Asks for confirmation, then deletes ActionBrain: only this device's copy
        /// (deleteLocalCopyOnly) or the brain on the server.
        /// </summary>
        public void ShowDeleteBrainDialog(bool deleteLocalCopyOnly)
        {
            var brain = ActionBrain;
            if (brain == null) return;

            async Task OnYes()
            {
                try
                {
                    await CoreAppActions.DeleteBrainAsync(brain.Id, ClientInfo.UserId, deleteLocalCopyOnly);
                    VenusSession.DisplayAlert(Localizer.Format("Dialog.DeleteBrain.Deleted", brain.Name), Localizer["Dialog.DeleteBrain.Title"]);
                }
                catch (IOException)
                {
                    VenusSession.DisplayAlert(Localizer["Dialog.DeleteBrain.FileInUse"], Localizer["Dialog.DeleteBrain.Title"]);
                }
                catch (Exception)
                {
                    VenusSession.DisplayAlert(Localizer["Dialog.DeleteBrain.Error"], Localizer["Dialog.DeleteBrain.Title"]);
                }
            }

            VenusSession.DisplayAlert(
                Localizer.Format(deleteLocalCopyOnly ? "Dialog.DeleteBrain.ConfirmLocal" : "Dialog.DeleteBrain.Confirm", brain.Name),
                Localizer["Dialog.DeleteBrain.Title"],
                [Localizer["Button.Yes"], Localizer["Button.No"]],
                [OnYes, null]);
        }

        public Task ShowEventPropertiesDialog(Guid eventId = default, DateTime? initialDate = null, Thought associatedThought = null) =>
            _eventPropertiesDialog?.Show(eventId, initialDate, associatedThought) ?? Task.CompletedTask;

        public void ShowDataIntegrityScanDialog() => _dataIntegrityScanDialog?.Show();

        public Task ShowNewBrainDialog()
        {
            _newBrainDialog?.Show();
            return Task.CompletedTask;
        }

        public void ShowRequestReviewDialog() => _requestReviewDialog?.Show();

        public void ShowSetBrainIconDialog() => _setBrainIconDialog?.Show();

        public void ShowRenameBrainDialog() => _renameBrainDialog?.Show();

        public void ShowEncryptAttachmentDialog(Attachment attachment) => _encryptAttachmentDialog?.Show(attachment);

        /// <summary>
        /// Asks for the password and returns the path of the decrypted copy, or null when cancelled.
        /// </summary>
        public Task<string> ShowDecryptAttachmentForPreviewAsync(Attachment attachment) =>
            _decryptAttachmentDialog?.ShowForPreviewAsync(attachment) ?? Task.FromResult<string>(null);

        public Task<string> ShowDecryptAttachmentPermanentlyAsync(Attachment attachment) =>
            _decryptAttachmentDialog?.ShowForPermanentAsync(attachment) ?? Task.FromResult<string>(null);

        public Task ShowCreateThoughtDialog(Guid? sourceThoughtId = null, LinkRelation? linkRelation = null,
            double? x = null, double? y = null, Func<Task> onDismissed = null) =>
            _createThoughtDialog?.ShowAsync(sourceThoughtId, linkRelation, x, y, onDismissed) ?? Task.CompletedTask;

        public Task ShowAttachmentAlreadyExistsDialogAsync(AttachPathResponseData data, Attachment attachment,
            BrainContext pageBrainContext, BrainContext attachmentBrainContext, Guid destId, Func<Task> onCancelAsync = null) =>
            _attachmentAlreadyExistsDialog?.ShowAsync(data, attachment, pageBrainContext, attachmentBrainContext, destId, onCancelAsync) ?? Task.CompletedTask;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AttachmentOpener>(0);
            builder.AddComponentReferenceCapture(1, c => _attachmentOpener = (AttachmentOpener)c);
            builder.CloseComponent();

            builder.OpenComponent<NewBrainDialog>(2);
            builder.AddComponentReferenceCapture(3, c => _newBrainDialog = (NewBrainDialog)c);
            builder.CloseComponent();

            builder.OpenComponent<RequestReviewDialog>(4);
            builder.AddComponentReferenceCapture(5, c => _requestReviewDialog = (RequestReviewDialog)c);
            builder.CloseComponent();

            builder.OpenComponent<DataIntegrityScanDialog>(6);
            builder.AddComponentParameter(7, "ActionBrain", ActionBrain);
            builder.AddComponentReferenceCapture(8, c => _dataIntegrityScanDialog = (DataIntegrityScanDialog)c);
            builder.CloseComponent();

            // Imports make new brains (a text outline goes into the open brain), so the import dialog
            // is there without a brain too; its export acts on ActionBrain.
            builder.OpenComponent<ImportExportDialog>(31);
            builder.AddComponentParameter(32, "ActionBrain", ActionBrain);
            builder.AddComponentParameter(34, "OnFilePickerOverrideAsync", OnFilePickerOverrideAsync);
            builder.AddComponentReferenceCapture(33, c => _importExportDialog = (ImportExportDialog)c);
            builder.CloseComponent();

            // The remaining dialogs act on one brain, so they are only there when a brain is given.
            if (ActionBrain == null)
            {
                return;
            }

            builder.OpenComponent<SetBrainIconDialog>(9);
            builder.AddComponentParameter(10, "ActionBrain", ActionBrain);
            builder.AddComponentParameter(11, "OnFilePickerOverrideAsync", OnFilePickerOverrideAsync);
            builder.AddComponentReferenceCapture(12, c => _setBrainIconDialog = (SetBrainIconDialog)c);
            builder.CloseComponent();

            builder.OpenComponent<RenameBrainDialog>(13);
            builder.AddComponentParameter(14, "ActionBrain", ActionBrain);
            builder.AddComponentReferenceCapture(15, c => _renameBrainDialog = (RenameBrainDialog)c);
            builder.CloseComponent();

            builder.OpenComponent<EncryptAttachmentDialog>(16);
            builder.AddComponentParameter(17, "ActionBrain", ActionBrain);
            builder.AddComponentReferenceCapture(18, c => _encryptAttachmentDialog = (EncryptAttachmentDialog)c);
            builder.CloseComponent();

            builder.OpenComponent<DecryptAttachmentDialog>(19);
            builder.AddComponentParameter(20, "ActionBrain", ActionBrain);
            builder.AddComponentReferenceCapture(21, c => _decryptAttachmentDialog = (DecryptAttachmentDialog)c);
            builder.CloseComponent();

            builder.OpenComponent<AttachmentAlreadyExistsDialog>(22);
            builder.AddComponentParameter(23, "ActionBrain", ActionBrain);
            builder.AddComponentReferenceCapture(24, c => _attachmentAlreadyExistsDialog = (AttachmentAlreadyExistsDialog)c);
            builder.CloseComponent();

            builder.OpenComponent<EventPropertiesDialog>(25);
            builder.AddComponentReferenceCapture(26, c => _eventPropertiesDialog = (EventPropertiesDialog)c);
            builder.CloseComponent();

            builder.OpenComponent<RemindersDialog>(27);
            builder.AddComponentReferenceCapture(28, c => _remindersDialog = (RemindersDialog)c);
            builder.CloseComponent();

            builder.OpenComponent<CreateThoughtDialog>(29);
            builder.AddComponentReferenceCapture(30, c => _createThoughtDialog = (CreateThoughtDialog)c);
            builder.CloseComponent();
        }
    }
}
