using Keza.View;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.Control;
using VulcanShared.Dialogs;
using VulcanShared.GuidedExperience;
using VulcanShared.Model;
using VulcanShared.Models;
using Ixlerio.View;

namespace VulcanShared.Controls.Dialogs
{
    //
    // Dialogs that are specific to active brain.
    // In other words, these dialogs are for editting a brain and its content.
    //
    public class ActiveBrainDialogs : ComponentBase
    {
        #region Page Properties

        /// <summary>
        /// Supplied by an ancestor as a cascading value. BrainContext, Thought and
        /// IconImageFileTypes read through it on every access, so they follow whatever context is
        /// currently cascaded.
        /// </summary>
        [CascadingParameter]
        public IInteractionContext InteractionContext { get; set; }

        [Inject]
        private GuidedModuleRunner GuidedModuleRunner { get; set; }

        [Inject]
        private BackendPlatformInfo BackendPlatformInfo { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        [Inject]
        private VulcanShared.Control.PageContainerLocator PageContainerLocator { get; set; }

        [Inject]
        private VulcanConfiguration VulcanConfiguration { get; set; }

        /// <summary>
        /// An instance of Scoped localizer. An instance of Scoped localizer service.
        /// </summary>
        [Inject]
        private ILocalizer Localizer { get; set; }

        /// <summary>
        /// <see cref="AttachmentUploadDialog"/> ref.
        /// </summary>
        public AttachmentUploadDialog AttachmentUploadDialog;

        /// <summary>
        /// To handle icon file upload to replace icon with uploaded file.
        /// </summary>
        public AttachmentUploadDialog IconAttachmentUploadDialog;

        /// <summary>
        /// To handle wallpaper upload for brain using thought dynamic wallpaper file.
        /// </summary>
        public AttachmentUploadDialog DynamicWallpaperUploadDialog;

        /// <summary>
        /// Used instead of <see cref="BrainBoxDialog"/> to keep it simple
        /// For url input.
        /// </summary>
        public Venus.Controls.Dialogs.SimpleTextInputDialog AddUrlInputDialog;

        /// <summary>
        /// <see cref="ShareLinkDialog"/> ref.
        /// </summary>
        public ShareLinkDialog ShareDialog;

        /// <summary>
        /// Assigned by the reference capture in BuildRenderTree, as are the other dialog fields,
        /// and null until the first render.
        /// </summary>
        BrainBoxDialog _brainBoxDialog;

        AttachmentPickerPopup _attachmentPickerPopup;

        /// <summary>
        /// An instance of link merge conflict. An instance of link merge conflict.
        /// </summary>
        LinkMergeConflictDialog _linkMergeConflictDialog;

        /// <summary>
        /// Gets link merge conflict. Gets link merge conflict.
        /// </summary>
        public LinkMergeConflictDialog LinkMergeConflictDialog => _linkMergeConflictDialog;

        /// <summary>
        /// An instance of thought merge conflict. An instance of thoughtmerge conflict.
        /// </summary>
        ThoughtMergeConflictDialog _thoughtmergeConflictDialog;

        /// <summary>
        /// Gets thought merge conflict. Gets thought merge conflict.
        /// </summary>
        public ThoughtMergeConflictDialog ThoughtMergeConflictDialog => _thoughtmergeConflictDialog;

        /// <summary>
        /// An instance of change kind. An instance of change thought kind.
        /// </summary>
        ChangeThoughtKindDialog _changeThoughtKindDialog;

        /// <summary>
        /// An instance of thought revision. An instance of thought revision.
        /// </summary>
        ThoughtHistoryDialog _thoughtHistoryDialog;

        /// <summary>
        /// Gets thought revision. Gets thought revision.
        /// </summary>
        public ThoughtHistoryDialog ThoughtHistoryDialog => _thoughtHistoryDialog;

        /// <summary>
        /// An instance of properties. An instance of properties dialog.
        /// </summary>
        PropertiesDialog _propertiesDialog;

        /// <summary>
        /// Gets properties. Gets properties.
        /// </summary>
        public PropertiesDialog PropertiesDialog => _propertiesDialog;

        /// <summary>
        /// Gets and sets a value indicating whether is properties dialog showing.
        /// </summary>
        public bool IsPropertiesDialogShowing => _propertiesDialog?.IsShowing ?? false;

        /// <summary>
        /// Gets and sets a value indicating whether is brain box dialog showing.
        /// </summary>
        public bool IsBrainBoxDialogShowing => _brainBoxDialog?.IsShowing ?? false;

        /// <summary>
        /// An instance of notes dialog. An instance of notes dialog.
        /// </summary>
        NotesDialog _notesDialog;

        /// <summary>
        /// Gets notes dialog. Gets notes dialog.
        /// </summary>
        public NotesDialog NotesDialog => _notesDialog;

        /// <summary>
        /// An instance of edit links dialog. An instance of edit links dialog.
        /// </summary>
        EditLinkTypesDialog _editLinkTypesDialog;

        /// <summary>
        /// Gets edit link types dialog. Gets edit link types dialog.
        /// </summary>
        public EditLinkTypesDialog EditLinkTypesDialog => _editLinkTypesDialog;

        /// <summary>
        /// An instance of todo dialog. An instance of todo list dialog.
        /// </summary>
        public ToDoListDialog _toDoListDialog;

        /// <summary>
        /// Gets todo list dialog. Gets todo list dialog.
        /// </summary>
        public ToDoListDialog ToDoListDialog => _toDoListDialog;

        /// <summary>
        /// Gets theme editor dialog.
        /// </summary>
        public Settings.ThemeEditorDialog ThemeEditorDialog => _themeEditorDialog;

        /// <summary>
        /// Select related dialog
        /// </summary>
        public SelectRelatedDialog SelectedRelatedDialog;

        /// <summary>
        /// Search dialog used for choosing icon files and uploading new ones
        /// </summary>
        public SelectStockIconDialog SelectStockIconDialog;

        /// <summary>
        /// Dialog Search Web Images Pixabay
        /// </summary>
        WebSearchDialog _webSearchDialog;

        /// <summary>
        /// Rename a attachment dialog.
        /// </summary>
        public RenameAttachmentDialog RenameAttachmentDialog;

        /// <summary>
        /// Edit URL/address of a URL attachment dialog.
        /// </summary>
        public EditAttachmentUrlDialog EditAttachmentUrlDialog;

        AddFromTemplateDialog _addFromTemplateDialog;

        CreateDocumentDialog _createDocumentDialog;

        Venus.Controls.Dialogs.TableThemeDialog _tableThemeDialog;
        InsertImageInNoteDialog _insertImageInNoteDialog;

        Settings.ThemeEditorDialog _themeEditorDialog;

        AiChatDialog _aiChatDialog;
        ReportDialog _reportDialog;

        /// <summary>
        /// An instance of welrelio context.
        /// </summary>
        public BrainContext BrainContext => InteractionContext.BrainContext;

        /// <summary>
        /// File Extensions for Thought Icon Files.
        /// </summary>
        public string[] IconImageFileTypes => InteractionContext.IconImageFileTypes;

        /// <summary>
        /// A new array is built on every read, so a caller that changes it affects no other caller.
        /// </summary>
        public string[] WallpaperImageFileTypes => new string[] { ".jpg", ".jpeg", ".png" };

        /// <summary>
        /// An instance of thought. An instance of thought.
        /// </summary>
        public Thought Thought => InteractionContext.ActionThought;

        private PickOptions AttachmentUploadFilePickOptions
        {
            // A new PickOptions is built on each read, and BuildRenderTree reads it on every
            // render.
            get
            {
                // To support file uploadswithout type restrictions, explicitly specify file types as null.
                return new PickOptions { FileTypes = null };
            }
        }

        private PickOptions IconAttachmentFilePickOptions
        {
            get
            {
                // MAUI reads these per platform: WinUI takes file extensions, Android takes MIME
                // types, and the Apple platforms take uniform type identifiers. The WinUI entry
                // comes from InteractionContext while the others are fixed, so the formats each
                // platform allows have to be kept in step by hand.
                var imageTypes = new FilePickerFileType(
                    new Dictionary<DevicePlatform, IEnumerable<string>> {
                        { DevicePlatform.WinUI, IconImageFileTypes },
                        { DevicePlatform.Android, new[] { "image/jpeg", "image/png", "image/gif", "image/webp" } },
                        { DevicePlatform.iOS, new[] { "public.jpeg", "public.png", "com.compuserve.gif", "org.webmproject.webp" } }, 
                        { DevicePlatform.macOS, new[] { "public.jpeg", "public.png", "com.compuserve.gif", "org.webmproject.webp" } }, 
                        { DevicePlatform.MacCatalyst, new[] { "public.jpeg", "public.png", "com.compuserve.gif", "org.webmproject.webp" } },   
                });

                return new PickOptions
                {
                    FileTypes = imageTypes
                };
            }
        }

        private PickOptions WallpaperFilePickOptions
        {
            get
            {
                // Same per-platform layout as the icon filter, limited to JPEG and PNG. The WinUI
                // entry is WallpaperImageFileTypes, which the wallpaper dialog also receives as
                // FileTypeLimits.
                var imageTypes = new FilePickerFileType(
                    new Dictionary<DevicePlatform, IEnumerable<string>> {
                        { DevicePlatform.WinUI, WallpaperImageFileTypes },
                        { DevicePlatform.Android, new[] { "image/jpeg", "image/png" } },
                        { DevicePlatform.iOS, new[] { "public.jpeg", "public.png" } }, 
                        { DevicePlatform.macOS, new[] { "public.jpeg", "public.png" } }, 
                        { DevicePlatform.MacCatalyst, new[] { "public.jpeg", "public.png" } },     
                });

                return new PickOptions
                {
                    FileTypes = imageTypes
                };
            }
        }

        /// <summary>
        /// Gets DialogItemId. Gets DialogItemId.
        /// </summary>
        public Guid? DialogItemId { get; private set; }

        /// <summary>
        /// Gets active link relation. Gets active link relation.
        /// </summary>
        /// <returns> The active link relation.</returns>
        LinkRelation GetActiveLinkRelation()
        {
            return InteractionContext.GetActiveLinkRelation();
        }

        public SearchInputControl GetSearchInputControlReference()
        {
            return InteractionContext.GetSearchInputControlReference();
        }

        #endregion Page Properties

        #region Page Layout

        /// <summary>
        /// Builds the markup hosting every dialog of the active brain.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals per dialog, so Blazor's diff matches each dialog
            // to the same component on every render. This holds even when the conditional template
            // dialog is skipped.
            AddDialog<BrainBoxDialog>(builder, 0, dialog => _brainBoxDialog = dialog);
            AddDialog<AiChatDialog>(builder, 10, dialog => _aiChatDialog = dialog);
            AddDialog<ReportDialog>(builder, 20, dialog => _reportDialog = dialog);

            // The properties and notes dialogs both report into DialogItemId. It holds the item of
            // whichever dialog set it last, and closing either one clears it.
            AddDialog<PropertiesDialog>(builder, 30, dialog => _propertiesDialog = dialog,
                ("OnEntitySet", new Action<IAttachmentSource>(SetDialogEntity)),
                ("OnDialogClosed", new Action(ClearDialogEntity)));

            AddDialog<NotesDialog>(builder, 40, dialog => _notesDialog = dialog,
                ("OnEntitySet", new Action<IAttachmentSource>(SetDialogEntity)),
                ("OnDialogClosed", new Action(ClearDialogEntity)));

            // The general upload dialog is the only one allowed to take several files or a folder,
            // and it picks without type limits.
            AddDialog<AttachmentUploadDialog>(builder, 50, dialog => AttachmentUploadDialog = dialog,
                ("UploadPath", VulcanConfiguration.UploadTempDirectory),
                ("AllowMultipleAttachmentsUpload", true),
                ("AllowFolderAttachmentsUpload", true),
                ("OnFilePickerClickedOverrideAsync", InteractionContext.OnFilePickerOverrideAsync),
                ("FilePickOptions", AttachmentUploadFilePickOptions),
                ("OnPhotoPickerClickedAsync", InteractionContext.OnPhotoPickerOverrideAsync),
                ("OnTakePhotoClickedAsync", InteractionContext.OnTakePhotoOverrideAsync));

            // Picking is limited in two places. FilePickOptions filters the native picker, and
            // FileTypeLimits receives the same extension list the WinUI filter uses.
            AddDialog<AttachmentUploadDialog>(builder, 60, dialog => IconAttachmentUploadDialog = dialog,
                ("UploadPath", VulcanConfiguration.UploadTempDirectory),
                ("OnFilePickerClickedOverrideAsync", InteractionContext.OnFilePickerOverrideAsync),
                ("FilePickOptions", IconAttachmentFilePickOptions),
                ("FileTypeLimits", IconImageFileTypes),
                ("OnPhotoPickerClickedAsync", InteractionContext.OnPhotoPickerOverrideAsync),
                ("OnTakePhotoClickedAsync", InteractionContext.OnTakePhotoOverrideAsync));

            // Only this upload dialog is given a fixed element id.
            AddDialog<AttachmentUploadDialog>(builder, 70, dialog => DynamicWallpaperUploadDialog = dialog,
                ("UploadPath", VulcanConfiguration.UploadTempDirectory),
                ("OnFilePickerClickedOverrideAsync", InteractionContext.OnFilePickerOverrideAsync),
                ("FilePickOptions", WallpaperFilePickOptions),
                ("FileTypeLimits", WallpaperImageFileTypes),
                ("OnPhotoPickerClickedAsync", InteractionContext.OnPhotoPickerOverrideAsync),
                ("OnTakePhotoClickedAsync", InteractionContext.OnTakePhotoOverrideAsync),
                ("ElementId", "wallpaper-upload-control"));

            AddDialog<SelectStockIconDialog>(builder, 80, dialog => SelectStockIconDialog = dialog);

            AddDialog<Venus.Controls.Dialogs.SimpleTextInputDialog>(builder, 90, dialog => AddUrlInputDialog = dialog,
                ("Title", Localizer["BrainPage.AddUrl", 0]),
                ("Placeholder", Localizer["BrainPage.AddUrlPlaceholder", 0]),
                ("AutoCapitalizeValue", "none"),
                ("CheckForValidInputCallback", new Func<string, bool>(address => WelreLio.Sys.Utils.IsValidURL(address, false))));

            AddDialog<ShareLinkDialog>(builder, 100, dialog => ShareDialog = dialog);
            AddDialog<SelectRelatedDialog>(builder, 110, dialog => SelectedRelatedDialog = dialog);
            AddDialog<LinkMergeConflictDialog>(builder, 120, dialog => _linkMergeConflictDialog = dialog);
            AddDialog<ThoughtMergeConflictDialog>(builder, 130, dialog => _thoughtmergeConflictDialog = dialog);
            AddDialog<ThoughtHistoryDialog>(builder, 140, dialog => _thoughtHistoryDialog = dialog);
            AddDialog<RenameAttachmentDialog>(builder, 150, dialog => RenameAttachmentDialog = dialog);
            AddDialog<EditAttachmentUrlDialog>(builder, 160, dialog => EditAttachmentUrlDialog = dialog);
            AddDialog<ChangeThoughtKindDialog>(builder, 170, dialog => _changeThoughtKindDialog = dialog);
            AddDialog<EditLinkTypesDialog>(builder, 180, dialog => _editLinkTypesDialog = dialog);
            AddDialog<ToDoListDialog>(builder, 190, dialog => _toDoListDialog = dialog);
            AddDialog<WebSearchDialog>(builder, 200, dialog => _webSearchDialog = dialog);

            AddDialog<Settings.ThemeEditorDialog>(builder, 210, dialog => _themeEditorDialog = dialog,
                ("OnDialogClosed", new Action(HandleThemeEditorClosed)));

            AddDialog<Venus.Controls.Dialogs.TableThemeDialog>(builder, 220, dialog => _tableThemeDialog = dialog);
            AddDialog<InsertImageInNoteDialog>(builder, 230, dialog => _insertImageInNoteDialog = dialog);
            AddDialog<CreateDocumentDialog>(builder, 240, dialog => _createDocumentDialog = dialog);

            // On other backends this dialog is never rendered and _addFromTemplateDialog stays
            // null. Both template methods below then do nothing once past the pro check.
            if (BackendPlatformInfo.IsDeku)
            {
                AddDialog<AddFromTemplateDialog>(builder, 250, dialog => _addFromTemplateDialog = dialog);
            }

            AddDialog<AttachmentPickerPopup>(builder, 260, dialog => _attachmentPickerPopup = dialog);
        }

