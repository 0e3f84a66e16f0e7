using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Maui.Storage;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Core.Response;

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

        public AttachmentOpener AttachmentOpener => _attachmentOpener;

        public CreateThoughtDialog CreateThoughtDialog => _createThoughtDialog;

        public bool IsCreateThoughtDialogShowing => _createThoughtDialog?.IsShowing ?? false;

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
            BrainContext pageBrainContext, BrainContext attachmentBrainContext, Guid destId) =>
            _attachmentAlreadyExistsDialog?.ShowAsync(data, attachment, pageBrainContext, attachmentBrainContext, destId) ?? Task.CompletedTask;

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
