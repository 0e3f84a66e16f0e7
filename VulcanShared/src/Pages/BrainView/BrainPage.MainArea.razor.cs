/*
 * Builds the page's main area directly with RenderTreeBuilder calls. A shared page gets a single
 * content area with editing, navigation and plex reversal switched off. Otherwise a Splitter puts
 * the navigation view chosen by NavigationType in its first pane and, for non-phone sessions, the
 * content area in its second; phone sessions instead get the content area as a full-size overlay
 * placed after the splitter, shown or hidden through inline style. In any one render at most one
 * ContentArea exists, and whichever is rendered stores its reference in the shared contentArea
 * field that EntityIconNameAndLabel reads. Splitter events flow back into this page's handlers,
 * and a change to TopToolbarHeight re-runs plex sizing.
 */
using Keza.View;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using System.Collections.Concurrent;
using WelreLio.Client;
using WelreLio.Cloud.UserManagement;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Core;
using WelreLio.Core.Model;
using Venus;
using Venus.Controls;
using VulcanShared.Controls;
using VulcanShared.Model;
using Attachment = WelreLio.Core.Model.Attachment;

namespace VulcanShared.Pages.BrainView;

public partial class BrainPage : VenusComponentBase
{
    /// <summary>
    /// Yields null until a ContentArea has rendered and had its reference captured, and also while
    /// that area has no PropertiesDisplay, so callers must handle null even after the page has
    /// loaded.
    /// </summary>
    private EntityIconNameAndLabel? EntityIconNameAndLabel => contentArea?.PropertiesDisplay?.EntityIconNameAndLabel;

    private int PlexFontScalePercent => BrainSettings.PlexFontScalePercent;

    /// <summary>
    /// Recomputed on every read from the current scale percent and the IsNarrowSideBySide flag, so
    /// a change to either is picked up on the next render without any cached value to reset.
    /// </summary>
    public int PlexThoughtFontSize => BrainSettings.GetResponsivePlexFontPercent(
        PlexFontScalePercent,
        IsNarrowSideBySide);

    public int TopToolbarHeight
    {
        get => topToolbarHeight;
        set
        {
            // The equality check keeps SetPlexSizeAndLocation from running again when the same
            // height is reported twice; only a real change repositions the plex.
            if (topToolbarHeight != value)
            {
                topToolbarHeight = value;
                SetPlexSizeAndLocation();
            }
        }
    }

    public EventHandler? UpdateToolbars { get; set; }

    private string PageTitle { get; set; } = null!;

    /// <summary>
    /// This is true for both the new-note page and welrelio-box page.
    /// </summary>
    private bool IsBrainPageWrapper => _isNewNotePage || _isBrainBoxPage;

    /// <summary>
    /// Sequence numbers are fixed constants and distinct within each builder, because Blazor's diff
    /// matches frames by sequence; renumbering them or making them depend on runtime values would
    /// make it rebuild subtrees instead of updating them.
    /// </summary>
    private RenderFragment PlexAndContentAreaFragment => __builder =>
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", "plex-and-content-area");
        __builder.AddAttribute(2, "class", "w-full h-full relative");

        // Shared pages skip the Splitter and every navigation view, so no plex, cards, canvas or
        // tree component is ever created in this branch.
        if (ClientInfo.IsSharedPage)
        {
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "id", "content-area-container");
            __builder.AddAttribute(5, "class", "relative flex flex-row flex-grow min-h-0 min-w-0 h-full");