        /// <summary>
        /// Adds a dialog component with its parameters and captures its reference.
        /// </summary>
        static void AddDialog<TDialog>(RenderTreeBuilder builder, int sequence, Action<TDialog> capture, params (string Name, object Value)[] parameters)
            where TDialog : IComponent
        {
            // Each dialog reserves a block of ten sequence numbers. The component takes sequence,
            // its parameters take sequence + 1 onward, and the reference capture takes the next
            // free number. At sequence 70 with seven parameters, the parameters take 71 to 77 and
            // the capture takes 78, which leaves 79 unused before the next dialog at 80. A dialog
            // with more than eight parameters would run into the next block.
            builder.OpenComponent<TDialog>(sequence);

            var index = sequence + 1;
            foreach (var (name, value) in parameters)
            {
                builder.AddComponentParameter(index++, name, value);
            }

            // The capture runs once the component instance exists, so every dialog field stays
            // null until this component has rendered. Most show methods below use null-conditional
            // calls or null checks for that reason.
            builder.AddComponentReferenceCapture(index, reference => capture((TDialog)reference));
            builder.CloseComponent();
        }

        #endregion Page Layout

        #region Page Methods

        /// <summary>
        /// Show select related dialog.
        /// </summary>
        public void ShowSelectRelatedDialog()
        {
            SelectedRelatedDialog.Show();
        }

