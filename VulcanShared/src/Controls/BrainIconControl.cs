/*
 * Renders one brain as a clickable Blazor tile with a thumbnail and a name. When the cascaded page
 * is a BrainsListPage, the tile also shows favorite, status and visibility icons, and it shows a
 * menu icon whenever a context-menu callback is supplied. OnParametersSet refreshes the cached
 * favorite flag and the sharing command, and BuildRenderTree then reads that cached state. Plain
 * clicks go to OnClick, while right-clicks, long presses and the menu icon all pass through
 * ShowContextMenuAsync. The sharing command is disposed when it is replaced and when the component
 * is disposed.
 */
using WelreLio.Core.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Client;
using WelreLio.Core;
using VulcanShared.Commands;
using VulcanShared.Model;
using VulcanShared.Pages;
using WelreLio.Sys;
using Venus;
using Venus.Controls;

namespace VulcanShared.Controls
{
	/// <summary>
	/// Tile component that holds a command object, which is why it implements IDisposable.
	/// </summary>
	public class BrainIconControl : VenusComponentBase, IDisposable
    {

        [CascadingParameter]
        public IPageContext PageContext { get; set; } = null!;

        [Parameter]
        public ExtendedBrainInfo Brain { get; set; } = null!;
        [Parameter]
        public bool IsDeleting { get; set; }
        [Parameter]
        public bool IsHidden { get; set; }
        [Parameter]
        public bool IsFocused { get; set; }
        [Parameter]
        public EventCallback OnClick { get; set; }
        /// <summary>
        /// Optional handler for the actions menu; when it is null the menu icon is not rendered and
        /// context-menu events complete without effect.
        /// </summary>
        [Parameter]
        public Func<MouseEventArgs, Task>? OnContextMenuAsync { get; set; }
        /// <summary>
        /// Custom status content; it is rendered only on a BrainsListPage and only when the backend
        /// reports IsDeku.
        /// </summary>
        [Parameter]
        public RenderFragment<ExtendedBrainInfo>? BrainStatusCustomRenderFragment { get; set; }

        [Inject]
        private VulcanCommandManager? VulcanCommandManager { get; set; }
        [Inject]
        private VulcanInteractionManager? InteractionManager { get; set; }
        [Inject]
        private BackendPlatformInfo? BackendPlatformInfo { get; set; }
        [Inject]
        private BrainIconManager? BrainIconManager { get; set; }
        [Inject]
        private ILocalizer? Localizer { get; set; }

        /// <summary>
        /// Cached in OnParametersSet, so a favorite toggle shows in the star only after parameters
        /// are set again.
        /// </summary>
        private bool _isFavoriteBrain;
        private bool _isFavoriteIconHovered;
        /// <summary>
        /// Looked up again on every parameter set; render reads CanExecute from it and the
        /// visibility icon click executes it.
        /// </summary>
        private CommandBase? _brainAccessAndSharingCommand;

        /// <summary>
        /// Null whenever the cascaded page context is some other page type; that null check gates
        /// the separator and the favorite, status and visibility icons.
        /// </summary>
        public BrainsListPage? BrainsListPage => PageContext as BrainsListPage;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // A deleting or unavailable brain is dimmed and loses the pointer cursor. A hidden
            // brain adds its own dimming that clears on hover, so both classes can be present at
            // once.
            var tileState = IsDeleting || !Brain.IsAvailable ? "opacity-25" : "cursor-pointer";
            var hiddenState = IsHidden ? "opacity-25 hover:opacity-100" : "";
            var focusState = IsFocused ? "shadowed-box-highlighted" : "shadowed-box";

