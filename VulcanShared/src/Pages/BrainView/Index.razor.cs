/*
 * Builds the whole render tree of the brain page by hand, choosing what to show from the page's
 * load and error flags. A splash screen always comes first. If there is no brain context or
 * thought id, only an error or empty page is drawn and the method stops. Otherwise it draws the
 * page title, then a spinner during prerendering, or else a style block built from the brain's
 * colour and font settings. After that it cascades the page itself to a tree that is either a
 * wrapper page (new note or brain box) or the main view. The main view holds the toolbar, the plex
 * and content area with a tools panel, the sidebars, the presentation search popover and the
 * dialog hosts. Reference captures store child components in fields and properties that other
 * parts of the class read once a render has run.
 */
using VulcanShared.Model.Orion;
using System;
using Keza.View;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.JSInterop;
using System.Text.Json;
using WelreLio.Client;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Core;
using WelreLio.Core.DataExchange;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Search;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using VulcanShared.Controls;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Controls.Toolbars;
using VulcanShared.Model;
using static WelreLio.Core.Model.Link;
using static WelreLio.Core.Model.Thought;

namespace VulcanShared.Pages.BrainView {
    public partial class BrainPage : VenusComponentBase, IAsyncDisposable, IPageContext, IInteractionContext {

        /// <summary>
        /// Sequence numbers are literal, and each must stay unique and tied to its position in the
        /// source, because the renderer diffs frames by sequence. Gaps in the numbering are
        /// harmless, but reusing a number in another branch would confuse the diff.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder) {
            // On the Vulcan backend the logo splash stays in the tree until two loads have
            // completed. It is visible only while none has. With a count of 0 it is visible, with
            // 1 it is rendered hidden, and from 2 on the other branch renders
            // BrainPageSplashScreen instead.
            if (BackendPlatformInfo.IsVulcan && _completedLoadCount < 2) {
                builder.OpenComponent<LogoSplashScreen>(0);
                builder.AddComponentParameter(1, "IsVisible", _completedLoadCount == 0);
                builder.CloseComponent();
            }
            else {
                builder.OpenComponent<BrainPageSplashScreen>(2);
                builder.AddComponentParameter(3, "IsVisible", _showSplashScreen);
                // The captured reference is assigned only after this render is applied, so
                // _brainsListSplashScreen is null until the first render of this branch completes.
                builder.AddComponentReferenceCapture(4, component => _brainsListSplashScreen = (BrainPageSplashScreen)component);
                builder.CloseComponent();
            }