        /// <summary>
        /// Show thought revisions dialog.
        /// </summary>
        /// <param name="thought">  The thought.</param>
        public void ShowThoughtHistoryDialog(Thought thought)
        {
            // A null thought leaves the dialog closed without any message.
            if (thought == null)
            {
                return;
            }

            ThoughtHistoryDialog?.Show(thought.Id);
        }

        /// <summary>
        /// Show thought revisions dialog.
        /// </summary>
        /// <param name="thoughtId">  The unique identifier for the thought.</param>
        public void ShowThoughtHistoryDialog(Guid thoughtId)
        {
            // An empty id is treated like a missing thought and shows nothing.
            if (thoughtId == Guid.Empty)
            {
                return;
            }

            ThoughtHistoryDialog?.Show(thoughtId);
        }

        /// <summary>
        /// Show properties dialog.
        /// </summary>
        /// <param name="entityId">    Identifier for the entity.</param>
        /// <param name="entityType">  Type of the entity.</param>
        public void ShowPropertiesDialog(Guid entityId, EntityType entityType)
        {
            // The guided-module event is sent even when the dialog reference is still null and
            // nothing opened.
            PropertiesDialog?.Show(entityId, entityType);
            GuidedModuleRunner?.NotifyEvent("properties-dialog-shown");
        }

