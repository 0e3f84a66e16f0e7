/*
 * Routes an attachment to the right way of showing or opening it: a popup rendered by this
 * component, a preview in the interaction context's content area, a tour load, a browser download,
 * an OS file open or a file-manager reveal. ViewAsync, Download and OpenExternallyAsync first
 * store the attachment in _attachment, which is the state shared with the popup callbacks (Hide,
 * DownloadFile, BeginOpenFileAsync, CopyAttachmentAddressAsync), so each callback acts on the
 * attachment most recently passed in. A popup is shown by setting _attachmentDisplayType and
 * requesting a render. BuildRenderTree emits an AttachmentPopup only while that field is not None,
 * and Hide resets it. The path chosen depends on the attachment type, what its location looks
 * like, and BackendPlatformInfo.IsDeku, while .brenc names skip all of that and go to
 * decrypt-and-reveal.
 */
using WelreLio.Core;
using WelreLio.Client;
using WelreLio.Core.FileSystem;
using WelreLio.Sys;
using VulcanShared.Model;
using Venus;
using Venus.Model;
using VulcanShared.Services;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using AttachmentDisplayType = VulcanShared.Model.AttachmentDisplayType;
using Core = WelreLio.Core;

namespace VulcanShared.Controls
{
    /// <summary>
    /// Its only output comes from BuildRenderTree below.
    /// </summary>
    public class AttachmentOpener : ComponentBase
    {
        /// <summary>
        /// Previews, tour loading, BrainSettings and BrainContextToUse (when BrainContext is unset)
        /// dereference this without a null check, so an ancestor must cascade a value.
        /// </summary>
        [CascadingParameter]
        public IInteractionContext InteractionContext { get; set; }

        /// <summary>
        /// Use this if we need to display an attachment for a brain that is other than the current brain (used for Brain Tours)
        /// </summary>
        [Parameter]
        public BrainContext BrainContext { get; set; }

        [Parameter]
        public bool UsePopup { get; set; } = true;

        /// <summary>
        /// An explicitly passed BrainContext wins over the cascaded one. Brain-link opening, the
        /// download helper and attachment path resolution all read it.
        /// </summary>
        private BrainContext BrainContextToUse => BrainContext ?? InteractionContext.BrainContext;

        #region Services

        [Inject]
        private VenusSession VenusSession { get; set; }

        [Inject]
        private IUrlOpener UrlOpener { get; set; }

        [Inject]
        private IClipboardService ClipboardService { get; set; }

        /// <summary>
        /// On desktop (IsDekuDesktop) it is told the brain id and source id of each attachment
        /// opened through BeginOpenFileAsync or DecryptAndRevealAsync.
        /// </summary>
        [Inject]
        private IAttachmentSourceDirectoryVerifier Asdv { get; set; }

        [Inject]
        private IClientLogic ClientLogic { get; set; }

        [Inject]
        private IServiceProvider ServiceProvider { get; set; }

        [Inject]
        private BackendPlatformInfo BackendPlatformInfo { get; set; }

        [Inject]
        private VulcanConfiguration VC { get; set; }

        [Inject]
        private ILocalizer Localizer { get; set; }

        [Inject]
        private VenusJS VenusJS { get; set; }

        [Inject]
        private VulcanClientInfo ClientInfo { get; set; }

        [Inject]
        private FileDownloadManager FileDownloadManager { get; set; }

        #endregion Services

        /// <summary>
        /// Sequence numbers 0–7 are fixed literals, as Blazor's diffing expects. Open and Copy are
        /// wrapped in EventCallback with this as receiver, so Blazor re-renders this component
        /// after they finish; OnHidePopup and OnDownload are plain Actions and get no such render.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // While the type is None nothing renders. Any other value was set by ViewAsync after
            // it stored _attachment, which the parameters below dereference.
            if (_attachmentDisplayType == AttachmentDisplayType.None)
                return;

            builder.OpenComponent<AttachmentPopup>(0);
            builder.AddComponentParameter(1, "Attachment", _attachment);
            builder.AddComponentParameter(2, "SourceId", _attachment.SourceId);
            builder.AddComponentParameter(3, "AttachmentDisplayType", _attachmentDisplayType);
            builder.AddComponentParameter(4, "OnHidePopup", new Action(Hide));
            builder.AddComponentParameter(5, "OnDownload", new Action(DownloadFile));
            builder.AddComponentParameter(6, "OpenCallback", EventCallback.Factory.Create(this, BeginOpenFileAsync));
            builder.AddComponentParameter(7, "CopyCallback", EventCallback.Factory.Create(this, CopyAttachmentAddressAsync));
            builder.CloseComponent();
        }