            // Sequence numbers are fixed literals, unique within this method, because Blazor's
            // diffing matches elements by them; keep them constant when editing.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", $"relative no-text-select flex flex-col justify-evenly p-3 rounded-2xl 3xsm:rounded-3xl transition ease-out duration-150 group {tileState} {hiddenState} {focusState}");
            builder.AddAttribute(2, "data-testid", "brain-item");
            builder.AddAttribute(3, "data-brain-id", Brain.Id);
            builder.AddAttribute(4, "style", "-webkit-touch-callout: none !important;");
            // Preventing the default touchstart, together with the touch-callout style, suppresses
            // the browser's own touch behaviour on the tile.
            builder.AddEventPreventDefaultAttribute(5, "ontouchstart", true);
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClickAsync));
            builder.AddAttribute(7, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerDown));
            builder.AddAttribute(8, "onlongpress", EventCallback.Factory.Create<LongPressEventArgs>(this, OnLongPress));
            // Default handling of the long press is prevented so only this component's menu
            // appears.
            builder.AddEventPreventDefaultAttribute(9, "onlongpress", true);
            builder.AddAttribute(10, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, ShowContextMenuAsync));
            // Stops the browser's native context menu so the custom one can replace it.
            builder.AddEventPreventDefaultAttribute(11, "oncontextmenu", true);

            // Thumbnail
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "border-vapp-border-subtle rounded-2xl 3xsm:rounded-3xl border mb-1 w-full aspect-square overflow-hidden");
            builder.OpenElement(14, "img");
            builder.AddAttribute(15, "class", "w-full h-full object-cover rounded-2xl 3xsm:rounded-3xl bg-vapp-bg-secondary");
            builder.AddAttribute(16, "src", BrainIconManager!.GetBrainThumbnailPath(Brain));
            builder.AddAttribute(17, "alt", Brain.Name);
            builder.AddAttribute(18, "loading", "lazy");
            builder.AddAttribute(19, "decoding", "async");
            // The image repeats the context-menu handler and its preventDefault, together with the
            // touch-callout style on the image itself.
            builder.AddAttribute(20, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, ShowContextMenuAsync));
            builder.AddEventPreventDefaultAttribute(21, "oncontextmenu", true);
            builder.AddAttribute(22, "style", "-webkit-touch-callout: none !important;");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n\n\t");

            // Name
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "no-text-select text-center transition ease-out duration-150 text-vapp-text-primary group-hover:text-vapp-text-primary " + (IsFocused ? "text-vapp-text-primary" : ""));
            builder.AddContent(26, Brain.Name);
            builder.CloseElement();

            if (BrainsListPage != null)
            {
                // Separator between the name and the action row, shown only on the brains list
                // page.
                builder.AddMarkupContent(27, "<div class><hr class=\"border-vapp-border-subtle my-1\"></div>");
            }

            // Action icons
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "flex flex-row flex-wrap gap-2 justify-center items-center text-vapp-text-muted");

            if (BrainsListPage != null)
            {
                builder.OpenComponent<HintDecorator>(30);
                // The tooltip describes the action a click will take, so it switches with the
                // current favorite state.
                builder.AddComponentParameter(31, "Text", _isFavoriteBrain ? Localizer!["BrainPage.RemoveFavorite"] : Localizer!["BrainPage.Favorite"]);
                builder.AddAttribute(32, "ChildContent", (RenderFragment)(favoriteBuilder =>
                {
                    // The shown and hover star styles are swapped so hovering previews the result.
                    // For a favorite, a solid star is shown and an outline appears on hover;
                    // otherwise the reverse.
                    var shownStar = _isFavoriteBrain ? "fas" : "fa-regular";
                    var hoverStar = _isFavoriteBrain ? "fa-regular" : "fas";

                    favoriteBuilder.OpenElement(33, "div");
                    favoriteBuilder.AddAttribute(34, "class", "h-8 group/fav cursor-pointer relative flex items-center");
                    // Toggling is delegated to the page, which owns the favorites; this component
                    // only reads them back via IsFavoriteBrain.
                    favoriteBuilder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { BrainsListPage!.ToggleFavoriteBrain(Brain.Id); }));
                    // Stops the click from bubbling to the tile, which would otherwise also invoke
                    // OnClick.
                    favoriteBuilder.AddEventStopPropagationAttribute(36, "onclick", true);
                    favoriteBuilder.OpenElement(37, "span");
                    favoriteBuilder.AddAttribute(38, "class", "relative inline-block w-[1.2rem] h-[1rem]");
                    favoriteBuilder.OpenElement(39, "i");
                    favoriteBuilder.AddAttribute(40, "class", $"fa-fw absolute top-0 left-0 w-full h-full {shownStar} fa-star transition-all duration-300 ease-out text-vapp-icon group-hover/fav:opacity-0 group-hover/fav:text-vapp-icon-hover");
                    favoriteBuilder.CloseElement();
                    favoriteBuilder.AddMarkupContent(41, "\n\t\t\t\t\t\t");
                    favoriteBuilder.OpenElement(42, "i");
                    favoriteBuilder.AddAttribute(43, "class", $"fa-fw absolute top-0 left-0 w-full h-full {hoverStar} fa-star transition-all duration-300 ease-out text-vapp-icon opacity-0 group-hover/fav:opacity-100 text-vapp-icon-hover");
                    favoriteBuilder.CloseElement();
                    favoriteBuilder.CloseElement();
                    favoriteBuilder.CloseElement();
                }));
                builder.CloseComponent();

                if (BackendPlatformInfo!.IsDeku && BrainStatusCustomRenderFragment != null)
                {
                    builder.OpenComponent<HintDecorator>(44);
                    builder.AddComponentParameter(45, "Text", StatusString);
                    builder.AddAttribute(46, "ChildContent", (RenderFragment)(statusBuilder =>
                    {
                        statusBuilder.OpenElement(47, "div");
                        // Clicks inside the custom status content do not reach the tile's click
                        // handler.
                        statusBuilder.AddEventStopPropagationAttribute(48, "onclick", true);
                        statusBuilder.AddAttribute(49, "class", "h-8");
                        statusBuilder.AddContent(50, BrainStatusCustomRenderFragment(Brain));
                        statusBuilder.CloseElement();
                    }));
                    builder.CloseComponent();
                }

                builder.OpenComponent<HintDecorator>(51);
                builder.AddComponentParameter(52, "Text", VisibilityString);
                builder.AddAttribute(53, "ChildContent", (RenderFragment)(visibilityBuilder =>
                {
                    // With no command found, sharing counts as unavailable and the icon is drawn
                    // dim with a default cursor. The click handler is attached either way.
                    var canShare = _brainAccessAndSharingCommand?.CanExecute() ?? false;
                    var iconState = canShare
                        ? "cursor-pointer text-vapp-icon hover:text-vapp-icon-hover transition-all ease-out duration-300"
                        : "cursor-default text-vapp-icon-dim";

                    visibilityBuilder.OpenElement(54, "div");
                    visibilityBuilder.AddAttribute(55, "class", "h-8 flex items-center");
                    visibilityBuilder.OpenElement(56, "i");
                    visibilityBuilder.AddAttribute(57, "class", $"fas fa-fw {VisibilityIcon} {iconState}");
                    visibilityBuilder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleVisibilityIconClicked));
                    visibilityBuilder.AddEventStopPropagationAttribute(59, "onclick", true);
                    visibilityBuilder.CloseElement();
                    visibilityBuilder.CloseElement();
                }));
                builder.CloseComponent();
            }

            // The menu icon offers a mouse or touch path to the same menu as a right-click or long
            // press.
            if (OnContextMenuAsync != null)
            {
                builder.OpenComponent<HintDecorator>(60);
                builder.AddComponentParameter(61, "Text", Localizer!["BrainPage.BrainActions"]);
                builder.AddAttribute(62, "ChildContent", (RenderFragment)(menuBuilder =>
                {
                    menuBuilder.OpenElement(63, "div");
                    menuBuilder.AddAttribute(64, "class", "h-8 flex items-center");
                    menuBuilder.OpenElement(65, "i");
                    menuBuilder.AddAttribute(66, "class", "fas fa-fw fa-bars text-vapp-icon hover:text-vapp-icon-hover cursor-pointer transition ease-out duration-300");
                    menuBuilder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowContextMenuAsync));
                    // Without stopping propagation, clicking the menu icon would also fire the
                    // tile's OnClick.
                    menuBuilder.AddEventStopPropagationAttribute(68, "onclick", true);
                    menuBuilder.CloseElement();
                    menuBuilder.CloseElement();
                }));
                builder.CloseComponent();
            }

            // Closes the action-row div and then the outer tile div opened at the start.
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnParametersSet()
        {
            // Off the list page there is no favorites source, so the flag is false.
            _isFavoriteBrain = BrainsListPage != null && BrainsListPage.IsFavoriteBrain(Brain.Id);
            // The interaction manager must be initialized with the page and brain first, because
            // the command below is obtained through that manager.
            InteractionManager!.Initialize(PageContext, null, Brain);
            (_brainAccessAndSharingCommand as IDisposable)?.Dispose();
            _brainAccessAndSharingCommand = VulcanCommandManager!.GetCommandById(InteractionManager, "Brain.BrainAccessAndSharing");
        }

		/// <summary>
		/// Releases the last command obtained in OnParametersSet.
		/// </summary>
		public void Dispose()
		{
            (_brainAccessAndSharingCommand as IDisposable)?.Dispose();
        }

        private bool IsRemote => Brain.BrainStatus == BrainStatus.Remote;

        private string StatusIcon
        {
            get
            {
				switch (Brain.BrainStatus)
                {
                    case BrainStatus.Local:
                        return $"fa-computer-classic";
                    case BrainStatus.Synced:
                        return $"fa-signal-stream";
                    case BrainStatus.Remote:
				        return $"fa-cloud";
                }

                return "";
            }
        }

        /// <summary>
        /// Tooltip text for the status icon; a status outside the three listed cases yields an
        /// empty string.
        /// </summary>
        private string StatusString
        {
            get
            {
                switch (Brain.BrainStatus)
                {
                    case BrainStatus.Local:
                        return Localizer!["BrainPage.Local"];
                    case BrainStatus.Synced:
                        return Localizer!["BrainPage.Synced"];
                    case BrainStatus.Remote:
                        return Localizer!["BrainPage.Remote"];
                }

                return "";
            }
        }

        private string VisibilityIcon
        {
            get
            {
                // Font Awesome class for the visibility icon; an unlisted visibility gives an
                // empty class, so no glyph is drawn.
                return Brain.BrainVisibility switch
                {
                    BrainVisibility.Private => "fa-lock",
                    BrainVisibility.Public => "fa-lock-open",
                    BrainVisibility.Discoverable => "fa-globe",
                    _ => ""
                };
            }
        }

        private string VisibilityString
        {
            get
            {
                // Tooltip text for the visibility icon, mirroring the cases of VisibilityIcon,
                // with an empty string for any other value.
                return Brain.BrainVisibility switch
                {
                    BrainVisibility.Private => Localizer!["BrainPage.Private"],
                    BrainVisibility.Public => Localizer!["BrainPage.Public"],
                    BrainVisibility.Discoverable => Localizer!["BrainPage.Discoverable"],
                    _ => ""
                };
            }
        }

        /// <summary>
        /// Forwards every tile click regardless of IsDeleting or availability, since those flags
        /// only change styling here.
        /// </summary>
        private async Task HandleClickAsync()
        {
            await OnClick.InvokeAsync();
        }

        private async Task ShowContextMenuAsync(MouseEventArgs evt)
        {
            // Unavailable brains get no menu from any trigger: right-click, long press or menu
            // icon.
            if (!Brain.IsAvailable)
            {
                return;
            }

            // When no handler is set, the result falls back to a completed task so the await still
            // succeeds.
            await (OnContextMenuAsync?.Invoke(evt) ?? Task.CompletedTask);
        }

        /// <summary>
        /// Last pointer-down event, kept as a fallback source of coordinates for long presses.
        /// </summary>
        private PointerEventArgs? _lastPointerEventArgs;
        private void OnPointerDown(PointerEventArgs evt)
        {
            _lastPointerEventArgs = evt;
        }

        /// <summary>
        /// Each axis falls back on its own when the long press reports 0. For example, a long press
        /// at (0, 80) after a pointer-down at (120, 340) opens the menu at (120, 80). With no
        /// earlier pointer-down, the 0 is kept.
        /// </summary>
        private async Task OnLongPress(LongPressEventArgs evt)
        {
            await ShowContextMenuAsync(new MouseEventArgs
            {
                ClientX = evt.ClientX == 0 && _lastPointerEventArgs != null ? _lastPointerEventArgs.ClientX : evt.ClientX,
                ClientY = evt.ClientY == 0 && _lastPointerEventArgs != null ? _lastPointerEventArgs.ClientY : evt.ClientY
            });
        }


        private void HandleVisibilityIconClicked()
        {
            // Does nothing when no command was found; the CanExecute check in render only affects
            // styling, so the command's own verification applies here.
            _brainAccessAndSharingCommand?.VerifyAndExecute();
        }
    }
}