        /// <summary>
        /// Same as the overload above, with x and y passed through to the dialog.
        /// </summary>
        public void ShowPropertiesDialog(Guid entityId, EntityType entityType, double x, double y)
        {
            PropertiesDialog?.Show(entityId, entityType, x, y);
            GuidedModuleRunner?.NotifyEvent("properties-dialog-shown");
        }


        /// <summary>
        /// Keeps only the id, not the source object.
        /// </summary>
        void SetDialogEntity(IAttachmentSource attachmentSource)
        {
            DialogItemId = attachmentSource.Id;
        }

        /// <summary>
        /// Wired to the OnDialogClosed of both the properties and notes dialogs, so the guided
        /// module receives this event when either one closes.
        /// </summary>
        void ClearDialogEntity()
        {
            DialogItemId = null;
            GuidedModuleRunner?.NotifyEvent("properties-dialog-dismissed");
        }

        /// <summary>
        /// Show notes dialog.
        /// </summary>
        /// <param name="entityId">    Identifier for the entity.</param>
        /// <param name="entityType">  Type of the entity.</param>
        public void ShowNotesDialog(Guid entityId, EntityType entityType, bool isHover = false)
        {
            NotesDialog?.Show(entityId, entityType, isHover);
        }

        /// <summary>
        /// Show the Create Document dialog for generating PDF/HTML/Markdown.
        /// </summary>
        /// <param name="thoughtIds">The IDs of thoughts to include in the document.</param>
        public async Task ShowCreateDocumentDialog(System.Collections.Generic.List<Guid> thoughtIds)
        {
            // A null or empty list shows nothing.
            if (thoughtIds == null || thoughtIds.Count == 0)
            {
                return;
            }

            if (_createDocumentDialog != null)
            {
                await _createDocumentDialog.ShowAsync(thoughtIds);
            }
        }