        #region Attachment Viewing

        /// <summary>
        /// Selects the popup layout. ViewAsync sets it and Hide puts it back to None.
        /// </summary>
        private AttachmentDisplayType _attachmentDisplayType;

        /// <summary>
        /// Returns true when the attachment went to some viewer (popup, content-area preview, tour
        /// loader or decrypt-and-reveal) and false when this client has no in-app view for it.
        /// Example: an ExternalUrl on a non-Deku client breaks out of the switch and reaches the
        /// final return false.
        /// </summary>
        public async Task<bool> ViewAsync(Core.Model.Attachment attachment)
        {
            _attachment = attachment;

            // Encrypted attachments (.brenc) are decrypted and revealed in the file manager (GUI only - SONAR).
            if (Path.GetExtension(_attachment.Name).Equals(".brenc", StringComparison.OrdinalIgnoreCase))
                return await DecryptAndRevealAsync(_attachment);

            switch (_attachment.Type)
            {
                case Core.Model.AttachmentType.ExternalUrl:
                    // Only Deku previews URLs inline; other clients break and return false.
                    if (BackendPlatformInfo.IsDeku)
                    {
                        await InteractionContext.PreviewAttachmentInContentArea(_attachment);
                        return true;
                    }
                    break;

                case Core.Model.AttachmentType.ExternalDirectory:
                case Core.Model.AttachmentType.ExternalFile:
                    // On Deku only external directories preview in the content area. External
                    // files, and every external entry on other clients, use the ExternalAttachment
                    // popup.
                    if (BackendPlatformInfo.IsDeku && _attachment.Type == Core.Model.AttachmentType.ExternalDirectory)
                        await InteractionContext.PreviewAttachmentInContentArea(_attachment);
                    else
                    {
                        _attachmentDisplayType = AttachmentDisplayType.ExternalAttachment;
                        // InvokeAsync runs StateHasChanged on the renderer's dispatcher, so the
                        // render request is valid whatever context ViewAsync was called from.
                        await InvokeAsync(StateHasChanged);
                    }
                    return true;

                case Core.Model.AttachmentType.InternalDirectory:
                case Core.Model.AttachmentType.SubDirectory:
                    // Internal and sub directories use the Folder popup on every platform.
                    _attachmentDisplayType = AttachmentDisplayType.Folder;
                    await InvokeAsync(StateHasChanged);
                    return true;

                case Core.Model.AttachmentType.InternalFile:
                case Core.Model.AttachmentType.NotesV9:
                case Core.Model.AttachmentType.SubFile:
                    // The checks below test Location in a fixed order, and the first match
                    // decides. A location that satisfies several helpers is handled by the
                    // earliest one.
                    if (AttachmentPreviewHelper.IsDisplayableInKeza(_attachment.Location, false))
                    {
                        // On Deku, or for internal-type attachments, Keza-displayable files
                        // preview in the content area. Otherwise the Text popup is used.
                        if (BackendPlatformInfo.IsDeku || _attachment.IsInternalType)
                            await InteractionContext.PreviewAttachmentInContentArea(_attachment);
                        else
                        {
                            _attachmentDisplayType = AttachmentDisplayType.Text;
                            await InvokeAsync(StateHasChanged);
                        }
                    }
                    else if (AttachmentPreviewHelper.IsDisplayableAsText(_attachment.Location, false))
                    {
                        if (BackendPlatformInfo.IsDeku)
                            await InteractionContext.PreviewAttachmentInContentArea(_attachment);
                        else
                        {
                            _attachmentDisplayType = AttachmentDisplayType.Text;
                            await InvokeAsync(StateHasChanged);
                        }
                    }
                    else if (AttachmentPreviewHelper.UrlOrPathLooksLikeImage(_attachment.Location) ||
                             AttachmentPreviewHelper.UrlOrPathLooksLikeVideo(_attachment.Location) ||
                             AttachmentPreviewHelper.UrlOrPathLooksLikeAudio(_attachment.Location))
                        await InteractionContext.PreviewAttachmentInContentArea(_attachment);
                    else if (AttachmentPreviewHelper.UrlLooksLikePdf(_attachment.Location) ||
                             AttachmentPreviewHelper.UrlLooksLikeHtml(_attachment.Location))
                    {
                        // Deku previews both PDF and HTML. On other clients the branches below
                        // split PDF from HTML.
                        if (BackendPlatformInfo.IsDeku)
                            await InteractionContext.PreviewAttachmentInContentArea(_attachment);
                        else if (AttachmentPreviewHelper.UrlLooksLikePdf(_attachment.Location))
                        {
                            // Web client: show the PDF in the popup.
                            _attachmentDisplayType = AttachmentDisplayType.Pdf;
                            await InvokeAsync(StateHasChanged);
                        }
                        else
                        {
                            // HTML attachment on web client: refuse, it is not shown in-page.
                            return false;
                        }
                    }
                    else if (Path.GetExtension(_attachment.Location) == ".braintour")
                        await InteractionContext.LoadTourAsync(_attachment);
                    else
                        return false;
                    // Every branch above that did not return false lands here, including the tour
                    // load.
                    return true;

                // Any type not listed returns false and leaves the display type unchanged.
                default:
                    return false;
            }

            return false;
        }