            // With no ContentEntityContext the container div is still emitted but stays empty,
            // which keeps the element with the content-area-container id present for styling.
            if (ContentEntityContext != null)
            {
                __builder.OpenComponent<ContentArea>(6);
                __builder.AddComponentParameter(7, "NavLocation", NavLocation);
                // Reversal, maximizing, navigation, editing and hover preview are pinned to false
                // here, unlike the splitter branches, which pass the page's live values for them.
                __builder.AddComponentParameter(8, "ReversePlexContent", false);
                __builder.AddComponentParameter(9, "IsPlexMaximized", false);
                __builder.AddComponentParameter(10, "ContentAreaLocationStyle", _contentAreaLocationStyle);
                __builder.AddComponentParameter(11, "ShowNav", false);
                __builder.AddComponentParameter(12, "IsPreviewingAttachment", _isPreviewingAttachment);
                __builder.AddComponentParameter(13, "PreviewedAttachment", _previewedAttachment);
                __builder.AddComponentParameter(14, "PreviewUrl", _previewedUrl);
                __builder.AddComponentParameter(15, "PreviewTextContent", _previewedTextContent);
                __builder.AddComponentParameter(16, "PreviewTextName", _previewedTextName);
                __builder.AddComponentParameter(17, "OnSaveTextContent", EventCallback.Factory.Create<string>(this, SaveNoteFromTextEditor));
                __builder.AddComponentParameter(18, "BrainContext", BrainContext);
                __builder.AddComponentParameter(19, "OnCloseAttachmentPreview", new Func<Task>(CloseContentAreaAttachmentPreviewAsync));
                __builder.AddComponentParameter(20, "ClientInfo", ClientInfo);
                __builder.AddComponentParameter(21, "IsEditing", false);
                __builder.AddComponentParameter(22, "BrainId", BrainId);
                __builder.AddComponentParameter(23, "EntityContext", ContentEntityContext);
                __builder.AddComponentParameter(24, "ContentAreaTheme", ContentAreaTheme);
                __builder.AddComponentParameter(25, "ContentAreaInnerHeightClasses", ContentAreaInnerHeightClasses);
                __builder.AddComponentParameter(26, "ContentAreaInnerWidthAndPlacementClasses", ContentAreaInnerWidthAndPlacementClasses);
                __builder.AddComponentParameter(27, "VenusSession", VenusSession);
                __builder.AddComponentParameter(28, "IsPlexContentReversed", false);
                __builder.AddComponentParameter(29, "IsShowingHoverOrKeyboardNavPreview", false);
                // The key is the same in all three ContentArea branches; the branches exclude one
                // another, so the key never appears twice among siblings in one render.
                __builder.SetKey("contentArea");
                // Each render that includes this component overwrites contentArea, so the field
                // always points at whichever ContentArea was rendered most recently.
                __builder.AddComponentReferenceCapture(30, value => contentArea = (ContentArea)value);
                __builder.CloseComponent();
            }