        /// <summary>
        /// Show the Create Document dialog for a note attachment. Exports the specified
        /// Markdown to PDF/HTML/MD without needing a backing thought — used by the Markdown
        /// preview popup to save/share a one-shot rendering of the editor's current state.
        ///
        /// The dialog synthesizes a NoteDownloader at save time, so the document gets
        /// theme + print CSS + syntax highlighting for free. Filename and output directory
        /// are configured the same way as the regular CreateDocument dialog, with
        /// FileNameFormat=AttachmentFileName by default so the saved file mirrors the note.
        /// </summary>
        public async Task ShowCreateDocumentDialogForAttachment(WelreLio.Core.Model.Attachment attachment, string markdown)
        {
            // With no attachment or with empty markdown, nothing is shown or exported.
            if (attachment == null || string.IsNullOrEmpty(markdown))
            {
                return;
            }

            if (_createDocumentDialog != null)
            {
                await _createDocumentDialog.ShowForAttachmentAsync(attachment, markdown);
            }
        }

        /// <summary>
        /// Show the Print dialog for the specified thoughts.
        /// Desktop platforms use the Create Document dialog; web platform prints directly.
        /// </summary>
        /// <param name="thoughtIds">The IDs of thoughts to include in the print output.</param>
        public async Task ShowPrintDialog(System.Collections.Generic.List<Guid> thoughtIds)
        {
            if (thoughtIds == null || thoughtIds.Count == 0)
            {
                return;
            }

            // Both branches below go through the create-document dialog, so nothing prints before
            // it has rendered.
            if (_createDocumentDialog == null )
            { return; }

            // Only IsDekuDesktop takes the dialog path. Every other backend prints directly.
            if(BackendPlatformInfo.IsDekuDesktop)
            {
                // Desktop platforms: use Create Document dialog (simplified, print-only options)
                await _createDocumentDialog.ShowPrintAsync(thoughtIds);
            }
            else
            {
                // Web platform: use native browser print directly
                await _createDocumentDialog.PrintDirectlyOnWebAsync(thoughtIds);
            }
        }