        #endregion Attachment Viewing

        #region Attachment Downloading

        /// <summary>
        /// Only file-like types (InternalFile, NotesV9, SubFile) start a download. Every other type
        /// returns false, but _attachment has still been replaced.
        /// </summary>
        public bool Download(Core.Model.Attachment attachment)
        {
            _attachment = attachment;

            switch (_attachment.Type)
            {
                case Core.Model.AttachmentType.InternalFile:
                case Core.Model.AttachmentType.NotesV9:
                case Core.Model.AttachmentType.SubFile:
                    DownloadFile();
                    return true;
            }

            return false;
        }

        #endregion Attachment Downloading

        #region Open Attachment Externally

        /// <summary>
        /// Checks run in order: .brenc by Name (ignoring case), then .braintour by Location
        /// (compared exactly), then type. URLs open on every platform. File and directory types
        /// open only on Deku; elsewhere they break and return false.
        /// </summary>
        public async Task<bool> OpenExternallyAsync(Core.Model.Attachment attachment)
        {
            _attachment = attachment;

            // Encrypted attachments (.brenc) reveal the decrypted file in the file manager — no OS app
            // association needed (GUI only - SONAR).
            if (Path.GetExtension(_attachment.Name).Equals(".brenc", StringComparison.OrdinalIgnoreCase))
                return await DecryptAndRevealAsync(_attachment);

            if (Path.GetExtension(_attachment.Location) == ".braintour")
            {
                await InteractionContext.LoadTourAsync(_attachment);
                return true;
            }

            switch (_attachment.Type) {
                case Core.Model.AttachmentType.ExternalUrl:
                    await OpenUrlAsync(_attachment.Location);
                    return true;

                case Core.Model.AttachmentType.InternalFile:
                case Core.Model.AttachmentType.ExternalDirectory:
                case Core.Model.AttachmentType.NotesV9:
                case Core.Model.AttachmentType.ExternalFile:
                case Core.Model.AttachmentType.SubDirectory:
                case Core.Model.AttachmentType.SubFile:
                case Core.Model.AttachmentType.InternalDirectory:
                    if (BackendPlatformInfo.IsDeku)
                    {
                        await BeginOpenFileAsync();
                        return true;
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// SONAR (GUI only - SONAR): Copy the attachment's underlying path/URL to the clipboard.
        /// </summary>
        private async Task CopyAttachmentAddressAsync()
        {
            // Copies Location rather than Name, so the clipboard gets the stored path or URL.
            var success = await ClipboardService.SetTextAsync(_attachment.Location);

            if (success)
            {
                // Both outcomes use an Info notification with the same auto-dismiss value. Only
                // the localized texts tell success from failure.
                var notif = new VenusNotification(NotificationType.Info)
                {
                    Title = Localizer["AttachmentPopup.CopySucceededNotifTitle"],
                    Description = Localizer["AttachmentPopup.CopySucceededNotifDesc"]
                };
                await ClientInfo.ShowNotificationAndAutoDismissAsync(notif, 3000);
            }
            else
            {
                var notif = new VenusNotification(NotificationType.Info)
                {
                    Title = Localizer["AttachmentPopup.CopyFailedNotifTitle"],
                    Description = Localizer["AttachmentPopup.CopyFailedNotifDesc"]
                };
                await ClientInfo.ShowNotificationAndAutoDismissAsync(notif, 3000);
            }
        }

        private void DownloadFile()
        {
            var requestRef = FileDownloadManager.GetFileRequestId(ClientInfo.ClientId, _attachment, ClientInfo.UserId);
            string urlRedirect = $"{VC.ResourcePrefix}/file-download/{requestRef}";

#pragma warning disable CA2016
            // iOS users on a non-Deku backend navigate the current window. Every other case opens
            // the URL in a "_blank" tab.
            if (VenusSession.IsIosUser && !BackendPlatformInfo.IsDeku)
                VenusJS.VenusUtilsInvokeVoidAsync("navigateCurrentWindow", urlRedirect)
                    .EnableExceptionLogging();
            else
                VenusJS.VenusUtilsInvokeVoidAsync("openInNewTab", urlRedirect, "_blank")
                    .EnableExceptionLogging();
#pragma warning restore CA2016
        }

        /// <summary>
        /// Throws NotSupportedException off Deku. On Deku it downloads the file if needed and hands
        /// the local path to OpenFile. Asdv is notified on desktop once the helper's await
        /// completes.
        /// </summary>
        private async Task BeginOpenFileAsync()
        {
            if (!BackendPlatformInfo.IsDeku)
                throw new NotSupportedException();

            await EnsureDownloadedAsync(_attachment, OpenFile, Localizer["AttachmentPopup.Open"], true);

            if (BackendPlatformInfo.IsDekuDesktop)
                Asdv.AttachmentOpened(_attachment.BrainId, _attachment.SourceId);
        }

        /// <summary>
        /// Passed as an Action&lt;string&gt;, hence async void: invoking it returns at the first
        /// await, so whoever calls it does not wait for the open result. Each non-success result
        /// maps to a localized title and body, and only FileNotFound is flagged severe.
        /// </summary>
        private async void OpenFile(string path)
        {
            var result = await ServiceProvider.GetRequiredService<IFileOpener>().OpenFileAsync(path);
            
            if (result != FileOpenResult.Success)
            {
                string title = null;
                string fileName = null;
                bool isSevereError = false;

                switch (result)
                {
                    case FileOpenResult.FileNotFound:
                        title = Localizer["AttachmentPopup.FileNotFoundTitle"];
                        // The body is built as markup, so the path is HTML-encoded. For example, a
                        // path containing "<b>" is shown as literal text.
                        fileName = $"<div>{Localizer["AttachmentPopup.FileNotFoundDesc"]}</div><div class=\"text-sm text-vapp-text-muted\">{WebUtility.HtmlEncode(path)}</div>";
                        isSevereError = true;
                        break;

                    case FileOpenResult.NoApplicationAssociated:
                        title = Localizer["AttachmentPopup.NoApplicationAssociatedTitle"];
                        fileName = Localizer["AttachmentPopup.NoApplicationAssociatedDesc"];
                        break;

                    case FileOpenResult.EncryptedFile:
                        title = Localizer["AttachmentPopup.EncryptedFileTitle"];
                        fileName = Localizer["AttachmentPopup.EncryptedFileDesc"];
                        break;

                    case FileOpenResult.UnknownFailure:
                        title = Localizer["AttachmentPopup.UnknownErrorOpeningTitle"];
                        fileName = Localizer["AttachmentPopup.UnknownErrorOpeningDesc"];
                        break;
                }

                // A result outside the four cases leaves both values null, so no alert appears.
                if (title != null && fileName != null)
                    VenusSession.DisplayAlert(fileName, title, null, null, isSevereError, false);
            }
        }

        /// <summary>
        /// Overwrites _attachment with the argument, then builds a new AttachmentDownloadHelper for
        /// each call. It passes along fileAction, actionText, the notification flag and
        /// BrainContextToUse.
        /// </summary>
        private async Task EnsureDownloadedAsync(Core.Model.Attachment attachment, Action<string> fileAction,
                                                 string actionText, bool enableNotificationsAndAlerts)
        {
            _attachment = attachment;
            var helper = new AttachmentDownloadHelper(ServiceProvider, ClientInfo, Localizer,
                                                      BackendPlatformInfo, ClientLogic);
            await helper.EnsureAttachmentDownloadedAsync(_attachment, BrainContextToUse, fileAction, actionText,
                                                         enableNotificationsAndAlerts);
        }

        public async Task OpenUrlAsync(string url)
        {
            if (url != null && url.StartsWith("brain://"))
            {
                if (await ServiceProvider.GetRequiredService<ICoreAppActions>()
                                         .TryOpenBrainThoughtLinkAsync(url, BrainContextToUse.BrainId))
                    return;
            }

            await UrlOpener.OpenUrlAsync(url, InteractionContext.BrainSettings.OpenUrlsInSameTarget);
        }

        private void Hide()
        {
            // The plain Action callback does not re-render this component, so a render is
            // requested here to drop the popup from the tree.
            _attachmentDisplayType = AttachmentDisplayType.None;
            // The returned task is discarded so Hide stays a synchronous Action.
            _ = InvokeAsync(StateHasChanged);
        }

        #endregion Open Attachment Externally

        #region Encrypted attachments (SONAR)

        /// <summary>
        /// SONAR (GUI only - SONAR): open an encrypted .brenc attachment - decrypt (or verify the cache) and
        /// reveal the plaintext in the file manager. Returns false if the decrypt/verify failed or was cancelled.
        /// </summary>
        private async Task<bool> DecryptAndRevealAsync(Core.Model.Attachment attachment)
        {
            // An empty or null path (no dialogs available, or a dialog that returns none) or a
            // missing file yields false before anything is written or revealed.
            string plainPath = await DecryptEncryptedAttachmentToTempAsync(attachment);
            if (string.IsNullOrEmpty(plainPath) || !File.Exists(plainPath))
                return false;

            EncryptedAttachmentCache.WriteReadMe(plainPath);
            await ServiceProvider.GetRequiredService<IFileOpener>().ShowFileInFolderAsync(plainPath);
            // As in BeginOpenFileAsync, desktop also records the open with Asdv.
            if (BackendPlatformInfo.IsDekuDesktop)
                Asdv.AttachmentOpened(attachment.BrainId, attachment.SourceId);
            return true;
        }

        /// <summary>
        /// SONAR (GUI only - SONAR): return the decrypted temp-cache path. If a cached decryption already
        /// exists, use it; otherwise show the decrypt dialog and return the path it yields.
        /// Returns null if no brain dialogs are available.
        /// </summary>
        private async Task<string> DecryptEncryptedAttachmentToTempAsync(Core.Model.Attachment attachment)
        {
            // This check comes first, so without dialogs the result is null, and therefore false
            // in DecryptAndRevealAsync, even when a cached decryption exists.
            if (InteractionContext.GeneralBrainDialogs is null)
                return null;

            var coreFilePathResolver = ServiceProvider.GetRequiredService<CoreFilePathResolver>();
            string fullPath = ResolveFullAttachmentPath(attachment);

            // The cache lookup uses the fully resolved attachment path, not Location. A hit skips
            // the dialog.
            if (EncryptedAttachmentCache.IsDecrypted(coreFilePathResolver, fullPath))
                return EncryptedAttachmentCache.GetDecryptedTempPath(coreFilePathResolver, fullPath);

            // The dialog's result may be null or empty. DecryptAndRevealAsync checks it before
            // use.
            return await InteractionContext.GeneralBrainDialogs.ShowDecryptAttachmentForPreviewAsync(attachment);
        }

        /// <summary>
        /// A resolver is created on each call from the access context of BrainContextToUse's brain.
        /// Paths therefore resolve against the explicitly passed brain when one is set.
        /// </summary>
        private string ResolveFullAttachmentPath(Core.Model.Attachment attachment)
        {
            var brainFpResolver = ServiceProvider.GetRequiredService<IBrainFilePathResolverFactory>()
                                                  .CreateWithAccessContext(BrainContextToUse.Brain.AccessContext);
            return brainFpResolver.ResolveFullAttachmentLocation(attachment);
        }

        #region From Blazor

        /// <summary>
        /// Holds the last attachment given to any entry point. Popup callbacks read it, so a later
        /// call changes what an open popup acts on.
        /// </summary>
        private Core.Model.Attachment _attachment;

        #endregion From Blazor

        #endregion Encrypted attachments (SONAR)
    }
}
