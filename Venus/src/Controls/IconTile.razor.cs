/*
 * Renders a tile showing an icon, a title, an optional subtitle, an optional created/modified date
 * row and a hover button set of commands. The render tree is built by hand. BuildRenderTree wraps
 * a HintDecorator in a div styled by ContainerClass, and BuildTileContent supplies the tile body.
 * Clicks pass through HandleClickAsync, which lets OnSelectionClick act first and may then run
 * OnClickCallback and the primary command. The ButtonSet reports whether its menu is open through
 * KeepHighlighted, which re-renders the tile so it stays highlighted. After the first render, a JS
 * helper gets the element ids of the date row.
 */
using Keza.View;
using Ixlerio.View;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using WelreLio.Core.Model;
using Venus.Services;

namespace Venus.Controls
{
    public class IconTile : VenusComponentBase
    {
        [Parameter] public string? Title { get; set; }
        [Parameter] public Guid Id { get; set; }
        [Parameter] public string? Subtitle { get; set; }
        [Parameter] public string? CreatedDateTimeString { get; set; }
        [Parameter] public string? ModifiedDateTimeString { get; set; }
        [Parameter] public string? IconAddress { get; set; }
        [Parameter] public Action<MouseEventArgs>? OnClickCallback { get; set; }
        /// <summary>
        /// Declared non-nullable, but it can hold null until Initialize replaces it, so readers
        /// below still use null-conditional access.
        /// </summary>
        [Parameter] public List<ButtonSetCommand> Commands { get; set; }
        [Parameter] public string? Cursor { get; set; }
        [Parameter] public RenderFragment? MenuOverrideFragment { get; set; }

        [Parameter]
        public AttachmentsViewMode ViewMode { get; set; } = AttachmentsViewMode.Grid;

        [Parameter] public bool ShowWithDecreasedOpacity { get; set; }
        [Parameter] public bool UseCompactLayout { get; set; }
        /// <summary>
        /// When false, an arrow marker is drawn at the icon's lower-left corner;
        /// IsExternalFileMissing only changes that marker's outline colour.
        /// </summary>
        [Parameter] public bool IsInternal { get; set; } = true;
        [Parameter] public Theme? ContentAreaTheme { get; set; }
        [Parameter] public bool IsExternalFileMissing { get; set; }
        [Parameter] public RenderFragment? IconOverlay { get; set; }
        [Parameter] public bool IsSelected { get; set; }
        /// <summary>
        /// The returned bool tells whether the selection logic handled the click; true suppresses
        /// OnClickCallback and the primary command.
        /// </summary>
        [Parameter] public Func<MouseEventArgs, Task<bool>>? OnSelectionClick { get; set; }
        [Parameter] public bool UseUserThemeColors { get; set; }
        [Parameter] public bool Truncate { get; set; } = true;

        [Inject] private VenusSession VenusSession { get; set; } = null!;
        [Inject] private VenusJS VenusJS { get; set; } = null!;

        /// <summary>
        /// Each instance gets its own ids once, at construction, so several tiles on a page give
        /// the JS sizing helper distinct elements, and the ids stay stable across renders.
        /// </summary>
        private string _createdModifiedDivId = Guid.NewGuid().ToString();
        private string _createdModifiedDividerId = Guid.NewGuid().ToString();