        /// <summary>
        /// Show todo list dialog.
        /// </summary>
        public void ShowToDoListDialog()
        {
            ToDoListDialog?.Show();
        }

        /// <summary>
        /// Show rename dialog.
        /// </summary>
        /// <param name="attachment">  The attachment.</param>
        public void ShowRenameDialog(Attachment attachment)
        {
            RenameAttachmentDialog.Show(attachment);
        }

        /// <summary>
        /// Show edit URL/address dialog for a URL attachment.
        /// </summary>
        /// <param name="attachment">The URL attachment to edit.</param>
        public void ShowEditAttachmentUrlDialog(Attachment attachment)
        {
            EditAttachmentUrlDialog.Show(attachment);
        }

        /// <summary>
        /// Show attachment upload dialog.
        /// </summary>
        public void ShowAttachmentUploadDialog(IAttachmentSource attachmentSource)
        {
            // Without pro, file uploads are refused before any dialog opens.
            if(!InteractionContext.AllowPro) {
                PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.ResourceLimitExceeded);
                return;
            }

            var targetEntityType = ConvertToEntityType(attachmentSource.SourceType);

            // Each upload dialog is a single shared instance, so its completion callback is
            // replaced on every show. The most recent call decides which entity receives the
            // uploads. The callback captures attachmentSource and the converted entity type as
            // they were at show time.
            AttachmentUploadDialog.OnUploadsCompletedAsync = (uploadPaths, isFolderUpload) => InteractionContext.AddInternalAttachmentsAsync(uploadPaths, isFolderUpload, attachmentSource.Id, targetEntityType, DropOperation.Move);
            AttachmentUploadDialog.Show();
        }

        /// <summary>
        /// Show url input dialog for adding URL attachment.
        /// </summary>
        public void ShowAddUrlInputDialog(IAttachmentSource attachmentSource)
        {
            // Unlike file uploads, a user without pro is stopped only once InteractionContext
            // already holds at least one attachment. With zero attachments, the first URL can be
            // added.
            if(!InteractionContext.AllowPro && InteractionContext.Attachments.Count > 0) {
                PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.ResourceLimitExceeded);
                return;
            }

            var targetEntityType = ConvertToEntityType(attachmentSource.SourceType);