            __builder.CloseElement();
        }
        else
        {
            __builder.OpenComponent<Splitter>(31);
            __builder.AddComponentParameter(32, "Orientation", PlexOrientation);
            __builder.AddComponentParameter(33, "Position", PlexPosition);
            // ForcePosition is paired with ForcePositionChanged below: the Splitter reports the
            // flag back and the lambda stores it, so the page learns whether the forced position
            // is still pending.
            __builder.AddComponentParameter(34, "ForcePosition", _forceNextPlexPosition);
            __builder.AddComponentParameter(35, "ForcePositionChanged", EventCallback.Factory.Create<bool>(this, v => _forceNextPlexPosition = v));
            // Maximize and restore buttons are hidden for phone users, who see the content as an
            // overlay rather than as a resizable second pane.
            __builder.AddComponentParameter(36, "ShowMaximizeAndRestoreButtons", !VenusSession.IsPhoneUser);
            __builder.AddComponentParameter(37, "PositionChanged", EventCallback.Factory.Create<double>(this, HandleSplitterPositionChanged));
            __builder.AddComponentParameter(38, "AllowMaximize", Splitter.AllowMaximizeMode.Both);
            __builder.AddComponentParameter(39, "Flip", PlexFlip);
            __builder.AddComponentParameter(40, "FlipChanged", EventCallback.Factory.Create<bool>(this, HandleSplitterFlipChanged));
            __builder.AddComponentParameter(41, "Maximized", SplitterMaximizedPane);
            __builder.AddComponentParameter(42, "MaximizedChanged", EventCallback.Factory.Create<Splitter.MaximizedPane>(this, HandleMainSplitterMaximizedChanged));
            // Minimum pane sizes handed to the Splitter: 320 px for the navigation pane and 160 px
            // for the content pane.
            __builder.AddComponentParameter(43, "MinFirstSizePx", 320d);
            __builder.AddComponentParameter(44, "MinSecondSizePx", 160d);
            __builder.AddComponentParameter(45, "TransparentBar", true);
            __builder.AddComponentParameter(46, "OnDragEnd", EventCallback.Factory.Create(this, HandleSplitterDragEnd));
            __builder.AddComponentParameter(47, "EffectiveOrientationChanged", EventCallback.Factory.Create<Splitter.SplitterOrientation>(this, HandleSplitterOrientationChanged));

            // The first pane holds the navigation view; which component appears depends only on
            // NavigationType at render time.
            __builder.AddAttribute(48, "First", (RenderFragment)(firstBuilder =>
            {
                firstBuilder.OpenElement(49, "div");
                firstBuilder.AddAttribute(50, "id", "plexContainer");
                firstBuilder.AddAttribute(51, "tabindex", "-1");
                // GetClassFromLayout is appended after a space, so it must return plain class
                // names; an empty result leaves only the base classes.
                firstBuilder.AddAttribute(52, "class", "h-full overflow-hidden " + GetClassFromLayout());
                // tabindex -1 makes the container focusable from script without putting it in the
                // tab order, and the captured reference gives later code the element to focus or
                // measure.
                firstBuilder.AddElementReferenceCapture(53, reference => _plexContainerReference = reference);

                // Only Plex mode adds extra siblings: the context menu, the helper and the
                // optional pins and past-thoughts lists. A NavigationType matching none of the
                // four branches leaves the container empty.
                if (NavigationType == NavigationType.Plex)
                {
                    firstBuilder.OpenComponent<PlexContextMenuControl>(54);
                    firstBuilder.AddComponentReferenceCapture(55, value => PlexContextMenuControl = (PlexContextMenuControl)value);
                    firstBuilder.CloseComponent();

                    firstBuilder.OpenComponent<PlexControl>(56);
                    firstBuilder.AddComponentParameter(57, "IsBackimatorEnabled", BrainSettings.Backimator);
                    // The lambda passes this page as the sender; the null-conditional call does
                    // nothing when no handler is attached to OnPlexRenderComplete.
                    firstBuilder.AddComponentParameter(58, "OnPlexRenderComplete", new Action(() => OnPlexRenderComplete?.Invoke(this)));
                    firstBuilder.AddComponentReferenceCapture(59, value => PlexControl = (PlexControl)value);
                    firstBuilder.CloseComponent();

                    firstBuilder.OpenComponent<PlexControlHelper>(60);
                    firstBuilder.AddComponentReferenceCapture(61, value => PlexControlHelper = (PlexControlHelper)value);
                    firstBuilder.CloseComponent();

                    if (BrainSettings.ShowPinsList)
                    {
                        firstBuilder.OpenComponent<PinsListControl>(62);
                        firstBuilder.AddComponentParameter(63, "BrainId", BrainId);
                        firstBuilder.AddComponentParameter(64, "PinnedThoughts", _pinnedThoughts);
                        // GetSelectedThoughts is called during rendering, once for each list that
                        // is shown, so its count reflects the selection at the time of this
                        // render; any selection at all marks the selection panel as visible.
                        firstBuilder.AddComponentParameter(65, "IsSelectionPanelVisible", GetSelectedThoughts().Count > 0);
                        firstBuilder.AddComponentParameter(66, "BrainSettings", BrainSettings);
                        firstBuilder.AddComponentParameter(67, "Class", "pr-[28px]");
                        firstBuilder.CloseComponent();
                    }

                    if (BrainSettings.ShowPastThoughtsList)
                    {
                        firstBuilder.OpenComponent<PastThoughtsListControl>(68);
                        firstBuilder.AddComponentParameter(69, "BrainId", BrainId);
                        firstBuilder.AddComponentParameter(70, "PastThoughts", _pastThoughts);
                        firstBuilder.AddComponentParameter(71, "IsSelectionPanelVisible", GetSelectedThoughts().Count > 0);
                        firstBuilder.AddComponentParameter(72, "BrainSettings", BrainSettings);
                        firstBuilder.CloseComponent();
                    }
                }
                else if (NavigationType == NavigationType.Cards)
                {
                    firstBuilder.OpenComponent<CardsView>(73);
                    firstBuilder.AddComponentReferenceCapture(74, value => CardsView = (CardsView)value);
                    firstBuilder.CloseComponent();
                }
                else if (NavigationType == NavigationType.Canvas)
                {
                    // No reference is captured for CanvasView, unlike the cards and tree views, so
                    // no field on this page ever refers to it.
                    firstBuilder.OpenComponent<CanvasView>(75);
                    firstBuilder.CloseComponent();
                }
                else if (NavigationType == NavigationType.Tree)
                {
                    firstBuilder.OpenComponent<TreeView>(76);
                    firstBuilder.AddComponentReferenceCapture(77, value => TreeView = (TreeView)value);
                    firstBuilder.CloseComponent();
                }

                firstBuilder.CloseElement();
            }));

            // On phones this pane renders nothing at all; the content area is drawn instead as an
            // overlay after the Splitter closes.
            __builder.AddAttribute(78, "Second", (RenderFragment)(secondBuilder =>
            {
                if (!VenusSession.IsPhoneUser)
                {
                    secondBuilder.OpenElement(79, "div");
                    secondBuilder.AddAttribute(80, "id", "content-area-container");
                    secondBuilder.AddAttribute(81, "class", "flex flex-row flex-grow min-h-0 min-w-0 h-full");

                    if (ContentEntityContext != null)
                    {
                        secondBuilder.OpenComponent<ContentArea>(82);
                        secondBuilder.AddComponentParameter(83, "NavLocation", NavLocation);
                        // Reversal is passed twice, as ReversePlexContent and
                        // IsPlexContentReversed, both taken from PlexFlip, so flipping the
                        // splitter updates both parameters together.
                        secondBuilder.AddComponentParameter(84, "ReversePlexContent", PlexFlip);
                        secondBuilder.AddComponentParameter(85, "IsPlexMaximized", IsPlexMaximized);
                        secondBuilder.AddComponentParameter(86, "ContentAreaLocationStyle", _contentAreaLocationStyle);
                        secondBuilder.AddComponentParameter(87, "ShowNav", ShowNav);
                        secondBuilder.AddComponentParameter(88, "IsPreviewingAttachment", _isPreviewingAttachment);
                        secondBuilder.AddComponentParameter(89, "PreviewedAttachment", _previewedAttachment);
                        secondBuilder.AddComponentParameter(90, "PreviewUrl", _previewedUrl);
                        secondBuilder.AddComponentParameter(91, "PreviewTextContent", _previewedTextContent);
                        secondBuilder.AddComponentParameter(92, "PreviewTextName", _previewedTextName);
                        secondBuilder.AddComponentParameter(93, "OnSaveTextContent", EventCallback.Factory.Create<string>(this, SaveNoteFromTextEditor));
                        secondBuilder.AddComponentParameter(94, "BrainContext", BrainContext);
                        secondBuilder.AddComponentParameter(95, "OnCloseAttachmentPreview", new Func<Task>(CloseContentAreaAttachmentPreviewAsync));
                        secondBuilder.AddComponentParameter(96, "ClientInfo", ClientInfo);
                        secondBuilder.AddComponentParameter(97, "IsEditing", IsEditing);
                        secondBuilder.AddComponentParameter(98, "BrainId", BrainId);
                        secondBuilder.AddComponentParameter(99, "EntityContext", ContentEntityContext);
                        secondBuilder.AddComponentParameter(100, "ContentAreaTheme", ContentAreaTheme);
                        secondBuilder.AddComponentParameter(101, "ContentAreaInnerHeightClasses", ContentAreaInnerHeightClasses);
                        secondBuilder.AddComponentParameter(102, "ContentAreaInnerWidthAndPlacementClasses", ContentAreaInnerWidthAndPlacementClasses);
                        secondBuilder.AddComponentParameter(103, "VenusSession", VenusSession);
                        secondBuilder.AddComponentParameter(104, "IsPlexContentReversed", PlexFlip);
                        secondBuilder.AddComponentParameter(105, "IsShowingHoverOrKeyboardNavPreview", IsShowingHoverOrKeyboardNavPreview);
                        // Double-click handling is wired only in the splitter layouts, since the
                        // shared-page branch has no splitter for it to act on.
                        secondBuilder.AddComponentParameter(106, "OnSplitterDoubleClick", EventCallback.Factory.Create(this, OnPlexSplitterDoubleClickAsync));
                        secondBuilder.SetKey("contentArea");
                        secondBuilder.AddComponentReferenceCapture(107, value => contentArea = (ContentArea)value);
                        secondBuilder.CloseComponent();
                    }

                    secondBuilder.CloseElement();
                }
            }));

            __builder.CloseComponent();

            // The overlay comes after the Splitter in document order and uses absolute inset-0
            // with z-10, so it covers the whole plex area when it is visible.
            if (VenusSession.IsPhoneUser)
            {
                __builder.OpenElement(108, "div");
                __builder.AddAttribute(109, "id", "content-area-container");
                __builder.AddAttribute(110, "class", "absolute inset-0 z-10 flex flex-row min-h-0 min-w-0 h-full " + _phoneSlideClass);
                // In any view mode other than Content the overlay is shifted down by its own full
                // height and stops taking pointer events, so taps reach the plex beneath;
                // _phoneSlideClass supplies further classes for that movement.
                __builder.AddAttribute(111, "style", ViewMode == ContentViewMode.Content ? "" : "transform: translateY(100%); pointer-events: none;");

                if (ContentEntityContext != null)
                {
                    __builder.OpenComponent<ContentArea>(112);
                    __builder.AddComponentParameter(113, "NavLocation", NavLocation);
                    __builder.AddComponentParameter(114, "ReversePlexContent", PlexFlip);
                    __builder.AddComponentParameter(115, "IsPlexMaximized", IsPlexMaximized);
                    __builder.AddComponentParameter(116, "ContentAreaLocationStyle", _contentAreaLocationStyle);
                    __builder.AddComponentParameter(117, "ShowNav", ShowNav);
                    __builder.AddComponentParameter(118, "IsPreviewingAttachment", _isPreviewingAttachment);
                    __builder.AddComponentParameter(119, "PreviewedAttachment", _previewedAttachment);
                    __builder.AddComponentParameter(120, "PreviewUrl", _previewedUrl);
                    __builder.AddComponentParameter(121, "PreviewTextContent", _previewedTextContent);
                    __builder.AddComponentParameter(122, "PreviewTextName", _previewedTextName);
                    __builder.AddComponentParameter(123, "OnSaveTextContent", EventCallback.Factory.Create<string>(this, SaveNoteFromTextEditor));
                    __builder.AddComponentParameter(124, "BrainContext", BrainContext);
                    __builder.AddComponentParameter(125, "OnCloseAttachmentPreview", new Func<Task>(CloseContentAreaAttachmentPreviewAsync));
                    __builder.AddComponentParameter(126, "ClientInfo", ClientInfo);
                    __builder.AddComponentParameter(127, "IsEditing", IsEditing);
                    __builder.AddComponentParameter(128, "BrainId", BrainId);
                    __builder.AddComponentParameter(129, "EntityContext", ContentEntityContext);
                    __builder.AddComponentParameter(130, "ContentAreaTheme", ContentAreaTheme);
                    __builder.AddComponentParameter(131, "ContentAreaInnerHeightClasses", ContentAreaInnerHeightClasses);
                    __builder.AddComponentParameter(132, "ContentAreaInnerWidthAndPlacementClasses", ContentAreaInnerWidthAndPlacementClasses);
                    __builder.AddComponentParameter(133, "VenusSession", VenusSession);
                    __builder.AddComponentParameter(134, "IsPlexContentReversed", PlexFlip);
                    __builder.AddComponentParameter(135, "IsShowingHoverOrKeyboardNavPreview", IsShowingHoverOrKeyboardNavPreview);
                    // The phone overlay receives the same live values as the desktop second pane,
                    // so phone and desktop content areas behave alike apart from where they are
                    // placed.
                    __builder.AddComponentParameter(136, "OnSplitterDoubleClick", EventCallback.Factory.Create(this, OnPlexSplitterDoubleClickAsync));
                    __builder.SetKey("contentArea");
                    __builder.AddComponentReferenceCapture(137, value => contentArea = (ContentArea)value);
                    __builder.CloseComponent();
                }

                __builder.CloseElement();
            }
        }

        // Closes the outer plex-and-content-area div; every branch above must close exactly what
        // it opened, or the builder's frames become unbalanced.
        __builder.CloseElement();
    };
}