        // Computed properties
        private string TruncateClass => Truncate ? "truncate" : "";
        /// <summary>
        /// Three cases: with a content theme no colour class is emitted because the colour comes
        /// from the inline style; otherwise the user palette or the app palette is chosen.
        /// </summary>
        private string TextDarkCssClass => HasContentTheme ? string.Empty : UseUserThemeColors ? "text-vusr-text-primary" : "text-vapp-text-primary";
        private string TextLightCssClass => HasContentTheme ? string.Empty : UseUserThemeColors ? "text-vusr-text-muted" : "text-vapp-text-muted";
        /// <summary>
        /// The theme's colour string is prefixed with '#' here, so it is used as a hex value
        /// without its own '#'.
        /// </summary>
        private string TextInlineStyle => HasContentTheme ? "color: #" + ContentAreaTheme!.TextColorString + ";" : string.Empty;
        private string LinkInlineStyle => HasContentTheme ? "color: #" + ContentAreaTheme!.LinkColorString + ";" : string.Empty;
        /// <summary>
        /// On touch devices both the hover highlight and the hover button set are turned off, which
        /// also changes the container spacing in ContainerClass.
        /// </summary>
        private bool HighlightOnHover => !VenusSession.IsTouchDevice;
        private bool ShowHoverButtonSet => !VenusSession.IsTouchDevice;
        /// <summary>
        /// True when nothing could react to a click; HandleClickAsync then returns at once and
        /// ContainerClass adds no cursor class.
        /// </summary>
        private bool DisableClick => OnClickCallback == null && !HasPrimaryCommand && OnSelectionClick == null;
        private bool HasPrimaryCommand => Commands != null && Commands.Any(c => c.IsPrimary);
        private bool HasContentTheme => ContentAreaTheme != null;
        private bool ShowSubtitle => !string.IsNullOrEmpty(Subtitle) && !UseCompactLayout;
        /// <summary>
        /// The date row needs both strings; if only one is set, neither is shown.
        /// </summary>
        private bool ShowCreatedModifiedString => !string.IsNullOrEmpty(CreatedDateTimeString) && !string.IsNullOrEmpty(ModifiedDateTimeString) && !UseCompactLayout;

        /// <summary>
        /// Example: with Truncate on, Title "Report" and primary label "Open" give "Report - Open".
        /// With Truncate off the hint holds only the label, or "" when there is no primary command.
        /// </summary>
        private string HintText
        {
            get
            {
                if (Truncate)
                {
                    if (!string.IsNullOrEmpty(PrimaryCommandLabel))
                        return Title + " - " + PrimaryCommandLabel;
                    else
                        return Title!;
                }
                else
                {
                    if (!string.IsNullOrEmpty(PrimaryCommandLabel))
                        return PrimaryCommandLabel;
                    else
                        return "";
                }
            }
        }

        /// <summary>
        /// Only the first command marked IsPrimary counts; any later primary commands are ignored
        /// here and in HandleClickAsync.
        /// </summary>
        private string? PrimaryCommandLabel => Commands?.FirstOrDefault(c => c.IsPrimary)?.Label;

        /// <summary>
        /// Each fragment starts with a space and the final Trim drops the leading one. Example: not
        /// selected, non-touch, menu closed, no theme, clickable, no Cursor gives
        /// "hover:bg-vapp-surface-3 p-1 rounded border border-transparent
        /// hover:border-vapp-border-subtle cursor-pointer".
        /// </summary>
        private string ContainerClass
        {
            get
            {
                StringBuilder container = new StringBuilder();
                // A content theme also switches the classes to the user palette, not only
                // UseUserThemeColors.
                bool useUserTheme = HasContentTheme || UseUserThemeColors;
                if (IsSelected)
                {
                    container.Append(useUserTheme ? " bg-vusr-accent-primary/20" : " bg-vapp-accent-primary/20");
                }
                else if (HighlightOnHover)
                {
                    // While the button set's menu is open, the background is applied permanently
                    // instead of only on hover.
                    if (KeepHighlighted)
                        container.Append(useUserTheme ? " bg-vusr-surface-3" : " bg-vapp-surface-3");
                    else
                        container.Append(useUserTheme ? " hover:bg-vusr-surface-3" : " hover:bg-vapp-surface-3");
                }
                if (HighlightOnHover)
                {
                    container.Append(" p-1 rounded border");
                    if (IsSelected || KeepHighlighted)
                        container.Append(useUserTheme ? " border-vusr-border-subtle" : " border-vapp-border-subtle");
                    else
                        container.Append(useUserTheme ? " border-transparent hover:border-vusr-border-subtle" : " border-transparent hover:border-vapp-border-subtle");
                }
                // Touch devices get vertical spacing in place of the padding and border added
                // above.
                if (!HighlightOnHover)
                {
                    if (ShowHoverButtonSet)
                        container.Append(" py-2");
                    else
                        container.Append(" my-1");
                }
                if (!DisableClick)
                {
                    // The parameter is appended after "cursor-", so "move" becomes "cursor-move".
                    if (!string.IsNullOrEmpty(Cursor))
                        container.Append($" cursor-{Cursor}");
                    else
                        container.Append(" cursor-pointer");
                }
                return container.ToString().Trim();
            }
        }