            // Called when user has entered either a valid or invalid URL and clicks okay.
            AddUrlInputDialog.OnSubmitAsync = async (address) =>
            {
                // The submit callback is replaced on each show, so an address goes to the source
                // passed most recently.
                await InteractionContext.AddUrlAttachmentAsync(address, attachmentSource.Id, targetEntityType);

            };
            AddUrlInputDialog.Show();
        }

        /// <summary>
        /// Show icon upload dialog.
        /// </summary>
        /// <param name="thought">               The thought.</param>
        public void ShowIconUploadDialog(Thought thought)
        {
            if (thought == null)
            {
                return;
            }

            // Every uploaded path is passed on, together with the folder flag.
            IconAttachmentUploadDialog.OnUploadsCompletedAsync = (uploadPaths, isFolderUpload) => InteractionContext.SetThoughtIconAsync(uploadPaths, isFolderUpload, thought.Id);
            IconAttachmentUploadDialog.Show();
        }

        /// <summary>
        /// Shows Dynamic Wallpaper upload dialog.
        /// </summary>
        /// <param name="thought"></param>
        public void ShowDynamicWallpaperUploadDialog(Thought thought)
        {
            if (thought == null)
            {
                return;
            }

            // Only the first uploaded path is used. This dialog is not given
            // AllowMultipleAttachmentsUpload, unlike the general upload dialog.
            DynamicWallpaperUploadDialog.OnUploadsCompletedAsync = (uploadPaths, isFolderUpload) => BrainContext.SetThoughtDynamicWallpaperAsync(thought.Id, uploadPaths[0]);
            DynamicWallpaperUploadDialog.Show();
        }


        /// <summary>
        /// Show select stock icon dialog.
        /// </summary>
        /// <param name="thought">               The thought.</param>
        public void ShowSelectStockIconDialog(Thought thought)
        {
            SelectStockIconDialog.Show(thought);
            GuidedModuleRunner?.NotifyEvent("select-stock-icon-dialog-shown");
        }

        /// <summary>
        /// Shows an attachment picker popup for a specific thought.
        /// </summary>
        /// <param name="attachments">List of attachments to display for selection.</param>
        /// <param name="thoughtId">The ID of the thought entity to select icon for.</param>
        /// <param name="onPickAsync">Action to perform when an attachment is picked (e.g., DoIconFromAttachmentAsync).</param>
        /// <param name="title">Optional title for the popup.</param>
        public async Task ShowAttachmentPickerForThoughtAsync(System.Collections.Generic.List<Attachment> attachments, Guid thoughtId, Func<Attachment, Task> onPickAsync = null, string title = null)
        {
            if (_attachmentPickerPopup != null)
            {
                await _attachmentPickerPopup.ShowForThoughtAsync(attachments, thoughtId, onPickAsync, title);
            }
        }

        /// <summary>
        /// Closes all the popups.
        /// </summary>
        public void ClosePopups()
        {
            // Only the three upload dialogs, the URL input and the attachment picker are hidden.
            // Properties, notes and the other dialogs keep their state.
            IconAttachmentUploadDialog?.Hide();
            DynamicWallpaperUploadDialog?.Hide();
            AttachmentUploadDialog?.Hide();
            AddUrlInputDialog?.Hide();
            _attachmentPickerPopup?.Hide();
        }

        /// <summary>
        /// Show brain box dialog.
        /// </summary>
        public void ShowBrainBox()
        {
            _brainBoxDialog?.Show();
        }

        /// <summary>
        /// Hide brain box dialog.
        /// </summary>
        public void HideBrainBox()
        {
            _brainBoxDialog?.Hide();
        }

        /// <summary>
        /// Shows the AI Chat full-screen dialog.
        /// </summary>
        public void ShowAiChat()
        {
            _aiChatDialog?.Show();
        }

        /// <summary>
        /// Hides the AI Chat dialog.
        /// </summary>
        public void HideAiChat()
        {
            _aiChatDialog?.Hide();
        }

        /// <summary>
        /// Shows the Report full-screen dialog.
        /// </summary>
        public void ShowReport()
        {
            _reportDialog?.Show();
        }

        /// <summary>
        /// Hides the Report dialog.
        /// </summary>
        public void HideReport()
        {
            _reportDialog?.Hide();
        }

        /// <summary>
        /// Convert Attachment.EntityType to EntityType.
        /// </summary>
        /// <param name="sourceType">The Attachment.EntityType to convert.</param>
        /// <returns>The corresponding EntityType.</returns>
        static EntityType ConvertToEntityType(Attachment.EntityType sourceType)
        {
            // Any value other than Brain, Link or Thought also maps to Thought.
            return sourceType switch
            {
                Attachment.EntityType.Brain => EntityType.Brain,
                Attachment.EntityType.Link => EntityType.Link,
                Attachment.EntityType.Thought => EntityType.Thought,
                _ => EntityType.Thought
            };
        }

        /// <summary>
        /// Show change thought kind dialog.
        /// </summary>
        /// <param name="target">   The target.</param>
        public void ShowChangeThoughtKindDialog(Thought target)
        {
            _changeThoughtKindDialog.Show(target);
        }

        /// <summary>
        /// Show search images dialog.
        /// </summary>
        public async Task ShowWebSearchDialog(string initialQuery)
        {
            await _webSearchDialog.Show(initialQuery);
        }

        /// <summary>
        /// Show add from template dialog.
        /// </summary>
        public void ShowAddFromTemplateDialog(IAttachmentSource attachmentSource)
        {
            // Uses the same upgrade reason as file uploads. It is checked before the dialog
            // reference, so a user without pro sees the prompt even on backends where the template
            // dialog is not rendered.
            if (!InteractionContext.AllowPro)
            {
                PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.ResourceLimitExceeded);
                return;
            }

            _addFromTemplateDialog?.Show(attachmentSource);
        }

        /// <summary>
        /// Show add from template dialog with a specific template pre-selected (e.g. a note).
        /// </summary>
        /// <param name="attachmentSource">The attachment source to add to.</param>
        /// <param name="template">The file type info to pre-select.</param>
        public void ShowAddFromTemplateDialogForSpecificTemplate(IAttachmentSource attachmentSource, VulcanShared.Models.FileTypeInfo template)
        {
            // Same gate and upgrade reason as the method above.
            if (!InteractionContext.AllowPro)
            {
                PageContainerLocator.Current.ShowProRequiredMessage(WelreLio.Core.Model.ProUpgradeReason.ResourceLimitExceeded);
                return;
            }

            _addFromTemplateDialog?.ShowWithTemplate(attachmentSource, template);
        }

        /// <summary>
        /// Show theme editor dialog for creating a new theme (starting from Custom template).
        /// </summary>
        public void ShowThemeEditorForNewTheme()
        {
            _themeEditorDialog?.ShowForNewThemeAsync();
        }

        /// <summary>
        /// Show theme editor dialog to customize an existing theme (creates a new copy).
        /// </summary>
        /// <param name="theme">The existing theme to customize from.</param>
        public void ShowThemeEditorForCustomizeTheme(Theme theme)
        {
            _themeEditorDialog?.ShowForExistingThemeAsync(theme);
        }

        /// <summary>
        /// Show theme editor dialog to edit an existing custom theme.
        /// </summary>
        /// <param name="theme">The theme to edit.</param>
        public void ShowThemeEditorForEditTheme(Theme theme)
        {
            _themeEditorDialog?.ShowForExistingCustomThemeAsync(theme);
        }


        /// <summary>
        /// Inserts an image into a note via dialog only.
        /// Call this from NoteEditControl when its Insert image button is pressed.
        /// Example (from NoteEditControl):
        ///   await _activeBrainDialogs.ShowInsertImageInNoteDialogAsync(this);
        /// </summary>
        /// <param name="noteEditControl">The active NoteEditControl instance from the caller.</param>
        public async Task ShowInsertImageInNoteDialogAsync(NoteEditControl noteEditControl)
        {
            if (_insertImageInNoteDialog == null || noteEditControl == null)
            {
                return;
            }

            await _insertImageInNoteDialog.ShowAsync(noteEditControl);
        }

        /// <summary>
        /// Show the table theme dialog.
        /// </summary>
        /// <param name="explicitFormats">Current explicit table formatting properties.</param>
        /// <param name="effectiveColors">Current effective colors (explicit + table-theme fallback).</param>
        /// <param name="noteBackgroundColor">Note background color for auto-contrast.</param>
        /// <param name="noteTextColor">Note text color for auto-contrast.</param>
        /// <param name="onApply">Callback invoked with the result when user clicks OK.</param>
        /// <param name="onCancel">Callback invoked when user clicks CANCEL.</param>
        public void ShowTableThemeDialog(
            Dictionary<string, string> explicitFormats,
            Dictionary<string, string> effectiveColors,
            string noteBackgroundColor,
            string noteTextColor,
            Func<Dictionary<string, string>, Task> onApply,
            Func<Task> onCancel = null)
        {
            // The callbacks are set on the shared dialog before Show, replacing those from the
            // previous call.
            _tableThemeDialog.OnApplyAsync = onApply;
            // The cancel callback is wrapped in a plain action and its task is not awaited, so the
            // dialog does not wait for it to finish. A null onCancel leaves OnCancel null.
            _tableThemeDialog.OnCancel = onCancel != null ? () => { onCancel(); } : null;
            _tableThemeDialog.Show(explicitFormats, effectiveColors, noteBackgroundColor, noteTextColor);
        }

        /// <summary>
        /// Handle the theme editor dialog close event to restore modal state.
        /// IsModal returns false for ThemeEditorDialog.
        /// </summary>
        void HandleThemeEditorClosed()
        {
            // If no page container is current, closing the theme editor restores nothing.
            PageContainerLocator.Current?.OnThemeEditorClosed();
        }

        #endregion Page Methods
    }
}
