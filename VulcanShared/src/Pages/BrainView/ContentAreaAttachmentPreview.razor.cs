/*
 * Blazor component that fills the content area with a preview of one of three things: an
 * attachment, a plain URL, or text handed in by the parent. Its toolbar can close the preview,
 * open or download the item, show details, open a more-actions menu and step through the entity's
 * attachment list. OnParametersSetAsync decides what to show, checking PreviewTextContent first,
 * then PreviewUrl, then Attachment. PreviewAttachmentInContentArea picks a viewer from the
 * attachment's type and location by setting Show flags and URL fields, and BuildRenderTree renders
 * the first viewer whose conditions hold. When the interaction context evicts data, the current
 * id, index and list are captured, and the next parameter pass with a new list re-previews that
 * attachment, previews a neighbour, or closes. CloseAttachmentPreview and DisposeAsync save dirty
 * editors before they tear state down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Client;
using WelreLio.Cloud;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Controls.Toolbar;
using Venus.Model;
using VulcanShared.Commands;
using VulcanShared.Controls;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Services;
using Keza.View;

namespace VulcanShared.Pages.BrainView
{
    /// <summary>
    /// The component subscribes to three event sources: the web renderer's navigation events,
    /// InteractionContext.DataEvicted and the download progress bus. DisposeAsync detaches all of
    /// them, and implementing IAsyncDisposable lets that disposal await the text editor's save
    /// first.
    /// </summary>
    public class ContentAreaAttachmentPreview : VenusComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Starts true, so the web embed is allowed before any preview runs. The preview paths set
        /// it explicitly, and BuildRenderTree asks the renderer for a fragment only while it is
        /// true.
        /// </summary>
        bool ShowWebEmbed { get; set; } = true;

        /// <summary>
        /// Filled by a reference capture in BuildRenderTree and used by
        /// HideAttachmentMoreActionsMenu. It stays null until a render has built the menu.
        /// </summary>
        private MenuControl _attachmentMoreActionsMenuControl;
        /// <summary>
        /// The user's last choice on the details toggle, kept across previews.
        /// PreviewAttachmentInContentArea copies it into _isShowingAttachmentDetails for each
        /// attachment the user may view inside, so the panel stays open or closed while stepping
        /// with Next and Previous.
        /// </summary>
        private bool _userWantsToShowAttachmentDetails;
        /// <summary>
        /// Requested from the service provider in Initialize and again in CloseAttachmentPreview.
        /// It is null when no implementation is registered, which is why each use goes through the
        /// null-conditional operator.
        /// </summary>
        private IWebEmbedRenderer _webEmbedRenderer;
        private RenderFragment _webEmbedRenderFragment;
        /// <summary>
        /// The attachment whose content is on screen. Navigation, the position indicator and
        /// eviction handling look it up by Id in _thoughtAttachments. It is null for a direct URL
        /// preview and after closing.
        /// </summary>
        private Attachment _previewedAttachment;
        /// <summary>
        /// Shown after the breadcrumb separator and as alt text. For a direct URL it first holds
        /// the URL itself and may later be replaced by the page title.
        /// </summary>
        private string _previewedAttachmentName;
        private string _imagePreviewUrl;
        private string _textPreviewUrl;
        /// <summary>
        /// Non-null only for text passed in by the parent. Its presence is also what makes the
        /// TextPreviewer editable.
        /// </summary>
        private string _textPreviewContent;
        private string _mediaPreviewUrl;
        /// <summary>
        /// True only when the location looks like audio and does not also look like video, so a
        /// location matching both is played as video.
        /// </summary>
        private bool _isMediaAudio;
        private string _mediaPreviewFormattedFileSize;
        /// <summary>
        /// Favicon path for URL previews, shown in the URL bar. When it is null or empty, the
        /// details panel asks AttachmentControl for an icon instead.
        /// </summary>
        private string _previewedAttachmentIconPath;
        /// <summary>
        /// Drives the details panel and the selected look of the details button. It can differ from
        /// _userWantsToShowAttachmentDetails because it is forced true for attachments that cannot
        /// be viewed inside.
        /// </summary>
        private bool _isShowingAttachmentDetails;
        /// <summary>
        /// Rebuilt for each preview by UpdateAttachmentMoreActionsMenuData, which disposes the
        /// previous instance first. DisposeAsync disposes the last one.
        /// </summary>
        private MenuData _attachmentMoreActionsMenuData;

        /// <summary>
        /// Cascaded from an ancestor. Initialize subscribes to its DataEvicted event and
        /// DisposeAsync unsubscribes, each only when the context is non-null at that moment.
        /// </summary>
        [CascadingParameter]
        public IInteractionContext InteractionContext { get; set; }

        /// <summary>
        /// Also written by the component itself: the preview methods set it true and
        /// CloseAttachmentPreview sets it false. BuildRenderTree renders nothing while it is false.
        /// </summary>
        [Parameter]
        public bool IsPreviewingAttachment { get; set; }

        /// <summary>
        /// Reassigned inside PreviewAttachmentInContentArea to the attachment being previewed,
        /// including one reached with Next or Previous. After stepping it no longer holds the value
        /// the parent passed.
        /// </summary>
        [Parameter]
        public Attachment Attachment { get; set; }

        /// <summary>
        /// When non-empty, it wins over Attachment in OnParametersSetAsync and is shown in the web
        /// embed. It also turns on the URL bar.
        /// </summary>
        [Parameter]
        public string PreviewUrl { get; set; }

        /// <summary>
        /// Read only by WebEmbedClasses, which adds a bottom margin when NavLocation is not Right.
        /// </summary>
        [Parameter]
        public bool ReversePlexContent { get; set; } = false;

        [Parameter]
        public NavLocation NavLocation { get; set; }

        /// <summary>
        /// Passed to the web renderer's SetHidden at the end of every parameter pass.
        /// </summary>
        [Parameter]
        public bool IsPlexMaximized { get; set; }

        [Parameter]
        public BrainContext BrainContext { get; set; }

        /// <summary>
        /// Required whenever Attachment is set, because OnParametersSetAsync throws otherwise. Its
        /// Attachments list is the preferred source for Next and Previous, and its DisplayName
        /// starts the breadcrumb.
        /// </summary>
        [Parameter]
        public ContentEntityContext EntityContext { get; set; }

        /// <summary>
        /// Awaited near the end of CloseAttachmentPreview, after local state has been reset but
        /// before the final re-render.
        /// </summary>
        [Parameter]
        public Func<Task> OnCloseAttachmentPreview { get; set; }

        [Parameter]
        public string NotesEditorMaxWidthStyle { get; set; }

        [Parameter]
        public string BackgroundStyle { get; set; }

        /// <summary>
        /// When non-null, OnParametersSetAsync shows this text in an editable TextPreviewer and
        /// does not use PreviewUrl or Attachment to choose the viewer.
        /// </summary>
        [Parameter]
        public string PreviewTextContent { get; set; }

        [Parameter]
        public string PreviewTextName { get; set; }

        /// <summary>
        /// Handed straight to the TextPreviewer's OnSave, so saving edited text is done by whoever
        /// supplies this callback.
        /// </summary>
        [Parameter]
        public EventCallback<string> OnSaveTextContent { get; set; }

        /// <summary>
        /// Forwarded to the web renderer's Render call as its last argument.
        /// </summary>
        [Parameter]
        public bool IgnoreOverlay { get; set; }

        [Inject]
        IBrainFilePathResolverFactory BrainFilePathResolverFactory { get; set; }

        [Inject]
        IUrlOpener UrlOpener { get; set; }

        [Inject]
        INativeClientUtilities NativeClientUtilities { get; set; }

        [Inject]
        LocalAttachmentStateEventBus LocalAttachmentStateEventBus { get; set; }

        [Inject]
        ILocalizer Localizer { get; set; }

        [Inject]
        VulcanCommandManager VulcanCommandManager { get; set; }

        [Inject]
        VulcanInteractionManager InteractionManager { get; set; }

        [Inject]
        AttachmentCapabilities AttachmentCapabilities { get; set; }

        [Inject]
        ImageRequestManager ImageRequestManager { get; set; }

        [Inject]
        VulcanClientInfo ClientInfo { get; set; }
        
        [Inject]
        FileDownloadManager FileDownloadManager { get; set; }

        /// <summary>
        /// Supplies ResourcePrefix, the start of the /file-display URLs built in
        /// GetFileDisplayUrlAsync.
        /// </summary>
        [Inject]
        VulcanConfiguration VC { get; set; }
        
        [Inject]
        BackendPlatformInfo BackendPlatformInfo { get; set; }
        
        [Inject]
        VenusSession VenusSession { get; set; }

        [Inject]
        VenusJS VenusJS { get; set; }

        [Inject]
        FaviconManager FaviconManager { get; set; }

        /// <summary>
        /// Lets the web renderer be optional, since GetService may return null, and lets a fresh
        /// renderer be requested after each close.
        /// </summary>
        [Inject]
        System.IServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// Both the address the embed is told to navigate to and the text bound to the URL bar
        /// input. "about:blank" means nothing is loaded, and OpenAttachmentExternallyOrDownload
        /// treats that value as having no URL.
        /// </summary>
        private string _webEmbedUrl = "about:blank";
        /// <summary>
        /// The PreviewUrl last shown directly, or null when no direct URL preview is active.
        /// </summary>
        private string _directPreviewUrl;
        /// <summary>
        /// The list that Next, Previous, the position indicator and eviction handling walk through.
        /// It starts empty rather than null, and RefreshThoughtAttachmentsFromEntityContext keeps
        /// it non-null.
        /// </summary>
        private IReadOnlyList<Attachment> _thoughtAttachments = Array.Empty<Attachment>();
        /// <summary>
        /// Guid.Empty except while a markdown file or a missing external file is previewed. Each
        /// such preview gets a new Guid, which the notes editor receives as its EvictorId.
        /// </summary>
        private Guid _previewEvictorId = Guid.Empty;

        /// <summary>
        /// Deku opens the file with an external application and other platforms download it. The
        /// icon and the tooltip below follow the same test as OpenAttachmentExternallyOrDownload.
        /// </summary>
        private string OpenIcon => BackendPlatformInfo.IsDeku ? "up-right-from-square" : "download";
        private string OpenTooltip => BackendPlatformInfo.IsDeku ? Localizer["AttachmentPreview.Open"] : Localizer["AttachmentPreview.Download"];
        /// <summary>
        /// The Show flags select the viewer. The preview methods reset all of them before setting
        /// one, and BuildRenderTree checks them in a fixed order, so if two were true only the
        /// earlier one would be shown.
        /// </summary>
        private bool ShowNotesEditor { get; set; }
        private bool ShowImagePreviewer { get; set; }
        private bool ShowTextPreviewer { get; set; }
        private bool ShowFolderContents { get; set; }
        private bool ShowMediaPreviewer { get; set; }

        /// <summary>
        /// Example: NavLocation.Right gives "mx-[2px] bg-bcolor-page flex-grow min-h-0 min-w-0".
        /// ReversePlexContent with any other location gives the same classes with "mb-[3px]" in
        /// front instead. With neither, the string starts with a space.
        /// </summary>
        private string WebEmbedClasses
        {
            get
            {
                var leftRightMargin = NavLocation == NavLocation.Right ? "mx-[2px]" : (ReversePlexContent ? "mb-[3px]" : "");
                return $"{leftRightMargin} bg-bcolor-page flex-grow min-h-0 min-w-0";
            }
        }

        /// <summary>
        /// True for an ExternalUrl attachment or a direct PreviewUrl, but only while the web embed
        /// is the chosen viewer. An external image or media URL therefore gets no URL bar.
        /// </summary>
        private bool ShowUrlBar =>
            (Attachment?.Type == AttachmentType.ExternalUrl || !string.IsNullOrEmpty(PreviewUrl)) &&
            ShowWebEmbed;

        /// <summary>
        /// Exposes the markdown editor to callers outside the component. It is null when no
        /// markdown preview is open.
        /// </summary>
        public VulcanShared.Controls.NoteEditControl PreviewNoteEditControl => _previewNoteEditControl;

        /// <summary>
        /// Builds the markup by hand with RenderTreeBuilder. The diffing matches frames by sequence
        /// number, so each number must stay unique and tied to its source position; a new frame
        /// needs a new number rather than a renumbering of the rest. The layout is a toolbar, an
        /// optional URL bar, an optional details panel, then at most one preview body.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Only Deku on a tablet or Deku desktop, and Vulcan for anyone but a phone user, get
            // the preview. A Vulcan phone user, or a Deku user on neither a tablet nor Deku
            // desktop, sees nothing even while IsPreviewingAttachment is true.
            var isSupportedLayout = (BackendPlatformInfo.IsDeku && (VenusSession.IsTabletUser || BackendPlatformInfo.IsDekuDesktop))
                || (BackendPlatformInfo.IsVulcan && !VenusSession.IsPhoneUser);
            if (!IsPreviewingAttachment || !isSupportedLayout)
                return;

            // The fragment is requested again on every render, so it reflects the current URL and
            // classes. When ShowWebEmbed is false it is null, and the last branch of the body is
            // skipped.
            _webEmbedRenderFragment = ShowWebEmbed ? _webEmbedRenderer?.Render(_webEmbedUrl, WebEmbedClasses, null, IgnoreOverlay) : null;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex flex-col w-full h-full bg-vapp-surface-2");

            // Toolbar
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flex items-center justify-between flex-shrink-0 border-y border-vapp-border-subtle gap-1 px-1 py-0.5 pr-8 w-full bg-vapp-surface-2 transition ease-out duration-300");
            // Double-clicking the toolbar strip switches the content view mode; see
            // OnToolbarDoubleClick for when it does nothing.
            builder.AddAttribute(4, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnToolbarDoubleClick));

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "flex items-center gap-1 min-w-0");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "flex gap-1 shrink-0");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "id", "attachment-preview-close-btn");
            builder.OpenComponent<CompactButton>(11);
            builder.AddComponentParameter(12, "FAIcon", "angle-left");
            // The back button runs the full close path, which saves dirty editors before clearing
            // state.
            builder.AddComponentParameter(13, "OnClickCallback", EventCallback.Factory.Create(this, CloseAttachmentPreview));
            builder.AddComponentParameter(14, "Tooltip", (string)Localizer["AttachmentPreview.Back"]);
            builder.AddComponentParameter(15, "UseSmallButtons", true);
            builder.AddComponentParameter(16, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
            builder.AddComponentParameter(17, "HeightClass", "");
            builder.AddComponentParameter(18, "XPadding", 0.15);
            builder.AddComponentParameter(19, "YPadding", 0.25);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenComponent<CompactButton>(21);
            builder.AddComponentParameter(22, "FAIcon", OpenIcon);
            builder.AddComponentParameter(23, "OnClickCallback", EventCallback.Factory.Create(this, OpenAttachmentExternallyOrDownload));
            builder.AddComponentParameter(24, "Tooltip", OpenTooltip);
            builder.AddComponentParameter(25, "UseSmallButtons", true);
            builder.AddComponentParameter(26, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
            builder.AddComponentParameter(27, "HeightClass", "");
            builder.AddComponentParameter(28, "XPadding", 0.15);
            builder.AddComponentParameter(29, "YPadding", 0.25);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "flex-1 min-w-0 truncate whitespace-nowrap text-sm text-vapp-text-primary");
            // Breadcrumb text: the entity name, or the active thought's cleaned-up name when there
            // is no EntityContext, then the previewed name and the position. Example: entity
            // "Trip" with file "map.png", second of four, gives "Trip > map.png (2/4)".
            builder.AddContent(33, (EntityContext?.DisplayName ?? BrainContext.ActiveThought.CleanedUpName) + " > " + _previewedAttachmentName + AttachmentPositionIndicator);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "flex items-center gap-1 shrink-0");
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "flex gap-1");
            builder.OpenComponent<CompactButton>(39);
            builder.AddComponentParameter(40, "FAIcon", "circle-info");
            builder.AddComponentParameter(41, "OnClickCallback", EventCallback.Factory.Create(this, ToggleShowAttachmentDetails));
            builder.AddComponentParameter(42, "Tooltip", (string)Localizer["AttachmentPreview.Details"]);
            builder.AddComponentParameter(43, "UseSmallButtons", true);
            builder.AddComponentParameter(44, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
            builder.AddComponentParameter(45, "SelectedBgColorClasses", "bg-vapp-btn-active");
            builder.AddComponentParameter(46, "SelectedTextColorClasses", "text-vapp-text-on-accent");
            builder.AddComponentParameter(47, "IsSelected", _isShowingAttachmentDetails);
            // Disabled without an Attachment or when the user may not view inside it. In that
            // second case PreviewAttachmentInContentArea has already forced the panel open.
            builder.AddComponentParameter(48, "Disabled", Attachment == null || !AttachmentCapabilities.CanViewInside(Attachment, ClientInfo.UserId));
            builder.AddComponentParameter(49, "HeightClass", "");
            builder.AddComponentParameter(50, "XPadding", 0.15);
            builder.AddComponentParameter(51, "YPadding", 0.25);
            builder.CloseComponent();

            builder.OpenComponent<MenuControl>(53);
            builder.AddComponentParameter(54, "ButtonAnchorPoint", AnchorPoint.BottomRight);
            builder.AddComponentParameter(55, "MenuAnchorPoint", AnchorPoint.TopRight);
            // The menu's button and its list are passed in as render fragments. The list reads
            // _attachmentMoreActionsMenuData when the menu renders, so it shows the menu data
            // built most recently.
            builder.AddAttribute(56, "ButtonFragment", (RenderFragment)(buttonBuilder =>
            {
                buttonBuilder.OpenComponent<CompactButton>(57);
                buttonBuilder.AddComponentParameter(58, "IsMenuButton", true);
                buttonBuilder.AddComponentParameter(59, "FAIcon", "bars");
                buttonBuilder.AddComponentParameter(60, "Tooltip", (string)Localizer["AttachmentPreview.More"]);
                buttonBuilder.AddComponentParameter(61, "UseSmallButtons", true);
                buttonBuilder.AddComponentParameter(62, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
                buttonBuilder.AddComponentParameter(63, "HeightClass", "");
                buttonBuilder.AddComponentParameter(64, "XPadding", 0.15);
                buttonBuilder.AddComponentParameter(65, "YPadding", 0.25);
                buttonBuilder.CloseComponent();
            }));
            builder.AddAttribute(66, "MenuFragment", (RenderFragment)(menuBuilder =>
            {
                menuBuilder.OpenComponent<MenuListControl>(67);
                menuBuilder.AddComponentParameter(68, "MenuData", _attachmentMoreActionsMenuData);
                // Every item click closes the menu through HideAttachmentMoreActionsMenu.
                menuBuilder.AddComponentParameter(69, "OnMenuItemClickedAsync", new Func<string, Task>(HideAttachmentMoreActionsMenu));
                menuBuilder.CloseComponent();
            }));
            // Stores the MenuControl instance so HideAttachmentMoreActionsMenu can call HideMenu
            // on it.
            builder.AddComponentReferenceCapture(70, value => _attachmentMoreActionsMenuControl = (MenuControl)value);
            builder.CloseComponent();

            builder.OpenComponent<CompactButton>(72);
            builder.AddComponentParameter(73, "FAIcon", "left");
            builder.AddComponentParameter(74, "OnClickCallback", EventCallback.Factory.Create(this, PreviewPreviousAttachment));
            builder.AddComponentParameter(75, "Tooltip", (string)Localizer["AttachmentPreview.Previous"]);
            builder.AddComponentParameter(76, "UseSmallButtons", true);
            builder.AddComponentParameter(77, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
            // Previous and Next are disabled together. Because stepping wraps around, either
            // direction has a target exactly when the list has two or more items and contains the
            // previewed one.
            builder.AddComponentParameter(78, "Disabled", IsPreviousAttachmentDisabled);
            builder.AddComponentParameter(79, "HeightClass", "");
            builder.AddComponentParameter(80, "XPadding", 0.15);
            builder.AddComponentParameter(81, "YPadding", 0.25);
            builder.CloseComponent();
            builder.OpenComponent<CompactButton>(83);
            builder.AddComponentParameter(84, "FAIcon", "right");
            builder.AddComponentParameter(85, "OnClickCallback", EventCallback.Factory.Create(this, PreviewNextAttachment));
            builder.AddComponentParameter(86, "Tooltip", (string)Localizer["AttachmentPreview.Next"]);
            builder.AddComponentParameter(87, "UseSmallButtons", true);
            builder.AddComponentParameter(88, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
            builder.AddComponentParameter(89, "Disabled", IsNextAttachmentDisabled);
            builder.AddComponentParameter(90, "HeightClass", "");
            builder.AddComponentParameter(91, "XPadding", 0.15);
            builder.AddComponentParameter(92, "YPadding", 0.25);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // URL bar
            if (ShowUrlBar)
            {
                builder.OpenElement(93, "div");
                builder.AddAttribute(94, "class", "flex items-center border-b border-vapp-border-subtle px-1 py-1 gap-1 w-full bg-vapp-surface-2");
                builder.OpenElement(95, "div");
                builder.AddAttribute(96, "class", "flex items-center gap-1 min-w-0 shrink-0");
                builder.OpenComponent<CompactButton>(97);
                builder.AddComponentParameter(98, "FAIcon", "arrow-left");
                builder.AddComponentParameter(99, "OnClickCallback", EventCallback.Factory.Create(this, WebEmbedGoBack));
                // The back and forward buttons follow the renderer's history. A missing renderer
                // disables both, since a null comparison is never equal to true.
                builder.AddComponentParameter(100, "Disabled", _webEmbedRenderer?.CanGoBack != true);
                builder.AddComponentParameter(101, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
                builder.AddComponentParameter(102, "TransitionClasses", "transition ease-out duration-150");
                builder.AddComponentParameter(103, "HeightClass", "");
                builder.AddComponentParameter(104, "XPadding", 0.15);
                builder.AddComponentParameter(105, "YPadding", 0.25);
                builder.CloseComponent();
                builder.OpenComponent<CompactButton>(107);
                builder.AddComponentParameter(108, "FAIcon", "arrow-right");
                builder.AddComponentParameter(109, "OnClickCallback", EventCallback.Factory.Create(this, WebEmbedGoForward));
                builder.AddComponentParameter(110, "Disabled", _webEmbedRenderer?.CanGoForward != true);
                builder.AddComponentParameter(111, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
                builder.AddComponentParameter(112, "TransitionClasses", "transition ease-out duration-150");
                builder.AddComponentParameter(113, "HeightClass", "");
                builder.AddComponentParameter(114, "XPadding", 0.15);
                builder.AddComponentParameter(115, "YPadding", 0.25);
                builder.CloseComponent();
                builder.OpenComponent<CompactButton>(117);
                builder.AddComponentParameter(118, "FAIcon", "arrow-rotate-right");
                builder.AddComponentParameter(119, "OnClickCallback", EventCallback.Factory.Create(this, WebEmbedReload));
                builder.AddComponentParameter(120, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
                builder.AddComponentParameter(121, "HeightClass", "");
                builder.AddComponentParameter(122, "XPadding", 0.15);
                builder.AddComponentParameter(123, "YPadding", 0.25);
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenElement(125, "div");
                builder.AddAttribute(126, "class", "text-input flex flex-1 shrink-0 items-center min-w-0 overflow-hidden gap-1 border border-vapp-border-subtle rounded-full px-1 py-0.5");
                builder.OpenElement(127, "img");
                builder.AddAttribute(128, "src", _previewedAttachmentIconPath);
                builder.AddAttribute(129, "class", "h-4 w-4");
                builder.CloseElement();
                // webEmbedUrlInput is the id that OnWebEmbedUrlKeyDown passes to unfocusElement
                // after Enter.
                builder.OpenElement(131, "input");
                builder.AddAttribute(132, "id", "webEmbedUrlInput");
                builder.AddAttribute(133, "type", "text");
                builder.AddAttribute(134, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnWebEmbedUrlKeyDown));
                builder.AddAttribute(135, "class", "bg-transparent p-0 pr-1 flex-grow min-w-0 truncate text-vapp-text-primary text-sm border-0 focus:border-0 focus:shadow-none placeholder:text-vapp-text-dim");
                builder.AddAttribute(136, "placeholder", (string)Localizer["AttachmentPreview.WebEmbedUrlPlaceholder"]);
                builder.AddAttribute(137, "style", "box-shadow: none;");
                // Manual two-way binding: value shows _webEmbedUrl, oninput writes each keystroke
                // back into it, and SetUpdatesAttributeName tells the renderer that this event
                // updates the value attribute. Typing alone does not navigate; only Enter does.
                builder.AddAttribute(138, "value", BindConverter.FormatValue(_webEmbedUrl));
                builder.AddAttribute(139, "oninput", EventCallback.Factory.CreateBinder(this, value => _webEmbedUrl = value, _webEmbedUrl));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Attachment details
            if (_isShowingAttachmentDetails)
            {
                // Details panel, in order: icon, name, location for the three external types,
                // type, size when known, then modified and created times converted to local time.
                builder.OpenElement(140, "div");
                builder.AddAttribute(141, "class", "flex gap-2 p-2 bg-vapp-surface-2 transition ease-out duration-300");
                builder.OpenElement(142, "div");
                builder.AddAttribute(143, "class", "flex items-center justify-center");
                builder.OpenElement(144, "img");
                // Uses the favicon path when one is set, otherwise an icon computed for the
                // attachment.
                builder.AddAttribute(145, "src", AttachmentDetailsIconPath);
                builder.AddAttribute(146, "class", "h-12 w-12 object-cover");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(148, "div");
                builder.AddAttribute(149, "class", "flex flex-col text-xs text-vapp-text-primary");
                builder.OpenElement(150, "div");
                builder.AddAttribute(151, "class", "text-sm font-semibold");
                builder.AddContent(152, Attachment?.Name);
                builder.CloseElement();
                if (Attachment?.Type is AttachmentType.ExternalFile or AttachmentType.ExternalUrl or AttachmentType.ExternalDirectory)
                {
                    builder.OpenElement(153, "div");
                    builder.AddContent(154, Attachment.Location);
                    builder.CloseElement();
                }
                builder.OpenElement(155, "div");
                builder.AddContent(156, GetAttachmentTypeString(Attachment));
                builder.CloseElement();
                // A null or zero DataLength hides the size line entirely, so "Unknown Size" is not
                // shown here.
                if (Attachment?.DataLength > 0)
                {
                    builder.OpenElement(157, "div");
                    builder.AddContent(158, GetByteSizeString(Attachment?.DataLength));
                    builder.CloseElement();
                }
                builder.OpenElement(159, "div");
                builder.AddContent(160, "Modified: " + FormatDateTime(Attachment?.ModificationDateTime));
                builder.CloseElement();
                builder.OpenElement(162, "div");
                builder.AddContent(163, "Created: " + FormatDateTime(Attachment?.CreationDateTime));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Preview content
            if (ShowNotesEditor)
            {
                // Notes editor body for markdown files: an editor toolbar plus a NoteEditControl
                // in editing mode. Both are captured by reference and linked in OnAfterRenderAsync
                // once both exist.
                builder.OpenElement(164, "div");
                builder.AddAttribute(165, "class", "flex flex-col flex-grow min-h-0 bg-vusr-surface-1");
                builder.OpenComponent<Venus.Controls.Toolbar.VenusEditorToolbar>(166);
                builder.AddComponentParameter(167, "IsHidden", false);
                builder.AddComponentParameter(168, "MaxContentWidth", (int?)1000);
                builder.AddComponentParameter(169, "OnNoteStyleButtonClickedAsync", EventCallback.Factory.Create(this, () => Task.CompletedTask));
                builder.AddComponentReferenceCapture(170, value => _previewNotesEditorToolbar = (Venus.Controls.Toolbar.VenusEditorToolbar)value);
                builder.CloseComponent();
                builder.OpenElement(172, "div");
                builder.AddAttribute(173, "id", "contentAreaInner");
                builder.AddAttribute(174, "class", "content-area-inner flex-grow min-h-0 py-4 shadow-2xl");
                builder.AddAttribute(175, "style", NotesEditorMaxWidthStyle + " " + BackgroundStyle);
                builder.OpenElement(176, "div");
                builder.AddAttribute(177, "class", "pl-1 pr-8");
                builder.OpenComponent<Controls.NoteEditControl>(178);
                builder.AddComponentParameter(179, "EntityContext", EntityContext);
                // The editor is given the previewed attachment's id and the current evictor id,
                // which is new for each markdown preview.
                builder.AddComponentParameter(180, "ActiveAttachmentId", _previewedAttachment?.Id);
                builder.AddComponentParameter(181, "IsEditing", true);
                builder.AddComponentParameter(182, "BrainId", BrainContext.BrainId);
                builder.AddComponentParameter(183, "EvictorId", _previewEvictorId);
                builder.AddComponentParameter(184, "ContentAreaTheme", InteractionContext.ContentAreaTheme);
                builder.AddComponentReferenceCapture(185, value => _previewNoteEditControl = (Controls.NoteEditControl)value);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (ShowImagePreviewer && !string.IsNullOrEmpty(_imagePreviewUrl))
            {
                // Body branches are tried in order and only the first match renders: notes editor,
                // image, text, folder, media, download progress, missing file, web embed. A Show
                // flag whose URL or content is empty falls through to the later branches.
                builder.OpenElement(186, "div");
                builder.AddAttribute(187, "class", "flex flex-col flex-grow min-h-0 bg-vusr-bg-app");
                builder.OpenComponent<ImagePreviewer>(188);
                builder.AddComponentParameter(189, "Url", _imagePreviewUrl);
                builder.AddComponentParameter(190, "Alt", _previewedAttachmentName);
                builder.AddComponentParameter(191, "UseSmallButtons", true);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (ShowTextPreviewer && (!string.IsNullOrEmpty(_textPreviewUrl) || _textPreviewContent != null))
            {
                builder.OpenElement(192, "div");
                builder.AddAttribute(193, "class", "flex flex-col flex-grow min-h-0 bg-vusr-bg-app");
                builder.OpenComponent<TextPreviewer>(194);
                builder.AddComponentParameter(195, "Url", _textPreviewUrl);
                builder.AddComponentParameter(196, "Content", _textPreviewContent);
                // Editable only for text supplied by the parent. Text loaded from a file URL is
                // read-only.
                builder.AddComponentParameter(197, "IsEditable", _textPreviewContent != null);
                builder.AddComponentParameter(198, "OnSave", EventCallback.Factory.Create<string>(this, OnSaveTextContent));
                // The initial line-number setting comes from the brain settings and defaults to
                // off. Changes are written back through OnShowLineNumbersChanged.
                builder.AddComponentParameter(199, "InitialShowLineNumbers", InteractionContext?.BrainSettings?.ShowTextLineNumbers ?? false);
                builder.AddComponentParameter(200, "OnShowLineNumbersChanged", EventCallback.Factory.Create<bool>(this, OnShowLineNumbersChanged));
                builder.AddComponentParameter(201, "UseSmallButtons", true);
                // Captured so TextEditorEditedContent and the save-if-dirty calls can reach the
                // editor.
                builder.AddComponentReferenceCapture(202, value => _textPreviewer = (TextPreviewer)value);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (ShowFolderContents && _previewedAttachment != null && EntityContext != null)
            {
                // The folder view also needs EntityContext, which the attachments control receives
                // together with the folder as its starting point.
                builder.OpenElement(203, "div");
                builder.AddAttribute(204, "class", "flex flex-col flex-grow min-h-0 bg-vusr-bg-app overflow-auto");
                builder.OpenComponent<EntityContextAttachmentsControl>(205);
                builder.AddComponentParameter(206, "EntityContext", EntityContext);
                builder.AddComponentParameter(207, "StartingFolder", _previewedAttachment);
                builder.AddComponentParameter(208, "ShowToolbar", true);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (ShowMediaPreviewer && !string.IsNullOrEmpty(_mediaPreviewUrl))
            {
                builder.OpenElement(209, "div");
                builder.AddAttribute(210, "class", "flex flex-col flex-grow min-h-0 bg-vapp-surface-2");
                builder.OpenComponent<MediaPreviewer>(211);
                builder.AddComponentParameter(212, "Url", _mediaPreviewUrl);
                builder.AddComponentParameter(213, "IsAudio", _isMediaAudio);
                // IsMacOrIos is passed under the parameter name IsMacOS.
                builder.AddComponentParameter(214, "IsMacOS", BackendPlatformInfo.IsMacOrIos);
                builder.AddComponentParameter(215, "Alt", _previewedAttachmentName);
                builder.AddComponentParameter(216, "Attachment", _previewedAttachment);
                builder.AddComponentParameter(217, "FormattedFileSize", _mediaPreviewFormattedFileSize);
                builder.AddComponentParameter(218, "UseSmallButtons", true);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (_isDownloading)
            {
                // The download progress view appears only when no viewer above matched.
                // _isDownloading and the percentage come from OnDownloadProgress.
                builder.OpenElement(219, "div");
                builder.AddAttribute(220, "class", "flex-grow flex items-center justify-center bg-vusr-bg-app");
                builder.OpenElement(221, "div");
                builder.AddAttribute(222, "class", "flex flex-col items-center gap-2 text-vusr-text-primary");
                builder.OpenElement(223, "div");
                builder.AddAttribute(224, "class", "w-12");
                builder.OpenComponent<CircularProgressBar>(225);
                builder.AddComponentParameter(226, "Progress", _downloadProgressPercent);
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenElement(228, "div");
                builder.AddAttribute(229, "class", "text-sm text-vusr-text-muted");
                builder.AddContent(230, (string)Localizer["AttachmentSyncHelper.DownloadingLatestVersion"]);
                builder.AddContent(231, " ");
                builder.OpenElement(232, "span");
                builder.AddAttribute(233, "class", "inline-block w-10 text-center");
                // Example: 42.6 formatted with N0 shows as "(43%)". The span has a fixed width so
                // the text does not shift as the digits change.
                builder.AddContent(234, $"({_downloadProgressPercent:N0}%)");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (_isMissingExternalFile)
            {
                builder.OpenElement(235, "div");
                builder.AddAttribute(236, "class", "flex-grow flex items-center justify-center bg-vusr-bg-app");
                builder.OpenElement(237, "div");
                builder.AddAttribute(238, "class", "flex flex-col items-center gap-2 text-vusr-text-primary");
                builder.AddMarkupContent(239, "<div><i class=\"fa fa-2xl fas fa-question-circle\"></i></div>");
                builder.OpenElement(240, "div");
                builder.AddAttribute(241, "class", "text-sm text-vusr-text-muted");
                // Shows the path that failed the File.Exists check.
                builder.AddContent(242, Attachment.Location);
                builder.CloseElement();
                builder.OpenElement(244, "div");
                builder.AddAttribute(245, "class", "text-sm text-vusr-text-muted");
                builder.AddContent(246, (string)Localizer["UserAlert.MissingExternalAttachment"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (ShowWebEmbed && _webEmbedRenderFragment != null)
            {
                // Last branch: the web embed, whose fragment was built at the top of this method.
                builder.AddContent(247, _webEmbedRenderFragment);
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Sets up the initial subscriptions, each of which DisposeAsync undoes. The renderer's
        /// handlers are attached again in CloseAttachmentPreview whenever a new renderer is
        /// created.
        /// </summary>
        protected override void Initialize()
        {
            _webEmbedRenderer = ServiceProvider.GetService<IWebEmbedRenderer>();
            if (_webEmbedRenderer != null)
            {
                _webEmbedRenderer.OnNavigatingEvent += WebEmbedNavigating;
                _webEmbedRenderer.OnNavigatedEvent += WebEmbedNavigated;
            }

            if (InteractionContext != null)
            {
                InteractionContext.DataEvicted += OnInteractionContextDataEvictedAsync;
            }

            // Subscribe to download progress events
            LocalAttachmentStateEventBus.OnAttachmentDownloadProgress += OnDownloadProgress;
        }

        /// <summary>
        /// Runs on every parameter pass. It refreshes the attachment list first, so eviction
        /// handling and navigation see the entity's current list. It then picks text, URL or
        /// attachment, and finally checks EntityContext and sets the renderer's hidden state.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            RefreshThoughtAttachmentsFromEntityContext();

            if (PreviewTextContent != null)
            {
                // A text preview replaces whatever was shown, so a pending eviction refresh is
                // dropped here. Otherwise a later pass could replace the text with an attachment.
                if (_isEvictionRefreshPending)
                {
                    _isEvictionRefreshPending = false;
                    _attachmentListBeforeUpdate = null;
                    _attachmentIdBeforeUpdate = null;
                    _attachmentIndexBeforeUpdate = -1;
                }
                ShowTextPreviewFromContent(PreviewTextContent, PreviewTextName);
            }
            else
            {
                // Check if list changed after data eviction (thought entity was updated)
                if (_isEvictionRefreshPending)
                {
                    // Only process eviction if this is a NEW list (list changed)
                    if (_attachmentListBeforeUpdate == null || !ReferenceEquals(_thoughtAttachments, _attachmentListBeforeUpdate))
                    {
                        // The list reference captured at eviction is compared with the refreshed
                        // one. While the parent still passes the same list object, the refresh
                        // stays pending and is retried on the next pass.
                        await HandleEvictionRefreshAsync();
                    }
                }

                // PreviewUrl takes precedence over Attachment. An Attachment is only re-previewed
                // when its id changes, and a PreviewUrl when it changes, so a parameter pass with
                // the same one keeps the current viewer and its state. A pass without a URL ends
                // the direct preview, so the same URL given again is shown afresh.
                if (!string.IsNullOrEmpty(PreviewUrl))
                {
                    // Comparing with _directPreviewUrl keeps the web view, and any navigation
                    // inside it, when the parent re-renders with the same URL.
                    if (PreviewUrl != _directPreviewUrl)
                    {
                        await PreviewUrlDirectly(PreviewUrl);
                    }
                }
                else
                {
                    _directPreviewUrl = null;
                    // Only a changed id starts a new attachment preview. A new Attachment object
                    // with the same id keeps the current viewer.
                    if (Attachment != null &&
                        (_previewedAttachment == null || Attachment.Id != _previewedAttachment.Id))
                    {
                        await PreviewAttachmentInContentArea(Attachment);
                    }
                }
            }

            // This check runs after the preview work above. A pass with an Attachment but no
            // EntityContext therefore changes state before it throws InvalidOperationException.
            if (EntityContext == null && Attachment != null)
            {
                throw new System.InvalidOperationException("ContentAreaAttachmentPreview requires EntityContext for markdown attachments.");
            }

            // Keep webEmbedRenderer hidden when plex is maximized
            _webEmbedRenderer?.SetHidden(IsPlexMaximized);
        }

        /// <summary>
        /// On the first render, horizontal scrolling is blocked on the contentAreaInner element,
        /// and DisposeAsync removes that block. The toolbar link is retried after every render
        /// until it succeeds, because NoteEditControl's NotesEditor may not exist yet on the render
        /// that captures the toolbar.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);

            if (firstRender)
            {
                VenusJS.VenusUtilsInvokeVoidAsync("preventHorizontalScroll", "contentAreaInner");
            }

            // Connect the notes editor to the preview toolbar once both are rendered
            if (!_previewToolbarConnected && _previewNotesEditorToolbar != null)
            {
                if (_previewNoteEditControl?.NotesEditor != null)
                {
                    _previewNoteEditControl.NotesEditor.SetToolbar(_previewNotesEditorToolbar);
                    // Set only after a successful link and reset by CloseAttachmentPreview, so the
                    // next markdown preview links its own toolbar.
                    _previewToolbarConnected = true;
                }
            }
        }

        private Controls.NoteEditControl _previewNoteEditControl;
        private TextPreviewer _textPreviewer;

        /// <summary>
        /// Gets the edited text content from the text editor, if currently showing one.
        /// Used by ContentArea to capture content during tab switches or panel close.
        /// </summary>
        public string TextEditorEditedContent
        {
            get
            {
                // Null when the text viewer is not the active one, even if an earlier
                // TextPreviewer reference is still held.
                if (!ShowTextPreviewer) return null;
                return _textPreviewer?.EditedContent;
            }
        }

        /// <summary>
        /// Saves the text editor content if it has unsaved changes.
        /// </summary>
        public async Task SaveTextEditorIfDirtyAsync()
        {
            // Does nothing unless the text viewer is active and captured. The editor itself
            // decides whether there is anything to save.
            if (ShowTextPreviewer && _textPreviewer != null)
            {
                await _textPreviewer.SaveIfDirtyAsync();
            }
        }
        private Venus.Controls.Toolbar.VenusEditorToolbar _previewNotesEditorToolbar;
        private bool _previewToolbarConnected;
        /// <summary>
        /// Set by OnInteractionContextDataEvictedAsync. It is cleared once OnParametersSetAsync has
        /// handled the new list, or when a text preview takes over.
        /// </summary>
        private bool _isEvictionRefreshPending;
        /// <summary>
        /// Snapshot taken at eviction: the previewed id, its index in the old list, and the old
        /// list itself. The index is used only when the id is missing from the new list.
        /// </summary>
        private Guid? _attachmentIdBeforeUpdate;
        private IReadOnlyList<Attachment> _attachmentListBeforeUpdate;
        private int _attachmentIndexBeforeUpdate = -1;
        /// <summary>
        /// One static logger shared by every instance.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.ContentAreaAttachmentPreview");

        /// <summary>
        /// Shows a plain URL with no attachment behind it: other viewers are cleared, the embed
        /// navigates, and the page title is fetched afterwards. With _previewedAttachment null,
        /// Next and Previous are disabled and the Open button opens _webEmbedUrl.
        /// </summary>
        private async Task PreviewUrlDirectly(string url)
        {
            // Show the web embed immediately with a placeholder (the URL) while title downloads
            IsPreviewingAttachment = true;
            ShowNotesEditor = false;
            ShowImagePreviewer = false;
            ShowTextPreviewer = false;
            ShowFolderContents = false;
            ShowMediaPreviewer = false;
            _isMissingExternalFile = false;
            ShowWebEmbed = true;
            _imagePreviewUrl = null;
            _textPreviewUrl = null;
            _mediaPreviewUrl = null;
            _webEmbedUrl = url;
            _directPreviewUrl = url;
            _previewedAttachment = null;
            _previewedAttachmentName = url; // Will be replaced by title when download completes
            // The favicon is awaited before the first re-render, so the URL bar appears with its
            // icon.
            _previewedAttachmentIconPath = await FaviconManager.GetFaviconAsync(url);
            // The more-actions menu is built with no attachment.
            UpdateAttachmentMoreActionsMenuData(null);
            _isShowingAttachmentDetails = false;

            SetWebEmbedUrl(_webEmbedUrl);

            // Re-renders now so the URL is shown before the title request finishes.
            StateHasChanged();

            // Download title in the background and update when available
            _ = Task.Run(async () =>
            {
                // Runs outside the renderer's context, so the re-render goes through InvokeAsync.
                // An exception, or a null or empty title, leaves the URL as the shown name.
                try
                {
                    var title = await WebUtilities.DownloadUrlTitleAsync(url);
                    if (!string.IsNullOrEmpty(title))
                    {
                        _previewedAttachmentName = title;
                        await InvokeAsync(StateHasChanged);
                    }
                }
                catch (Exception)
                {
                    // Title extraction failed; URL already shown
                }
            });
        }

        /// <summary>
        /// Shows parent-supplied text in an editable TextPreviewer. The current Attachment
        /// parameter becomes the previewed attachment, so the position indicator and Next and
        /// Previous refer to it. The name falls back to "Markdown Source" when none is given.
        /// </summary>
        private void ShowTextPreviewFromContent(string content, string name)
        {
            IsPreviewingAttachment = true;
            ShowNotesEditor = false;
            ShowImagePreviewer = false;
            ShowTextPreviewer = true;
            ShowWebEmbed = false;
            ShowFolderContents = false;
            ShowMediaPreviewer = false;
            _textPreviewUrl = null;
            _textPreviewContent = content;
            _directPreviewUrl = null;
            _previewedAttachment = Attachment;
            _previewedAttachmentName = name ?? "Markdown Source";
            _previewedAttachmentIconPath = null;
            _isShowingAttachmentDetails = false;
            UpdateAttachmentMoreActionsMenuData(Attachment);
            StateHasChanged();
        }

        /// <summary>
        /// Main dispatcher for attachments. It resets every viewer flag and URL, rebuilds the menu,
        /// and makes sure there is a list to step through. Unless the attachment is markdown, a
        /// user who may not view inside it gets only the details panel. Otherwise the type picks
        /// the path: URLs become image, media or web embed; folders show their contents; file-like
        /// types are tested in turn for markdown editor, image, media, PDF or HTML embed, then
        /// text.
        /// </summary>
        private async Task PreviewAttachmentInContentArea(Attachment attachment)
        {
            Attachment = attachment;
            
            // Reset appropriate state properties first
            ShowNotesEditor = false;
            ShowImagePreviewer = false;
            ShowTextPreviewer = false;
            ShowWebEmbed = false;
            ShowFolderContents = false;
            ShowMediaPreviewer = false;
            _isMissingExternalFile = false;
            _previewEvictorId = Guid.Empty;
            _imagePreviewUrl = null;
            _textPreviewUrl = null;
            _mediaPreviewUrl = null;
            _isMediaAudio = false;
            _webEmbedUrl = "about:blank";  // Reset to ensure navigation happens
            _directPreviewUrl = null;
            UpdateAttachmentMoreActionsMenuData(attachment);

            // Ensure we have thought attachments for navigation
            RefreshThoughtAttachmentsFromEntityContext();
            // The entity's own list is preferred. Welrelio context is asked only when it gives
            // nothing, so Next/Previous still have a list to step through.
            if (_thoughtAttachments == null || _thoughtAttachments.Count == 0)
            {
                // Falls back to the brain context's display list for the active thought, so this
                // path dereferences BrainContext.ActiveThought.
                _thoughtAttachments = await BrainContext.GetAttachmentsForDisplayAsync(BrainContext.ActiveThought.Id, Attachment.EntityType.Thought);
            }

            // Computed once, up front, from the attachment's type and location. The markdown
            // result also decides whether the permission check below applies.
            var isMarkdownAttachment = IsMarkdownAttachment(attachment);
            var isImageAttachment = IsImageAttachment(attachment);
            var isMediaAttachment = WelreLio.Core.AttachmentPreviewHelper.UrlOrPathLooksLikeVideo(attachment.Location)
                || WelreLio.Core.AttachmentPreviewHelper.UrlOrPathLooksLikeAudio(attachment.Location);
            // Markdown files skip the CanViewInside check. Any other attachment the user may not
            // view inside gets the details panel forced open and no viewer, and
            // ToggleShowAttachmentDetails then refuses to close the panel.
            if (!isMarkdownAttachment && !AttachmentCapabilities.CanViewInside(Attachment, ClientInfo.UserId))
            {
                ShowWebEmbed = false;
                ShowNotesEditor = false;
                _previewedAttachment = attachment;
                _previewedAttachmentName = attachment.Name;
                _previewedAttachmentIconPath = null;
                _isShowingAttachmentDetails = true;
                StateHasChanged();
                return;
            }

            // For viewable attachments, the panel follows the user's last toggle choice.
            _isShowingAttachmentDetails = _userWantsToShowAttachmentDetails;

            switch (attachment.Type)
            {
                case AttachmentType.ExternalUrl:
                    IsPreviewingAttachment = true;
                    _previewedAttachment = attachment;
                    _previewedAttachmentName = attachment.Name;
                    // ExternalUrl: an image-like location wins over media, and anything else opens
                    // in the web embed. Example: a location ending in .png goes to the
                    // ImagePreviewer, while a page URL navigates the embed.
                    _previewedAttachmentIconPath = await FaviconManager.GetFaviconAsync(attachment.Location);

                    // Check if it's an image first
                    ShowImagePreviewer = isImageAttachment && !string.IsNullOrEmpty(attachment.Location);
                    if (ShowImagePreviewer)
                    {
                        _imagePreviewUrl = attachment.Location;
                    }
                    // Check if it's streamable media (video/audio)
                    else if (isMediaAttachment && !string.IsNullOrEmpty(attachment.Location))
                    {
                        ShowMediaPreviewer = true;
                        _mediaPreviewUrl = attachment.Location;
                        _isMediaAudio = WelreLio.Core.AttachmentPreviewHelper.UrlOrPathLooksLikeAudio(attachment.Location)
                            && !WelreLio.Core.AttachmentPreviewHelper.UrlOrPathLooksLikeVideo(attachment.Location);
                        _mediaPreviewFormattedFileSize = NativeClientUtilities.GetByteSizeString(attachment.DataLength);
                    }
                    else
                    {
                        ShowWebEmbed = true;
                        _webEmbedUrl = attachment.Location;

                        SetWebEmbedUrl(_webEmbedUrl);
                    }
                    StateHasChanged();
                    break;

                // Folders are listed by EntityContextAttachmentsControl. BuildRenderTree also
                // requires EntityContext and the previewed attachment before it shows this view.
                case AttachmentType.SubDirectory:
                case AttachmentType.InternalDirectory:
                    IsPreviewingAttachment = true;
                    ShowFolderContents = true;
                    _previewedAttachment = attachment;
                    _previewedAttachmentName = attachment.Name;
                    _previewedAttachmentIconPath = null; // Folders don't need favicons
                    StateHasChanged();
                    break;

                case AttachmentType.InternalFile:
                case AttachmentType.ExternalFile:
                case AttachmentType.Icon:
                case AttachmentType.ExternalDirectory:
                case AttachmentType.SubFile:
                case AttachmentType.MarkdownImage:
                case AttachmentType.DynamicWallpaperImage:
                    // Check if external file exists on disk
                    if (attachment.Type == AttachmentType.ExternalFile && !File.Exists(attachment.Location))
                    {
                        // Show missing file placeholder
                        IsPreviewingAttachment = true;
                        _isMissingExternalFile = true;
                        _previewedAttachment = attachment;
                        _previewedAttachmentName = attachment.Name;
                        _previewEvictorId = Guid.NewGuid();
                        StateHasChanged();
                        return;
                    }

                    // Check if it's a markdown file first (for internal text or sub file)
                    if (isMarkdownAttachment)
                    {
                        // Markdown: the notes editor edits the file in place, with a new evictor
                        // id for each markdown preview.
                        IsPreviewingAttachment = true;
                        ShowNotesEditor = true;
                        ShowWebEmbed = false;
                        _webEmbedUrl = "about:blank";  // Reset web embed URL for markdown
                        _previewedAttachment = attachment;
                        _previewedAttachmentName = attachment.Name;
                        _previewEvictorId = Guid.NewGuid();
                        StateHasChanged();
                    }
                    // Check if it's an image
                    else if (isImageAttachment)
                    {
                        IsPreviewingAttachment = true;
                        _previewedAttachment = attachment;
                        _previewedAttachmentName = attachment.Name;

                        // File-backed image types are streamed from /file-display, downloaded
                        // first where GetFileDisplayUrlAsync requires it. Any other type, such as
                        // ExternalDirectory, uses the raw location.
                        if (attachment.Type == AttachmentType.InternalFile ||
                            attachment.Type == AttachmentType.ExternalFile ||
                            attachment.Type == AttachmentType.Icon ||
                            attachment.Type == AttachmentType.MarkdownImage ||
                            attachment.Type == AttachmentType.DynamicWallpaperImage ||
                            attachment.Type == AttachmentType.SubFile)
                        {
                            // Load the image through the /file-display streaming endpoint
                            _imagePreviewUrl = await GetFileDisplayUrlAsync(attachment);
                        }
                        else if (!string.IsNullOrEmpty(attachment.Location))
                        {
                            _imagePreviewUrl = attachment.Location;
                        }

                        // With no URL, the image flag stays false and no re-render is requested
                        // here, so the body falls through to later branches.
                        ShowImagePreviewer = !string.IsNullOrEmpty(_imagePreviewUrl);
                        if (ShowImagePreviewer)
                        {
                            StateHasChanged();
                        }
                    }
                    // Check if it's streamable media (video/audio)
                    else if (WelreLio.Core.AttachmentPreviewHelper.UrlOrPathLooksLikeVideo(attachment.Location)
                        || WelreLio.Core.AttachmentPreviewHelper.UrlOrPathLooksLikeAudio(attachment.Location))
                    {
                        IsPreviewingAttachment = true;
                        _previewedAttachment = attachment;
                        _previewedAttachmentName = attachment.Name;
                        // Same audio rule as in the URL case: audio only when the location does
                        // not also look like video.
                        _isMediaAudio = WelreLio.Core.AttachmentPreviewHelper.UrlOrPathLooksLikeAudio(attachment.Location)
                            && !WelreLio.Core.AttachmentPreviewHelper.UrlOrPathLooksLikeVideo(attachment.Location);
                        _mediaPreviewFormattedFileSize = NativeClientUtilities.GetByteSizeString(attachment.DataLength);

                        // Only InternalFile, ExternalFile and SubFile are streamed for media;
                        // other types use the location as the media URL.
                        if (attachment.Type == AttachmentType.InternalFile ||
                            attachment.Type == AttachmentType.ExternalFile ||
                            attachment.Type == AttachmentType.SubFile)
                        {
                            _mediaPreviewUrl = await GetFileDisplayUrlAsync(attachment);
                        }
                        else if (!string.IsNullOrEmpty(attachment.Location))
                        {
                            _mediaPreviewUrl = attachment.Location;
                        }

                        ShowMediaPreviewer = !string.IsNullOrEmpty(_mediaPreviewUrl);
                        if (ShowMediaPreviewer)
                        {
                            StateHasChanged();
                        }
                    }
                    else if (WelreLio.Core.AttachmentPreviewHelper.UrlLooksLikePdf(attachment.Location)
                        || WelreLio.Core.AttachmentPreviewHelper.UrlLooksLikeHtml(attachment.Location))
                    {
                        // PDF or HTML: internal and sub files always get a streaming URL, and
                        // external files get one only on Deku.
                        IsPreviewingAttachment = true;
                        // For internal/external HTML or PDF files, we need to set the url appropriately
                        if (attachment.Type == AttachmentType.InternalFile || attachment.Type == AttachmentType.SubFile)
                        {
                            // Start a stream for web files (use HTTP URL since we need to navigate to it)
                            _webEmbedUrl = await GetFileDisplayUrlAsync(attachment);
                        }
                        else if (BackendPlatformInfo.IsDeku && attachment.Type == AttachmentType.ExternalFile)
                        {
                            // On Deku, external PDFs go through the stream as well.
                            _webEmbedUrl = await GetFileDisplayUrlAsync(attachment);
                        }
                        ShowWebEmbed = true;
                        _previewedAttachment = attachment;
                        _previewedAttachmentName = attachment.Name;
                        SetWebEmbedUrl(_webEmbedUrl);
                        StateHasChanged();
                    }
                    else if (WelreLio.Core.AttachmentPreviewHelper.IsDisplayableAsText(attachment.Location))
                    {
                        // Plain text files get the TextPreviewer
                        IsPreviewingAttachment = true;
                        // Plain text: the TextPreviewer loads from a streaming URL for internal
                        // and sub files, and for external files on Deku. It is read-only because
                        // no content string is set.
                        ShowTextPreviewer = true;
                        if (attachment.Type == AttachmentType.InternalFile || attachment.Type == AttachmentType.SubFile)
                        {
                            _textPreviewUrl = await GetFileDisplayUrlAsync(attachment);
                        }
                        else if (BackendPlatformInfo.IsDeku && attachment.Type == AttachmentType.ExternalFile)
                        {
                            // On Deku, external text files go through the stream as well.
                            _textPreviewUrl = await GetFileDisplayUrlAsync(attachment);
                        }
                        _previewedAttachment = attachment;
                        _previewedAttachmentName = attachment.Name;
                        StateHasChanged();
                    }
                    // An attachment that matches none of the file branches keeps only the state
                    // reset at the top of this method.
                    break;
            }
        }

        /// <summary>
        /// Never leaves the list null. Without an entity list it becomes empty, and the caller may
        /// then fill it from welrelio context.
        /// </summary>
        private void RefreshThoughtAttachmentsFromEntityContext()
        {
            // Takes the entity's list by reference, so ReferenceEquals in OnParametersSetAsync can
            // tell a new list from the same one.
            if (EntityContext?.Attachments != null)
            {
                _thoughtAttachments = EntityContext.Attachments;
                return;
            }

            _thoughtAttachments = Array.Empty<Attachment>();
        }

        /// <summary>
        /// Gets the index of an attachment in the thought request's attachment list.
        /// </summary>
        private int GetAttachmentIndex(Guid attachmentId)
        {
            // Linear search by Id that returns the first match, or -1 when the id is absent.
            if (_thoughtAttachments == null)
                return -1;

            for (int i = 0; i < _thoughtAttachments.Count; i++)
            {
                if ((_thoughtAttachments[i]).Id == attachmentId)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Gets an attachment at a specific index, returning null if out of bounds.
        /// </summary>
        private Attachment GetAttachmentAtIndex(int index)
        {
            // Example: with three items, indices 0 to 2 return an item, while -1 or 3 return null.
            if (_thoughtAttachments == null || index < 0 || index >= _thoughtAttachments.Count)
                return null;
            return _thoughtAttachments[index];
        }

        /// <summary>
        /// Handles the eviction refresh - called from OnParametersSetAsync when thought entity has been updated.
        /// Determines the appropriate attachment to preview based on previously captured state.
        /// </summary>
        private async Task HandleEvictionRefreshAsync()
        {
            // Runs only while an eviction is pending, so a call without a captured snapshot does
            // nothing.
            if (!_isEvictionRefreshPending)
                return;

            // Check if we have new attachment data from the refreshed thought entity
            // If _thoughtAttachments is null, wait for next OnParametersSetAsync call
            if (_thoughtAttachments == null || _thoughtAttachments.Count == 0)
            {
                // An empty new list clears the snapshot and closes the preview, since there is
                // nothing left to show.
                if (_thoughtAttachments == null)
                {
                    // Data not yet available - will retry on next OnParametersSetAsync
                    return;
                }

                // Empty folder - nothing to preview
                _isEvictionRefreshPending = false;
                _attachmentListBeforeUpdate = null;
                _attachmentIdBeforeUpdate = null;
                _attachmentIndexBeforeUpdate = -1;
                await CloseAttachmentPreview();
                return;
            }

            // Clear pending flag now that we have data
            _isEvictionRefreshPending = false;
            _attachmentListBeforeUpdate = null;

            // Try to find the previously-viewed attachment by ID in the new list
            Attachment attachmentToView = null;
            // Finding the same id in the new list means the attachment survived the update, and it
            // is previewed again from the new list's object.
            if (_attachmentIdBeforeUpdate.HasValue)
            {
                var preservedIndex = GetAttachmentIndex(_attachmentIdBeforeUpdate.Value);
                if (preservedIndex >= 0)
                {
                    attachmentToView = GetAttachmentAtIndex(preservedIndex);
                }
            }

            if (attachmentToView != null)
            {
                // Found the attachment - preview it (but check if it's the same web embed)
                _attachmentIdBeforeUpdate = null;
                _attachmentIndexBeforeUpdate = -1;

                // If we're previewing a web embed and the attachment was replaced but has the same ID,
                // don't re-preview - this prevents the web view from reloading every time
                if (_previewedAttachment?.Id == attachmentToView.Id && ShowWebEmbed)
                {
                    logger.Debug($"HandleEvictionRefreshAsync skipping re-preview - same web embed attachment {attachmentToView.Id}");
                    return;
                }

                await PreviewAttachmentInContentArea(attachmentToView);
                return;
            }

            // Attachment not found (deleted) - fall back to the attachment before it
            var deletedIndex = _attachmentIndexBeforeUpdate;
            _attachmentIdBeforeUpdate = null;
            _attachmentIndexBeforeUpdate = -1;

            // Fallback index. Example: the fourth item (old index 3) was deleted and the new list
            // has three items, so 3 becomes 2, the new last item. An old index of 0, or -1 when
            // the position was unknown, becomes 0. An index still past the end is clamped to Count
            // - 1.
            if (deletedIndex > 0)
            {
                deletedIndex -= 1;
            }
            else
            {
                // We were at the beginning
                deletedIndex = 0;
            }

            // Validate index is still in bounds
            if (deletedIndex >= _thoughtAttachments.Count)
            {
                deletedIndex = _thoughtAttachments.Count - 1;
            }

            // Count is at least one here and the index has been clamped into range, so an item is
            // found.
            var nextAttachment = GetAttachmentAtIndex(deletedIndex);
            if (nextAttachment != null)
            {
                // There are more attachments - preview that one
                await PreviewAttachmentInContentArea(nextAttachment);
            }
            else
            {
                // No more attachments - close preview
                await CloseAttachmentPreview();
            }
        }

        /// <summary>
        /// Saves the notes or text editor first, because the reset below drops the references to
        /// both. It then clears every viewer flag, URL and name, replaces the web view, drops the
        /// editor reference and awaits the parent's close callback.
        /// </summary>
        private async Task CloseAttachmentPreview()
        {
            // Save any edits before any cleanup
            if (ShowNotesEditor && _previewNoteEditControl != null)
            {
                await _previewNoteEditControl.SaveIfDirtyAsync();
            }

            if (ShowTextPreviewer && _textPreviewer != null)
            {
                await _textPreviewer.SaveIfDirtyAsync();
            }

            IsPreviewingAttachment = false;
            ShowWebEmbed = false;
            ShowImagePreviewer = false;
            ShowTextPreviewer = false;
            ShowMediaPreviewer = false;
            ShowNotesEditor = false;
            ShowFolderContents = false;
            _isMissingExternalFile = false;
            _webEmbedUrl = "about:blank";
            _directPreviewUrl = null;
            _imagePreviewUrl = null;
            _textPreviewUrl = null;
            _textPreviewContent = null;
            _mediaPreviewUrl = null;
            _isMediaAudio = false;
            _mediaPreviewFormattedFileSize = null;
            _previewedAttachment = null;
            _previewedAttachmentName = null;
            _previewedAttachmentIconPath = null;
            _previewEvictorId = Guid.Empty;
            // Clearing the toolbar reference and the link flag makes OnAfterRenderAsync link the
            // next markdown preview's toolbar afresh.
            _previewNotesEditorToolbar = null;
            _previewToolbarConnected = false;
            _isShowingAttachmentDetails = false;

            // Blank and dispose the current web view, then create a fresh one
            if (_webEmbedRenderer != null)
            {
                _webEmbedRenderer.Navigate("about:blank");
                _webEmbedRenderer.Dispose();
            }

            // GetService may return null here, which leaves the component without a web embed
            // until a later close requests one again.
            _webEmbedRenderer = ServiceProvider.GetService<IWebEmbedRenderer>();
            if (_webEmbedRenderer != null)
            {
                _webEmbedRenderer.OnNavigatingEvent += WebEmbedNavigating;
                _webEmbedRenderer.OnNavigatedEvent += WebEmbedNavigated;
            }

            _previewNoteEditControl = null;

            if (OnCloseAttachmentPreview != null)
            {
                await OnCloseAttachmentPreview();
            }

            StateHasChanged();
        }

        /// <summary>
        /// Stores the setting as lowercase "true" or "false", since bool.ToString gives "True" or
        /// "False".
        /// </summary>
        private async Task OnShowLineNumbersChanged(bool showLineNumbers)
        {
            if (InteractionContext != null)
            {
                await InteractionContext.SetBrainSettingAsync(BrainSettingKey.Show_Text_Line_Numbers, showLineNumbers.ToString().ToLower(), false);
            }
        }

        /// <summary>
        /// A direct URL preview has no attachment, so Open sends the current embed URL to the URL
        /// opener, skipping empty and about:blank. For attachments, Deku hands the previewed
        /// attachment to the dialogs' attachment opener, and other platforms open a /file-download
        /// URL in a new browser tab.
        /// </summary>
        private async Task OpenAttachmentExternallyOrDownload()
        {
            // Handle URL attachments (no _previewedAttachment)
            if (_previewedAttachment == null)
            {
                if (!string.IsNullOrEmpty(_webEmbedUrl) && _webEmbedUrl != "about:blank")
                {
                    await UrlOpener.OpenUrlAsync(_webEmbedUrl);
                }
                return;
            }

            if (BackendPlatformInfo.IsDeku)
            {
                // When the context, its dialogs or their opener is missing, nothing happens.
                var attachmentOpener = InteractionContext?.GeneralBrainDialogs?.AttachmentOpener;
                attachmentOpener?.OpenExternallyAsync(_previewedAttachment);
            }
            else
            {
                // For Vulcan (web browser), navigate to download URL which will prompt for save location
                var requestId = InteractionManager.FileDownloadManager.GetFileRequestId(
                    InteractionManager.ClientInfo.ClientId,
                    Attachment,
                    InteractionManager.ClientInfo.UserId);

                // Calls the browser's window.open with "_blank". The URL joins the resource prefix
                // with a request id that FileDownloadManager issues for the Attachment parameter.
                await InteractionManager.JSRuntime.InvokeVoidAsync("open", $"{InteractionManager.VulcanConfiguration.ResourcePrefix}/file-download/{requestId}", "_blank");

            }
        }

        /// <summary>
        /// While a non-viewable attachment is showing details, the toggle returns early, so the
        /// panel cannot be closed. The remembered preference changes only for viewable attachments,
        /// so a forced-open panel does not alter the choice applied to later previews.
        /// </summary>
        private void ToggleShowAttachmentDetails()
        {
            if (Attachment != null && !AttachmentCapabilities.CanViewInside(Attachment, ClientInfo.UserId) && _isShowingAttachmentDetails)
            {
                return;
            }

            _isShowingAttachmentDetails = !_isShowingAttachmentDetails;
            if (Attachment != null && AttachmentCapabilities.CanViewInside(Attachment, ClientInfo.UserId))
            {
                _userWantsToShowAttachmentDetails = _isShowingAttachmentDetails;
            }
            StateHasChanged();
        }

        /// <summary>
        /// Steps forward with wrap-around. Example: with three items, index 2 moves to index 0.
        /// Nothing happens when the list is empty, nothing is previewed, or the current item is not
        /// in the list.
        /// </summary>
        private async Task PreviewNextAttachment()
        {
            if (_thoughtAttachments == null || _thoughtAttachments.Count == 0 || _previewedAttachment == null)
                return;

            var currentIndex = GetAttachmentIndex(_previewedAttachment.Id);
            if (currentIndex < 0)
                return;

            var nextIndex = currentIndex >= _thoughtAttachments.Count - 1 ? 0 : currentIndex + 1;
            var nextAttachment = GetAttachmentAtIndex(nextIndex);
            if (nextAttachment != null)
            {
                await PreviewAttachmentInContentArea(nextAttachment);
            }
        }

        /// <summary>
        /// Steps back with wrap-around. Example: with three items, index 0 moves to 2 and index 1
        /// moves to 0.
        /// </summary>
        private async Task PreviewPreviousAttachment()
        {
            if (_thoughtAttachments == null || _thoughtAttachments.Count == 0 || _previewedAttachment == null)
                return;

            var currentIndex = GetAttachmentIndex(_previewedAttachment.Id);
            if (currentIndex < 0)
                return;

            var prevIndex = currentIndex == 0 ? _thoughtAttachments.Count - 1 : currentIndex - 1;
            var prevAttachment = GetAttachmentAtIndex(prevIndex);
            if (prevAttachment != null)
            {
                await PreviewAttachmentInContentArea(prevAttachment);
            }
        }

        /// <summary>
        /// Does nothing for phone users, when the user setting is off, or without an interaction
        /// context. Content switches to Split, and any other mode switches to Content.
        /// </summary>
        private async Task OnToolbarDoubleClick()
        {
            // On phones, don't toggle views - treat as two single taps
            if (VenusSession.IsPhoneUser || !ClientInfo.UserSettings.MaximizePlexAndContentOnDoubleClick || InteractionContext == null)
                return;

            // Toggle between Split and Content view modes (like double-clicking dividers)
            var newMode = InteractionContext.BrainSettings.ContentViewMode == ContentViewMode.Content ? ContentViewMode.Split : ContentViewMode.Content;
            await InteractionContext.UpdateContentViewModeAsync(newMode);
        }

        /// <summary>
        /// Each of these forwards to the renderer and does nothing when there is none.
        /// </summary>
        private void WebEmbedGoBack() { _webEmbedRenderer?.GoBack(); }
        private void WebEmbedGoForward() { _webEmbedRenderer?.GoForward(); }
        private void WebEmbedReload() { _webEmbedRenderer?.Reload(); }

        /// <summary>
        /// _webEmbedUrl already holds the typed text through the oninput binding, so Enter only
        /// navigates to it and then removes focus from the input.
        /// </summary>
        private async Task OnWebEmbedUrlKeyDown(KeyboardEventArgs e)
        {
            if (e.Key == "Enter")
            {
                SetWebEmbedUrl(_webEmbedUrl);
                await VenusJS.DomUtilsInvokeVoidAsync("unfocusElement", "webEmbedUrlInput");
            }
        }

        /// <summary>
        /// Previews and the URL bar navigate through here. A missing renderer makes it a no-op.
        /// </summary>
        private void SetWebEmbedUrl(string url)
        {
            _webEmbedRenderer?.Navigate(url);
        }

        /// <summary>
        /// Re-rendering after navigation refreshes the back and forward button states.
        /// </summary>
        private void WebEmbedNavigated(object sender, WebNavigatedEventArgs e) => StateHasChanged();

        /// <summary>
        /// Error pages and about:blank leave the URL bar and favicon alone, so a failed load keeps
        /// the previous address in the bar. Any other URL replaces the bar text and fetches its
        /// favicon before re-rendering.
        /// </summary>
        private async Task WebEmbedNavigating(object sender, WebNavigatingEventArgs e)
        {
            if (!e.Url.StartsWith("chrome-error://") && !e.Url.StartsWith("edge-error://") && !e.Url.StartsWith("about:neterror") && !e.Url.StartsWith("about:blank"))
            {
                _webEmbedUrl = e.Url;
                _previewedAttachmentIconPath = await FaviconManager.GetFaviconAsync(e.Url);
            }
            StateHasChanged();
        }

        // Download progress tracking for attachments
        private bool _isDownloading;
        /// <summary>
        /// Percentage from the download bus, shown with no decimals in the progress view.
        /// </summary>
        private double _downloadProgressPercent;
        /// <summary>
        /// Set when an ExternalFile's location does not exist locally. Each new preview and each
        /// close clears it.
        /// </summary>
        private bool _isMissingExternalFile;

        /// <summary>
        /// Acts only on events for the current Attachment's id. The re-render goes through
        /// InvokeAsync and is not awaited, and the handler returns a completed task.
        /// </summary>
        private Task OnDownloadProgress(AttachmentProgressEventArgs args)
        {
            if (Attachment != null && args.AttachmentId == Attachment.Id)
            {
                _isDownloading = args.IsInProgress;
                _downloadProgressPercent = args.ProgressPercent;
                _ = InvokeAsync(StateHasChanged);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// On Deku, creates an attachment helper for the user and starts its action on the
        /// attachment before the file is streamed. On other platforms it returns at once.
        /// </summary>
        private async Task EnsureAttachmentDownloadedAsync(Attachment attachment)
        {
            if (!BackendPlatformInfo.IsDeku)
                return;

            var attachmentHelper = await ServiceProvider
                .GetRequiredService<WelreLio.Client.LightSyncedBrainAttachmentHelper.Factory>()
                .CreateAsync(ClientInfo.UserId, null);

            await attachmentHelper.BeginTakeActionOnAttachmentAsync(attachment, null, false);
        }

        /// <summary>
        /// Builds the streaming /file-display URL for an attachment, making sure
        /// file-backed attachments are downloaded first when requested.
        /// </summary>
        private async Task<string> GetFileDisplayUrlAsync(Attachment attachment, bool ensureDownloaded = true)
        {
            // Only InternalFile, Icon, MarkdownImage, DynamicWallpaperImage and SubFile are
            // downloaded first; ExternalFile and other types go straight to the URL. The result
            // has the form {ResourcePrefix}/file-display/{requestId}.
            if (ensureDownloaded &&
                (attachment.Type == AttachmentType.InternalFile || attachment.Type == AttachmentType.Icon ||
                 attachment.Type == AttachmentType.MarkdownImage || attachment.Type == AttachmentType.DynamicWallpaperImage ||
                 attachment.Type == AttachmentType.SubFile))
            {
                await EnsureAttachmentDownloadedAsync(attachment);
            }

            var requestId = FileDownloadManager.GetFileRequestId(
                ClientInfo.ClientId,
                attachment,
                ClientInfo.UserId);

            return $"{VC.ResourcePrefix}/file-display/{requestId}";
        }

        /// <summary>
        /// Readable type name for the details panel. A null attachment or an unlisted value gives
        /// "Unknown".
        /// </summary>
        private string GetAttachmentTypeString(Attachment attachment)
        {
            if (attachment == null)
                return "Unknown";

            return attachment.Type switch
            {
                AttachmentType.Unknown => "Unknown",
                AttachmentType.InternalFile => "Internal File",
                AttachmentType.ExternalFile => "External File",
                AttachmentType.ExternalUrl => "External URL",
                AttachmentType.NotesV9 => "Notes (HTML)",
                AttachmentType.Icon => "Icon",
                AttachmentType.NotesAsset => "Notes Asset",
                AttachmentType.InternalDirectory => "Internal Directory",
                AttachmentType.ExternalDirectory => "External Directory",
                AttachmentType.SubFile => "Sub File",
                AttachmentType.SubDirectory => "Sub Directory",
                AttachmentType.SavedReport => "Saved Report",
                AttachmentType.MarkdownImage => "Markdown Image",
                AttachmentType.DynamicWallpaperImage => "Dynamic Wallpaper Image",
                AttachmentType.VulcanSavedReport => "Vulcan Saved Report",
                AttachmentType.HiddenAttachmentsText => "Hidden Attachments Text",
                AttachmentType.CalendarEvents => "Calendar Events",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Only InternalFile, ExternalFile and SubFile can be markdown, and only when the location
        /// ends in ".md" in any letter case. For example "notes.MD" counts, while a null location
        /// does not.
        /// </summary>
        private static bool IsMarkdownAttachment(Attachment attachment)
        {
            if (attachment == null) return false;

            var type = attachment.Type;
            if (type == AttachmentType.InternalFile || type == AttachmentType.ExternalFile || type == AttachmentType.SubFile)
            {
                var location = attachment.Location ?? string.Empty;
                return location.EndsWith(".md", StringComparison.InvariantCultureIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// The location is checked first, so an attachment of any type with an image-like location
        /// counts. Icon, MarkdownImage and DynamicWallpaperImage count even without one.
        /// </summary>
        private static bool IsImageAttachment(Attachment attachment)
        {
            if (attachment == null)
                return false;

            // Check URL/Location extension first
            if (!string.IsNullOrEmpty(attachment.Location) && WelreLio.Core.AttachmentPreviewHelper.UrlOrPathLooksLikeImage(attachment.Location))
                return true;

            // Check attachment type
            return attachment.Type == AttachmentType.Icon ||
                   attachment.Type == AttachmentType.MarkdownImage ||
                   attachment.Type == AttachmentType.DynamicWallpaperImage;
        }

        private string GetByteSizeString(long? size)
        {
            // Null gives "Unknown Size"; otherwise the unit base follows the platform test below.
            if (!size.HasValue)
                return "Unknown Size";

            long bytes = size.Value;

            // Deku on Windows uses 1024-based units; everything else uses 1000-based units
            if (BackendPlatformInfo.IsDeku && BackendPlatformInfo.IsWindows)
            {
                return CoreUtilities.GetByteSizeString1024(bytes);
            }
            else
            {
                return CoreUtilities.GetByteSizeString1000(bytes);
            }
        }

        /// <summary>
        /// A value not marked UTC, including a Local one, is relabelled as UTC without shifting,
        /// then converted to local time and formatted with the current culture's "G" pattern.
        /// Example: an Unspecified 12:00 is read as 12:00 UTC and shown as 14:00 on a machine two
        /// hours ahead.
        /// </summary>
        private string FormatDateTime(DateTime? dateTime)
        {
            if (!dateTime.HasValue)
                return "Unknown";

            DateTime utcDateTime;
            if (dateTime.Value.Kind == DateTimeKind.Utc)
            {
                utcDateTime = dateTime.Value;
            }
            else
            {
                utcDateTime = DateTime.SpecifyKind(dateTime.Value, DateTimeKind.Utc);
            }

            var localDateTime = utcDateTime.ToLocalTime();
            return localDateTime.ToString("G");
        }

        /// <summary>
        /// Prefers the favicon path when one is set. Otherwise it asks AttachmentControl for the
        /// attachment's image icon.
        /// </summary>
        private string AttachmentDetailsIconPath
        {
            get
            {
                if (string.IsNullOrEmpty(_previewedAttachmentIconPath))
                {
                    return VulcanShared.Controls.AttachmentControl.GetImageIconPath(Attachment, ImageRequestManager, BrainContext, BrainFilePathResolverFactory, ClientInfo, VC);
                }
                return _previewedAttachmentIconPath;
            }
        }

        private bool IsPreviousAttachmentDisabled
        {
            get
            {
                // Previous and Next share this logic because navigation wraps: with two or more
                // items and the previewed one in the list, a step in either direction always has a
                // target.
                if (_thoughtAttachments == null || _thoughtAttachments.Count <= 1 || _previewedAttachment == null)
                    return true;
                return GetAttachmentIndex(_previewedAttachment.Id) < 0;
            }
        }

        private bool IsNextAttachmentDisabled
        {
            get
            {
                if (_thoughtAttachments == null || _thoughtAttachments.Count <= 1 || _previewedAttachment == null)
                    return true;
                return GetAttachmentIndex(_previewedAttachment.Id) < 0;
            }
        }

        /// <summary>
        /// Example: index 1 in a list of 4 gives " (2/4)". A single item, no previewed attachment,
        /// or an id not in the list gives an empty string.
        /// </summary>
        private string AttachmentPositionIndicator
        {
            get
            {
                if (_thoughtAttachments == null || _thoughtAttachments.Count <= 1 || _previewedAttachment == null)
                    return "";

                var index = GetAttachmentIndex(_previewedAttachment.Id);
                if (index < 0)
                    return "";

                return $" ({index + 1}/{_thoughtAttachments.Count})";
            }
        }

        /// <summary>
        /// Ignores the command id and only hides the menu, through the reference captured during
        /// rendering.
        /// </summary>
        private Task HideAttachmentMoreActionsMenu(string commandId)
        {
            _attachmentMoreActionsMenuControl.HideMenu();
            return Task.CompletedTask;
        }

        /// <summary>
        /// InteractionManager is initialised with the attachment before the menu data is requested,
        /// so the menu is built for that attachment. The previous menu data is disposed before the
        /// new one replaces it.
        /// </summary>
        private void UpdateAttachmentMoreActionsMenuData(Attachment attachment)
        {
            InteractionManager.Initialize(
                InteractionContext, null, null, null, attachment);
            _attachmentMoreActionsMenuData?.Dispose();
            _attachmentMoreActionsMenuData = VulcanCommandManager.GetMenuData("AttachmentPreviewMoreActionsMenu", InteractionManager);
        }

        /// <summary>
        /// Saves the text editor before anything is detached. It then unsubscribes from the
        /// interaction context, the download bus and the web renderer, disposes the renderer and
        /// the menu data, and removes the horizontal-scroll block added on the first render.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await SaveTextEditorIfDirtyAsync();
            _isShowingAttachmentDetails = false;

            if (InteractionContext != null)
            {
                InteractionContext.DataEvicted -= OnInteractionContextDataEvictedAsync;
            }
            LocalAttachmentStateEventBus.OnAttachmentDownloadProgress -= OnDownloadProgress;
            if (_webEmbedRenderer != null)
            {
                _webEmbedRenderer.OnNavigatingEvent -= WebEmbedNavigating;
                _webEmbedRenderer.OnNavigatedEvent -= WebEmbedNavigated;
                _webEmbedRenderer.Dispose();
            }
            _attachmentMoreActionsMenuData?.Dispose();

            VenusJS.VenusUtilsInvokeVoidAsync("removePreventHorizontalScroll", "contentAreaInner");
        }

        /// <summary>
        /// Ignores evictions when nothing is previewed, when the event or its Evictor is null, or
        /// when the evictor belongs to another brain. Otherwise it snapshots the current id, index
        /// and list and re-renders. The switch itself happens in OnParametersSetAsync once a new
        /// list arrives.
        /// </summary>
        private async Task OnInteractionContextDataEvictedAsync(object sender, DataChangedEventArgs e)
        {
            if (_previewedAttachment == null || e?.Evictor == null) return;
            if (e.Evictor.BrainId != BrainContext.BrainId) return;

            _attachmentIdBeforeUpdate = _previewedAttachment.Id;
            _attachmentIndexBeforeUpdate = GetAttachmentIndex(_previewedAttachment.Id);
            _attachmentListBeforeUpdate = _thoughtAttachments;
            _isEvictionRefreshPending = true;

            await InvokeAsync(StateHasChanged);
        }
    }
}