            // Without a brain context or with an empty thought id, only a bare page container is
            // rendered and the method returns. No title, styles, cascading value or dialog hosts
            // are produced in this state.
            if ( (_brainContext is null) || (_thoughtId == Guid.Empty) ) {
                builder.OpenComponent<PageContainer>(5);
                builder.AddComponentParameter(6, "AlertClientId", _alertClientId);
                // The flags are tested in a fixed order: not synced, access denied, brain
                // unavailable, invalid id. Only the first true one is shown. If none is set, the
                // container gets an empty page fragment.
                builder.AddComponentParameter(7, "PageFragment", (RenderFragment)(fragment => {
                    if (_sharedThoughtNotSynced) {
                        fragment.OpenElement(8, "div");
                        fragment.AddAttribute(9, "class", "flex flex-col items-center justify-center h-[calc(100vh-8rem)] p-8");
                        fragment.OpenElement(10, "div");
                        fragment.AddAttribute(11, "class", "flex flex-col items-center gap-6 max-w-md text-center");
                        fragment.AddMarkupContent(12, "<div class=\"text-6xl text-vapp-text-muted\"><i class=\"fas fa-cloud-arrow-up\"></i></div>");
                        fragment.OpenElement(13, "h1");
                        fragment.AddAttribute(14, "class", "text-2xl font-semibold text-vapp-text-primary");
                        fragment.AddContent(15, Localizer["SharedPage.NotSynced"]);
                        fragment.CloseElement();
                        fragment.OpenElement(17, "p");
                        fragment.AddAttribute(18, "class", "text-vapp-text-secondary");
                        fragment.AddContent(19, Localizer["SharedPage.NotSyncedMessage"]);
                        fragment.CloseElement();
                        fragment.CloseElement();
                        fragment.CloseElement();
                    }
                    else if (_accessDenied) {
                        fragment.OpenComponent<BrainAccessDeniedWidget>(20);
                        // The widget receives the login state and two callbacks. Login and go-home
                        // clicks are routed back to this page's handlers.
                        fragment.AddComponentParameter(21, "IsLoggedIn", InjectedClientInfo.IsLoggedIn);
                        fragment.AddComponentParameter(22, "OnLoginClicked", EventCallback.Factory.Create(this, HandleLoginFromAccessDenied));
                        fragment.AddComponentParameter(23, "OnGoHomeClicked", EventCallback.Factory.Create(this, HandleGoHome));
                        fragment.CloseComponent();
                    }
                    else if (_brainUnavailable) {
                        fragment.OpenComponent<BrainUnavailableWidget>(24);
                        fragment.AddComponentParameter(25, "OnTroubleshootClicked", EventCallback.Factory.Create(this, HandleBrainUnavailableTroubleshoot));
                        fragment.AddComponentParameter(26, "OnGoHomeClicked", EventCallback.Factory.Create(this, HandleGoHome));
                        fragment.CloseComponent();
                    }
                    else if (_invalidBrainId) {
                        fragment.OpenElement(27, "div");
                        fragment.AddAttribute(28, "class", "flex flex-col items-center justify-center h-[calc(100vh-8rem)] p-8");
                        fragment.OpenElement(29, "div");
                        fragment.AddAttribute(30, "class", "flex flex-col items-center gap-6 max-w-md text-center");
                        fragment.AddMarkupContent(31, "<div class=\"text-6xl text-vapp-text-muted\"><i class=\"fas fa-link-slash\"></i></div>");
                        fragment.OpenElement(32, "h1");
                        fragment.AddAttribute(33, "class", "text-2xl font-semibold text-vapp-text-primary");
                        fragment.AddContent(34, Localizer["BrainPage.InvalidBrainId"]);
                        fragment.CloseElement();
                        fragment.OpenElement(36, "p");
                        fragment.AddAttribute(37, "class", "text-vapp-text-secondary");
                        fragment.AddContent(38, Localizer["BrainPage.InvalidBrainIdMessage"]);
                        fragment.CloseElement();
                        fragment.OpenElement(40, "button");
                        fragment.AddAttribute(41, "class", "btn px-6 py-2 mt-4 w-40");
                        // The plain button wraps HandleGoHome in a mouse-event callback, so the
                        // click re-renders this component the same way the widgets' go-home
                        // callbacks do.
                        fragment.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleGoHome));
                        fragment.AddContent(43, Localizer["BrainAccessDenied.GoHome"]);
                        fragment.CloseElement();
                        fragment.CloseElement();
                        fragment.CloseElement();
                    }
                }));
                builder.CloseComponent();
                return;
            }

            // Welrelio PageContainers below pass DoNotSetPageTitle, so this is the title source
            // once a brain is loaded.
            builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(44);
            // Takes its text from the PageTitle property, which is re-read on every render.
            builder.AddComponentParameter(45, "ChildContent", (RenderFragment)(title => title.AddContent(46, PageTitle)));
            builder.CloseComponent();

            // While prerendering, only the title and a 40px spinner are emitted before returning.
            // The font link, style block, cascading tree and all reference captures wait for the
            // interactive render.
            if (HttpContextHelper.IsPrerendering) {
                // Minimal spinner for prerender
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "flex justify-center items-center p-8");
                builder.OpenComponent<Venus.Controls.Spinner>(49);
                builder.AddComponentParameter(50, "Size", "40px");
                builder.AddComponentParameter(51, "ContainerSize", "40px");
                builder.CloseComponent();
                builder.CloseElement();
                return;
            }

            // Every BrainSettings read below is guarded by this flag with a fallback value: weight
            // 400, or the colour "transparent".
            bool hasBrain = _brainContext is not null;

            // A font stylesheet is linked only when a font name is set. Spaces become '+' for the
            // query string, so "Open Sans" becomes "Open+Sans". Weights 100 to 900 are requested
            // in both upright and italic.
            if (hasBrain && !string.IsNullOrEmpty(BrainSettings.FontName)) {
                builder.OpenElement(52, "link");
                builder.AddAttribute(53, "rel", "stylesheet");
                builder.AddAttribute(54, "href", "https://fonts.googleapis.com/css?family=" + BrainSettings.FontName.Replace(" ", "+")
                    + ":100,200,300,400,500,600,700,800,900,100i,200i,300i,400i,500i,600i,700i,800i,900i&display=swap");
                builder.CloseElement();
            }

            // The CSS is written as raw markup chunks with the settings-derived values placed
            // between them as separate content frames. Editing a chunk must keep the surrounding
            // property syntax intact, such as the trailing ": " before each value and the ";"
            // after it.
            builder.OpenElement(55, "style");
            builder.AddMarkupContent(56,
                "\n    #plexContainer.plex-none {\n        contain: strict;\n    }" +
                "\n    @keyframes phone-slide-up {\n        from { transform: translateY(100%); }\n        to { transform: translateY(0); }\n    }" +
                "\n    @keyframes phone-slide-down {\n        from { transform: translateY(0); }\n        to { transform: translateY(100%); }\n    }" +
                "\n    .phone-slide-up {\n        animation: phone-slide-up 300ms ease-out both;\n    }" +
                "\n    .phone-slide-down {\n        animation: phone-slide-down 300ms ease-in both;\n    }" +
                "\n    .plex, .thought-control-wrap {\n        font-family: ");
            // The same font family and weight apply to both the plex and the thought controls.
            builder.AddContent(57, BuildPlexFontFamily());
            builder.AddMarkupContent(58, ";\n        font-weight: ");
            builder.AddContent(59, hasBrain ? BrainSettings.PlexFontWeight : 400);
            builder.AddMarkupContent(60, ";\n    }\n    .hovered-tht .thought-control {\n        border-color: ");
            // A hovered thought gets the full-opacity highlight outline. The @media (hover: hover)
            // rule below does the same only on devices that can hover, so touch devices do not
            // keep a sticky outline after a tap.
            builder.AddContent(61, hasBrain ? BrainSettings.Colors.ThoughtHighlightOutline.ToRgbString() : "transparent");
            builder.AddMarkupContent(62,
                " !important;\n    }\n    @media (hover: hover) {\n        .thought-control-wrap:hover .thought-control.cursor-pointer,\n" +
                "        .thought-control.cursor-pointer:hover {\n            border-color: ");
            builder.AddContent(63, hasBrain ? BrainSettings.Colors.ThoughtHighlightOutline.ToRgbString() : "transparent");
            builder.AddMarkupContent(64, " !important;\n        }\n    }\n    .thought-control-wrap.link-hovered .thought-control {\n        border-color: ");
            // Link-hovered and gate-hovered thoughts use the same outline colour at half alpha.
            // This makes them visibly weaker than a direct hover.
            builder.AddContent(65, hasBrain ? BrainSettings.Colors.ThoughtHighlightOutline.ToCssRgba(0.5) : "transparent");
            builder.AddMarkupContent(66, " !important;\n    }\n    .thought-control-wrap.gate-hovered .thought-control {\n        border-color: ");
            builder.AddContent(67, hasBrain ? BrainSettings.Colors.ThoughtHighlightOutline.ToCssRgba(0.5) : "transparent");
            builder.AddMarkupContent(68,
                " !important;\n    }" +
                "\n    .selection-rect-highlight {\n      /* marching ants overlay replaces solid highlight */\n    }" +
                "\n    .thought-selected {\n      /* marching ants overlay replaces solid highlight */\n    }" +
                "\n    @keyframes march {\n      to { stroke-dashoffset: -6; }\n    }" +
                "\n    .marching-ants-svg {\n      position: absolute;\n      top: 0;\n      left: 0;\n      pointer-events: none;\n      z-index: 10;\n    }" +
                "\n    .marching-ants-svg rect, .marching-ants-svg path {\n      fill: none;\n      stroke-width: 2;\n      stroke-dasharray: 2 4;\n" +
                "      stroke-opacity: 0.5;\n      animation: march 1s linear infinite;\n    }" +
                "\n    .link-label {\n        color: ");
            // Link labels are muted by default, with text at 0.5 alpha and background at 0.15.
            // When hovered or selected they rise to 1 and 0.5. Thought labels always use 1 and
            // 0.75.
            builder.AddContent(69, hasBrain ? BrainSettings.Colors.ThoughtText.ToCssRgba(0.5) : "transparent");
            builder.AddMarkupContent(70, ";\n        background-color: ");
            builder.AddContent(71, hasBrain ? BrainSettings.Colors.ThoughtBackground.ToCssRgba(0.15) : "transparent");
            builder.AddMarkupContent(72, ";\n        z-index: 6;\n    }\n    .link-label.link-hovered, .link-label.link-selected {\n        color: ");
            builder.AddContent(73, hasBrain ? BrainSettings.Colors.ThoughtText.ToCssRgba(1) : "transparent");
            builder.AddMarkupContent(74, ";\n        background-color: ");
            builder.AddContent(75, hasBrain ? BrainSettings.Colors.ThoughtBackground.ToCssRgba(0.5) : "transparent");
            builder.AddMarkupContent(76, ";\n    }\n    .thought-label {\n        color: ");
            builder.AddContent(77, hasBrain ? BrainSettings.Colors.ThoughtText.ToCssRgba(1) : "transparent");
            builder.AddMarkupContent(78, ";\n        background-color: ");
            builder.AddContent(79, hasBrain ? BrainSettings.Colors.ThoughtBackground.ToCssRgba(0.75) : "transparent");
            builder.AddMarkupContent(80, ";\n    }\n    .pending-action {\n        border-color: ");
            // Elements marked as a pending action take the active outline colour at full opacity.
            builder.AddContent(81, hasBrain ? BrainSettings.Colors.ThoughtActiveOutline.ToCssRgba(1) : "transparent");
            builder.AddMarkupContent(82, ";\n    }\n");
            builder.CloseElement();

            // The page cascades itself to every descendant. IsFixed means children never get
            // change notifications through this cascade, so they read the page's current state
            // whenever they render.
            builder.OpenComponent<CascadingValue<BrainPage>>(84);
            builder.AddComponentParameter(85, "Value", this);
            builder.AddComponentParameter(86, "IsFixed", true);
            builder.AddComponentParameter(87, "ChildContent", (RenderFragment)(content => {
                // Until the page is ready, the cascade renders nothing at all, not even the dialog
                // hosts. ActiveBrainDialogs and GeneralBrainDialogs therefore stay unset until
                // then.
                if (!IsReadyToRender) {
                    return;
                }

                // A wrapper page must be either the new-note page or the brain-box page. If
                // neither flag is set, rendering throws, because there is no fallback layout.
                if (IsBrainPageWrapper) {
                    if (_isNewNotePage) {
                        content.OpenComponent<PageContainer>(88);
                        content.AddComponentParameter(89, "AlertClientId", _alertClientId);
                        content.AddComponentParameter(90, "MaximizePage", true);
                        content.AddComponentParameter(91, "DoNotSetPageTitle", true);
                        content.AddComponentParameter(92, "AllowPageFragmentContainerOverflow", true);
                        content.AddComponentParameter(93, "OnNavigateToBrain", EventCallback.Factory.Create<NavigateToBrainEventArgs>(this, OnNavigateToBrain));
                        // The new-note page passes an empty toolbar fragment, so it shows no
                        // toolbar content.
                        content.AddComponentParameter(94, "ToolbarFragment", (RenderFragment)(toolbar => { }));
                        content.AddComponentParameter(95, "PageFragment", (RenderFragment)(page => {
                            page.OpenComponent<NewNoteControl>(96);
                            page.CloseComponent();
                        }));
                        // Both the new-note container and the main container store their reference
                        // in _pageContainer. The brain-box branch assigns nothing, so the field
                        // keeps whatever it held before.
                        content.AddComponentReferenceCapture(97, component => _pageContainer = (PageContainer)component);
                        content.CloseComponent();
                    }
                    else if (_isBrainBoxPage) {
                        content.OpenComponent<BrainBoxPage>(98);
                        content.AddComponentParameter(99, "OnNavigateToBrain", EventCallback.Factory.Create<NavigateToBrainEventArgs>(this, OnNavigateToBrain));
                        content.CloseComponent();
                    }
                    else {
                        throw new Exception($"Unexpected BrainPageWrapper type: _isNewNotePage: {_isNewNotePage}, _isBrainBoxPage: {_isBrainBoxPage}");
                    }
                }
                else {
                    // While wandering, a fully transparent overlay sits under the page container.
                    // A click on it calls ToggleWanderAsync.
                    if (_navState.IsWandering) {
                        content.OpenComponent<Venus.Controls.BackgroundOverlayControl>(100);
                        content.AddComponentParameter(101, "OnClickCallback", EventCallback.Factory.Create(this, ToggleWanderAsync));
                        content.AddComponentParameter(102, "IsFullyTransparent", true);
                        content.CloseComponent();
                    }

                    content.OpenComponent<PageContainer>(103);
                    content.AddComponentParameter(104, "AlertClientId", _alertClientId);
                    content.AddComponentParameter(105, "MaximizePage", true);
                    content.AddComponentParameter(106, "DoNotSetPageTitle", true);
                    // Unlike the new-note page, the main view does not let its page fragment
                    // overflow its container.
                    content.AddComponentParameter(107, "AllowPageFragmentContainerOverflow", false);
                    content.AddComponentParameter(108, "OnNavigateToBrain", EventCallback.Factory.Create<NavigateToBrainEventArgs>(this, OnNavigateToBrain));
                    content.AddComponentParameter(109, "ToolbarFragment", (RenderFragment)(toolbar => {
                        // The toolbar is built only when the page is ready and is neither a shared
                        // page nor in presentation mode. Otherwise _toolbarSection keeps its
                        // previous reference.
                        if (IsReadyToRender && !ClientInfo.IsSharedPage && !_isPresentationMode) {
                            toolbar.OpenComponent<ToolbarSection>(110);
                            toolbar.AddComponentReferenceCapture(111, component => _toolbarSection = (ToolbarSection)component);
                            toolbar.CloseComponent();
                        }
                    }));
                    content.AddComponentParameter(112, "PageFragment", (RenderFragment)(page => {
                        // The message-of-the-day banner is pinned bottom-right. The outer layer
                        // has pointer-events none and only the inner box accepts clicks, so the
                        // page underneath stays usable around the banner.
                        if (_globalMotdMessages.Count > 0) {
                            page.OpenElement(113, "div");
                            page.AddAttribute(114, "style", "position: absolute; bottom: 0; right: 0; z-index: 50; pointer-events: none; min-width: 400px; max-width: 700px;");
                            page.OpenElement(115, "div");
                            page.AddAttribute(116, "style", "pointer-events: auto;");
                            page.OpenComponent<MotdBannerControl>(117);
                            page.AddComponentParameter(118, "Messages", _globalMotdMessages);
                            page.AddComponentParameter(119, "OnDismiss", EventCallback.Factory.Create<string>(this, OnGlobalMotdDismissed));
                            page.CloseComponent();
                            page.CloseElement();
                            page.CloseElement();
                        }

                        page.OpenElement(120, "div");
                        page.AddAttribute(121, "id", "pageFragment");
                        page.AddAttribute(122, "style", _pageFragmentStyle);
                        // The class combines two choices: "relative" while the splash screen
                        // shows, and either "opacity-0" while a tab loads or a 75ms fade-in. For
                        // example, no splash and tab loading gives " opacity-0".
                        page.AddAttribute(123, "class", (_showSplashScreen ? "relative" : "") + " " + (_isTabLoading ? "opacity-0" : "transition-opacity ease-in duration-75"));
                        page.OpenElement(124, "div");
                        page.AddAttribute(125, "id", "main-content-container");
                        page.AddAttribute(126, "class", "flex flex-row w-full h-full");

                        // The layout is picked in this order: shared page or presentation mode,
                        // phone user, drawer mode, then the splitter. The first two show only the
                        // plex and content area, with no tools panel.
                        if (ClientInfo.IsSharedPage || _isPresentationMode) {
                            page.AddContent(127, PlexAndContentAreaFragment);
                        }
                        else if (VenusSession.IsPhoneUser) {
                            page.AddContent(128, PlexAndContentAreaFragment);
                        }
                        else if (IsToolsPanelInDrawerMode) {
                            // In drawer mode the plex fills the row. The tools panel slides in
                            // from the right over it. A semi-transparent backdrop is present only
                            // while the panel is shown, and a left or right click on it hides the
                            // panel.
                            page.OpenElement(129, "div");
                            page.AddAttribute(130, "class", "flex-1 relative h-full overflow-hidden min-w-0");
                            page.AddContent(131, PlexAndContentAreaFragment);
                            if (!_toolsPanelHidden) {
                                page.OpenElement(132, "div");
                                page.AddAttribute(133, "class", "absolute inset-0 z-30 bg-semitransparent dark:bg-semitransparentdark transition-opacity duration-300");
                                page.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetToolsPanelHidden(true)));
                                page.AddAttribute(135, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetToolsPanelHidden(true)));
                                page.CloseElement();
                            }
                            page.OpenElement(136, "div");
                            // The panel stays in the tree even when hidden and is only translated
                            // off-screen, so its state and the _brainToolsPanel reference survive
                            // showing and hiding.
                            page.AddAttribute(137, "class", "absolute top-0 right-0 bottom-0 z-40 transition-transform duration-300 ease-out shadow-2xl bg-vapp-surface-2 "
                                + (_toolsPanelHidden ? "translate-x-full" : "translate-x-0"));
                            page.AddAttribute(138, "style", "width: min(420px, 80%);");
                            // The tools panel is told through the named cascade "IsInContentArea"
                            // that it sits in the content area. The splitter branch sets the same
                            // value.
                            page.OpenComponent<CascadingValue<bool>>(139);
                            page.AddComponentParameter(140, "Name", "IsInContentArea");
                            page.AddComponentParameter(141, "Value", true);
                            page.AddComponentParameter(142, "IsFixed", true);
                            page.AddComponentParameter(143, "ChildContent", (RenderFragment)(panel => {
                                panel.OpenComponent<BrainToolsPanel>(144);
                                panel.AddComponentParameter(145, "CurrentBrainSettings", BrainSettings);
                                panel.AddComponentParameter(146, "ContentAreaTheme", ContentAreaTheme);
                                panel.AddComponentParameter(147, "BrainContext", BrainContext);
                                // The drawer and splitter branches both capture into
                                // _brainToolsPanel. Only one of them renders in a given pass, so
                                // the field points at whichever panel is current.
                                panel.AddComponentReferenceCapture(148, component => _brainToolsPanel = (BrainToolsPanel)component);
                                panel.CloseComponent();
                            }));
                            page.CloseComponent();
                            page.CloseElement();
                            page.CloseElement();
                        }
                        else {
                            // In the splitter layout the plex keeps at least 640px and the panel
                            // at least 530px. The position is two-way bound through
                            // PositionChanged, and only the second (tools) pane may be maximized.
                            page.OpenComponent<Venus.Controls.Splitter>(149);
                            page.AddComponentParameter(150, "Orientation", Venus.Controls.Splitter.SplitterOrientation.Horizontal);
                            page.AddComponentParameter(151, "AllowFlip", false);
                            page.AddComponentParameter(152, "MinFirstSizePx", 640d);
                            page.AddComponentParameter(153, "MinSecondSizePx", 530d);
                            page.AddComponentParameter(154, "TransparentBar", true);
                            page.AddComponentParameter(155, "Position", ToolsPanelPosition);
                            page.AddComponentParameter(156, "PositionChanged", EventCallback.Factory.Create<double>(this, HandleToolsPanelPositionChanged));
                            page.AddComponentParameter(157, "AllowMaximize", Venus.Controls.Splitter.AllowMaximizeMode.Second);
                            page.AddComponentParameter(158, "Maximized", ToolsSplitterMaximizedPane);
                            page.AddComponentParameter(159, "MaximizedChanged", EventCallback.Factory.Create<Venus.Controls.Splitter.MaximizedPane>(this, HandleToolsSplitterMaximizedChanged));
                            // The drag-end callback is wired separately from PositionChanged, so
                            // code that should run once per drag can go there instead of running
                            // on every position change.
                            page.AddComponentParameter(160, "OnDragEnd", EventCallback.Factory.Create(this, HandleToolsPanelDragEnd));
                            page.AddComponentParameter(161, "First", (RenderFragment)(first => first.AddContent(162, PlexAndContentAreaFragment)));
                            page.AddComponentParameter(163, "Second", (RenderFragment)(second => {
                                second.OpenComponent<CascadingValue<bool>>(164);
                                second.AddComponentParameter(165, "Name", "IsInContentArea");
                                second.AddComponentParameter(166, "Value", true);
                                second.AddComponentParameter(167, "IsFixed", true);
                                second.AddComponentParameter(168, "ChildContent", (RenderFragment)(panel => {
                                    panel.OpenComponent<BrainToolsPanel>(169);
                                    panel.AddComponentParameter(170, "CurrentBrainSettings", BrainSettings);
                                    panel.AddComponentParameter(171, "ContentAreaTheme", ContentAreaTheme);
                                    panel.AddComponentParameter(172, "BrainContext", BrainContext);
                                    panel.AddComponentReferenceCapture(173, component => _brainToolsPanel = (BrainToolsPanel)component);
                                    panel.CloseComponent();
                                }));
                                second.CloseComponent();
                            }));
                            page.CloseComponent();
                        }

                        // The right sidebar toolbar sits after the layout inside the row
                        // container. It is left out on shared pages and in presentation mode.
                        if (!ClientInfo.IsSharedPage && !_isPresentationMode) {
                            page.OpenComponent<RightSidebarToolbar>(174);
                            page.CloseComponent();
                        }
                        page.CloseElement();

                        // Phone users, except on shared pages, get the action bar below the main
                        // row. Presentation mode does not hide it. It reports editing whenever
                        // ViewMode is Content.
                        if (VenusSession.IsPhoneUser && !ClientInfo.IsSharedPage) {
                            page.OpenComponent<UserActionBar>(175);
                            page.AddComponentParameter(176, "IsEditingMobile", ViewMode == ContentViewMode.Content);
                            page.AddComponentParameter(177, "BrainContext", BrainContext);
                            page.CloseComponent();
                        }
                        page.CloseElement();
                    }));
                    content.AddComponentReferenceCapture(178, component => _pageContainer = (PageContainer)component);
                    content.CloseComponent();

                    // Rendered on every pass of this branch, so the popover and selector
                    // references are captured whenever welrelio view is shown.
                    content.OpenComponent<Venus.Controls.Popover>(179);
                    // The popover hosts the presentation thought search. A click on its background
                    // dismisses it, like the selector's own dismiss request.
                    content.AddComponentParameter(180, "OnBackgroundClick", EventCallback.Factory.Create(this, DismissPresentationSearch));
                    content.AddComponentParameter(181, "ChildContent", (RenderFragment)(popup => {
                        popup.OpenElement(182, "div");
                        popup.AddAttribute(183, "class", "popup-window p-1 w-[440px]");
                        popup.OpenComponent<ThoughtSelector>(184);
                        // The selector is limited to choosing an existing thought in this brain,
                        // excluding the active one, with no recents or pins. A chosen thought is
                        // passed to HandlePresentationSearchThoughtSelectedAsync.
                        popup.AddComponentParameter(185, "AllowCreation", false);
                        popup.AddComponentParameter(186, "AllowMultipleBrains", false);
                        popup.AddComponentParameter(187, "ExcludeActiveThought", true);
                        popup.AddComponentParameter(188, "ShowRecentsAndPins", false);
                        popup.AddComponentParameter(189, "OnThoughtSelected", EventCallback.Factory.Create<ThoughtSelectorResult>(this, HandlePresentationSearchThoughtSelectedAsync));
                        // OnDismissRequested is a plain Action rather than an EventCallback, so
                        // calling it does not by itself re-render this component.
                        popup.AddComponentParameter(190, "OnDismissRequested", (Action)DismissPresentationSearch);
                        popup.AddComponentReferenceCapture(191, component => _presentationSearchSelector = (ThoughtSelector)component);
                        popup.CloseComponent();
                        popup.CloseElement();
                    }));
                    content.AddComponentReferenceCapture(192, component => _presentationSearchPopover = (Venus.Controls.Popover)component);
                    content.CloseComponent();

                    // The floating AI chat dialog needs four conditions: AI enabled in
                    // configuration, the user setting explicitly true (missing client info or
                    // settings count as off), the Dialog display mode, and a non-phone user.
                    if (CoreConfiguration.EnableAi && InjectedClientInfo?.UserSettings?.IsAiEnabled == true
                                                    && AiChatDisplayMode == WelreLio.Core.Model.AiChatDisplayMode.Dialog
                                                    && !VenusSession.IsPhoneUser) {
                        content.OpenComponent<AiChatFloatingDialog>(193);
                        content.AddComponentParameter(194, "BrainContext", BrainContext);
                        content.CloseComponent();
                    }
                }

                // The dialog hosts are rendered for both wrapper pages and the main view. Their
                // references are stored in the ActiveBrainDialogs and GeneralBrainDialogs
                // properties for the rest of the page to use.
                content.OpenComponent<VulcanShared.Controls.Dialogs.ActiveBrainDialogs>(195);
                content.AddComponentReferenceCapture(196, component => ActiveBrainDialogs = (VulcanShared.Controls.Dialogs.ActiveBrainDialogs)component);
                content.CloseComponent();
                content.OpenComponent<VulcanShared.Controls.Dialogs.GeneralBrainDialogs>(198);
                // GeneralBrainDialogs acts on the current Brain and is given the page's
                // file-picker override handler.
                content.AddComponentParameter(199, "ActionBrain", Brain);
                content.AddComponentParameter(200, "OnFilePickerOverrideAsync", OnFilePickerOverrideAsync);
                content.AddComponentReferenceCapture(201, component => GeneralBrainDialogs = (VulcanShared.Controls.Dialogs.GeneralBrainDialogs)component);
                content.CloseComponent();
            }));
            // Closes the cascading value, which ends the tree for every path that got past the
            // early returns.
            builder.CloseComponent();
        }
    }
}