        private bool _keepHighlighted;
        /// <summary>
        /// StateHasChanged runs only on an actual change, so repeated menu notifications with the
        /// same value cause no extra render.
        /// </summary>
        private bool KeepHighlighted { get => _keepHighlighted; set { if (_keepHighlighted != value) { _keepHighlighted = value; StateHasChanged(); } } }

        /// <summary>
        /// Sequence numbers are fixed literals for each source position, as Blazor's diffing
        /// expects; BuildTileContent continues the numbering from 5 so the two builders don't
        /// overlap.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", ContainerClass + " group relative select-none transition ease-out duration-75 w-full min-w-0");
            builder.OpenComponent<HintDecorator>(2);
            builder.AddComponentParameter(3, "Text", HintText);
            // Passing BuildTileContent as a RenderFragment lets HintDecorator render the tile body
            // inside itself while showing HintText.
            builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildTileContent);
            builder.CloseComponent();
            builder.CloseElement();
        }

        private void BuildTileContent(RenderTreeBuilder builder)
        {
            string iconSizeClass = UseCompactLayout ? "w-4 h-4" : "w-12 h-12";
            string detailTextSizeClass = UseCompactLayout ? "text-xs" : "text-sm";

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "flex w-full place-items-center gap-2 leading-tight " + (ShowWithDecreasedOpacity ? "opacity-25" : ""));
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClickAsync));
            // Stops the click from bubbling, so an enclosing element's onclick doesn't also fire
            // when the tile is clicked.
            builder.AddEventStopPropagationAttribute(8, "onclick", true);

            // Icon with optional overlay and external marker
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "flex-shrink-0 transition duration-150 ease-out relative");
            builder.OpenElement(11, "img");
            // With no IconAddress, the img gets the question-circle icon classes, while src is
            // still set to the empty value.
            builder.AddAttribute(12, "class", (string.IsNullOrEmpty(IconAddress) ? "fas fa-circle-question" : "") + " " + iconSizeClass + " object-cover");
            builder.AddAttribute(13, "loading", "lazy");
            builder.AddAttribute(14, "src", IconAddress);
            builder.CloseElement();
            if (IconOverlay != null)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "absolute inset-0 " + iconSizeClass);
                builder.AddContent(17, IconOverlay);
                builder.CloseElement();
            }
            if (!IsInternal)
            {
                string outlineColor = IsExternalFileMissing ? "orange" : "white";
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "absolute rotate-[33deg] " + (UseCompactLayout ? "text-3xs bottom-[-2px] left-[-2px]" : "text-sm bottom-[-4px] left-[-4px]"));
                builder.OpenElement(20, "i");
                builder.AddAttribute(21, "class", "fa-solid fa-turn-left-up text-black");
                // Four offset text-shadows draw a one-pixel outline around the black arrow: orange
                // when the external file is missing, otherwise white.
                builder.AddAttribute(22, "style", $"text-shadow: -1px -1px 0 {outlineColor}, 1px -1px 0 {outlineColor}, -1px 1px 0 {outlineColor}, 1px 1px 0 {outlineColor};");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // Texts
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "flex-auto overflow-hidden transition duration-150 ease-out");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", TruncateClass + " font-normal " + (UseCompactLayout ? "text-sm" : "") + " " + TextDarkCssClass);
            // The title is coloured with the theme's link colour, while the subtitle and dates use
            // its text colour.
            builder.AddAttribute(28, "style", LinkInlineStyle);
            builder.AddContent(29, Title);
            builder.CloseElement();
            if (ShowSubtitle)
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", TruncateClass + " " + detailTextSizeClass + " font-light " + TextLightCssClass);
                builder.AddAttribute(32, "style", TextInlineStyle);
                builder.AddContent(33, Subtitle);
                builder.CloseElement();
            }
            if (ShowCreatedModifiedString)
            {
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "id", _createdModifiedDivId);
                builder.AddAttribute(36, "class", "flex");
                // The data-sizing attributes hold classes for the JS helper set up in
                // OnAfterRenderAsync, which targets these elements by their generated ids.
                builder.AddAttribute(37, "data-sizing", "flex-col gap-x-0 sm:flex-row sm:gap-x-2");

                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", TruncateClass + " " + detailTextSizeClass + " font-light " + TextLightCssClass);
                builder.AddAttribute(40, "style", TextInlineStyle);
                builder.AddContent(41, CreatedDateTimeString);
                builder.CloseElement();

                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "id", _createdModifiedDividerId);
                builder.AddAttribute(45, "class", "font-light " + TextLightCssClass);
                builder.AddAttribute(46, "style", TextInlineStyle);
                builder.AddAttribute(47, "data-sizing", "hidden sm:block");
                builder.AddContent(48, "|");
                builder.CloseElement();

                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", TruncateClass + " " + detailTextSizeClass + " font-light " + TextLightCssClass);
                builder.AddAttribute(52, "style", TextInlineStyle);
                builder.AddContent(53, ModifiedDateTimeString);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            // Command buttons
            if (ShowHoverButtonSet)
            {
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "flex-shrink-0");
                builder.OpenComponent<ButtonSet>(56);
                builder.AddComponentParameter(57, "Commands", Commands);
                // Mirrors the menu state into KeepHighlighted, so the tile keeps its highlight and
                // border while a command menu is open.
                builder.AddComponentParameter(58, "OnMenuToggledCallback", EventCallback.Factory.Create<bool>(this, (bool isMenuShowing) => { KeepHighlighted = isMenuShowing; }));
                builder.AddComponentParameter(59, "MenuOverrideFragment", MenuOverrideFragment);
                builder.AddComponentParameter(60, "UseUserThemeColors", UseUserThemeColors);
                // The captured reference is what CloseMenus uses; it stays null when the button
                // set isn't rendered.
                builder.AddComponentReferenceCapture(61, component => _buttonSet = (ButtonSet)component);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // Runs only on the first render and is not awaited. The argument lists id pairs
                // separated by a space, for example "a:a a:b", one pair for the date row div and
                // one for the divider.
                _ = VenusJS.VenusUtilsInvokeVoidAsync("setupDynamicSizingClasses", $"{_createdModifiedDivId}:{_createdModifiedDivId} {_createdModifiedDivId}:{_createdModifiedDividerId}");
            }
        }

        /// <summary>
        /// Hints currently shown are hidden first, and that JS call is awaited before any handler
        /// runs.
        /// </summary>
        private async Task HandleClickAsync(MouseEventArgs evt)
        {
            if (DisableClick)
                return;
            await VenusJS.VenusUtilsInvokeVoidAsync("hideVisibleHintElements");
            if (OnSelectionClick != null)
            {
                var processed = await OnSelectionClick.Invoke(evt);
                // A click with Ctrl or Shift held is treated as a selection gesture: even if
                // OnSelectionClick returns false, the plain click callback and primary command
                // don't run.
                bool further = evt.CtrlKey || evt.ShiftKey;
                if (!processed && !further)
                {
                    // The callback runs before the primary command's action, and either may be
                    // absent.
                    OnClickCallback?.Invoke(evt);
                    Commands?.FirstOrDefault(c => c.IsPrimary)?.Action?.Invoke();
                }
            }
            else
            {
                OnClickCallback?.Invoke(evt);
                Commands?.FirstOrDefault(c => c.IsPrimary)?.Action?.Invoke();
            }
        }

        protected override void Initialize()
        {
            // Later code can then pass Commands to ButtonSet without a null check; a list the
            // parent supplies is kept as is.
            if (Commands == null)
                Commands = new List<ButtonSetCommand>();
        }

        private ButtonSet? _buttonSet;
        /// <summary>
        /// Lets a parent close the tile's command menus; it does nothing when no ButtonSet has been
        /// rendered, for example on touch devices.
        /// </summary>
        public void CloseMenus()
        {
            _buttonSet?.CloseMenus();
        }
    }
}
