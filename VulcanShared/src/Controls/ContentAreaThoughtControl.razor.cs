/*
 * Renders a thought as a clickable chip: a coloured box with an optional icon and the thought's
 * name, wrapped in a ContextPopover whose popover holds a related-thought edit menu. Each time
 * parameters are set with a non-null Thought, it clears any old favicon, resolves a favicon for
 * URL icons, and starts a background retry that re-renders if the first lookup comes back empty.
 * It then builds a CSS rule for that thought's text, background, border and hover colours.
 * BuildRenderTree writes that rule into a style element ahead of the popover, and the chip markup
 * carries the matching class name.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Text;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Graphics;
using Venus.Controls;
using Venus.Controls.SVGs;
using Venus.Utilities;
using VulcanShared.Controls.Menus;
using VulcanShared.Model;
using Color = WelreLio.Graphics.Color;

namespace VulcanShared.Controls
{
    public class ContentAreaThoughtControl : ComponentBase
    {
        [Inject]
        private VulcanConfiguration VC { get; set; }

        [Inject]
        private Venus.Model.FaviconManager FaviconManager { get; set; }

        [Inject]
        private ImageRequestManager ImageRequestManager { get; set; }

        [Parameter]
        public Thought Thought { get; set; }

        [Parameter]
        public EventCallback<Thought> OnClickCallback { get; set; }

        [Parameter]
        public bool ShowIconPlaceholder { get; set; } = true;

        [Parameter]
        public BrainSettings BrainSettings { get; set; }

        [Parameter]
        public Guid ClientId { get; set; }

        [Parameter]
        public string MaxWidthClass { get; set; } = "";

        [Parameter]
        public bool CanWrite { get; set; }

        [Parameter]
        public bool Truncate { get; set; }

        /// <summary>
        /// True once either lookup has assigned an address. OnParametersSetAsync resets it to null
        /// first, so a favicon from a previous Thought never carries over.
        /// </summary>
        private bool ShowFavicon => _faviconAddress != null;

        /// <summary>
        /// Asks the manager again on every read. When BrainSettings is null, the default visibility
        /// value is passed.
        /// </summary>
        private Guid ImageRequestId
        {
            get
            {
                return ImageRequestManager.GetImageRequestId
                    (
                        ClientId,
                        Thought.IconImageRequest,
                        BrainSettings?.BrainVisibility ?? default
                    );
            }
        }

        private string BorderRadiusClass => GetRoundedClass(Thought.Kind);

        /// <summary>
        /// Public and static so other code can reuse the shape rule. Tags become pills, types get
        /// only their top-left and bottom-right corners rounded, and every other kind gets plain
        /// rounding.
        /// </summary>
        public static string GetRoundedClass(ThoughtKind kind)
        {
            switch (kind)
            {
                case ThoughtKind.Tag:
                    return "rounded-full";

                case ThoughtKind.Type:
                    return "rounded-tl-lg rounded-br-lg";

                default:
                    return "rounded";
            }
        }

        protected override async Task OnParametersSetAsync()
        {
            _faviconAddress = null;

            if (Thought == null)
                return;

            if (!Thought.UseInheritedIcon)
            {
                if (Thought.ThoughtIconInfo.ThoughtIconType == ThoughtIconType.UrlIcon)
                {
                    // The first lookup is awaited with true. If it yields null or empty, the same
                    // ExtraData is looked up again with false without awaiting, so the render
                    // isn't held up.
                    _faviconAddress = await FaviconManager.GetFaviconAsync(Thought.ThoughtIconInfo.ExtraData, true);

                    if (string.IsNullOrEmpty(_faviconAddress))
                    {
                        // Copied into locals so the background task compares against the thought
                        // it was started for, not whichever Thought is current when it finishes.
                        var thoughtId = Thought.Id;
                        var extraData = Thought.ThoughtIconInfo.ExtraData;
                        // The task is discarded, not awaited. LoadFaviconInBackgroundAsync catches
                        // its own exceptions.
                        _ = LoadFaviconInBackgroundAsync(extraData, thoughtId);
                    }
                }
            }

            BuildHoverStyle();
        }

        private async Task LoadFaviconInBackgroundAsync(string extraData, Guid thoughtId)
        {
            try
            {
                var favicon = await FaviconManager.GetFaviconAsync(extraData, false);

                // A late result is applied only while the same thought is still shown. Without the
                // id check, a slow lookup for an earlier thought would overwrite the current icon.
                if (!string.IsNullOrEmpty(favicon) && Thought?.Id == thoughtId)
                {
                    _faviconAddress = favicon;
                    // The continuation may not run on the renderer's context, so StateHasChanged
                    // is routed through InvokeAsync.
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch
            {
            }
        }

        private string _faviconAddress;
        private string _cssClassName;
        private string _dynamicStyle;

        private void BuildHoverStyle()
        {
            // The N format gives 32 hex digits without hyphens or braces, which keeps the class
            // name a plain CSS identifier. Chips showing the same thought share this class and
            // emit identical rules.
            _cssClassName = $"thought-chip-{Thought.Id:N}";

            // Colours cached on the thought win over the brain-wide defaults. If neither supplies
            // a background, no style is emitted, and the chip keeps only its static classes.
            Color? textColor = Thought.CachedForegroundColor ?? BrainSettings?.Colors.ThoughtText;
            Color? bgColor = Thought.CachedBackgroundColor ?? BrainSettings?.Colors.ThoughtBackground;

            if (!bgColor.HasValue)
            {
                _dynamicStyle = string.Empty;
                return;
            }

            Color baseBgColor = bgColor.Value;
            Color hoverBgColor = GetHoverColor(baseBgColor);
            Color borderColor = GetBorderColor(baseBgColor);

            var sb = new StringBuilder();
            sb.Append($".{_cssClassName} {{ ");

            if (textColor.HasValue)
                sb.Append($"color: {textColor.Value.ToCssRgba()}; ");

            // The same opacity is applied to both the normal and the hover background, with 0.5
            // used when there are no settings. Text and border colours are written without it.
            double opacity = BrainSettings?.PlexFillOpacityDecimal ?? 0.5;
            sb.Append($"background-color: {baseBgColor.ToCssRgba(opacity)}; border-color: {borderColor.ToCssRgba()}; ");
            sb.Append("}\n");

            // Placed inside a hover media query so devices without real hover, such as touch
            // screens, don't keep a stuck hover background.
            sb.Append($"@media (hover: hover) {{ .{_cssClassName}:hover {{ background-color: {hoverBgColor.ToCssRgba(opacity)}; }} }}");

            _dynamicStyle = sb.ToString();
        }

        /// <summary>
        /// Shifts a dark colour 0.1 lighter and a light one 0.1 darker, so the hover state always
        /// moves away from the base.
        /// </summary>
        private static Color GetHoverColor(Color baseColor)
        {
            if (ColorUtils.IsDark(baseColor))
                return ColorUtils.Lighten(baseColor, 0.1);

            return ColorUtils.Darken(baseColor, 0.1);
        }

        /// <summary>
        /// Applies the same dark/light rule with a larger 0.175 step. BuildHoverStyle passes the
        /// base background here, not the hover colour.
        /// </summary>
        private static Color GetBorderColor(Color hoverColor)
        {
            if (ColorUtils.IsDark(hoverColor))
                return ColorUtils.Lighten(hoverColor, 0.175);

            return ColorUtils.Darken(hoverColor, 0.175);
        }

        private ContextPopover _contextPopover = null!;

        /// <summary>
        /// Every menu command closes the popover; the command id is not inspected here. This relies
        /// on the reference captured in BuildRenderTree.
        /// </summary>
        private async Task HandleRelatedThoughtCommandClicked(string commandId)
        {
            _contextPopover.HidePopover();
        }

        private async Task HandleClick(MouseEventArgs arg)
        {
            await OnClickCallback.InvokeAsync(Thought);
        }

        /// <summary>
        /// Nothing renders without a Thought. The fragments RenderChip and RenderPopoverContent
        /// continue this method's sequence numbers (5–26 and 28–30), so new frames need numbers
        /// that keep that order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Thought == null)
                return;

            if (!string.IsNullOrEmpty(_dynamicStyle))
            {
                builder.OpenElement(0, "style");
                builder.AddContent(1, _dynamicStyle);
                builder.CloseElement();
            }

            builder.OpenComponent<ContextPopover>(2);
            // The popover is disabled for readers who can't write, so only the chip itself
            // responds.
            builder.AddComponentParameter(3, "Disabled", !CanWrite);
            builder.AddAttribute(4, "ChildContent", new RenderFragment(RenderChip));
            builder.AddAttribute(27, "PopoverContent", new RenderFragment(RenderPopoverContent));
            // Assigns _contextPopover after the first render. HandleRelatedThoughtCommandClicked
            // can only run from the popover, so by then the reference is set.
            builder.AddComponentReferenceCapture(31, value => _contextPopover = (ContextPopover)value);
            builder.CloseComponent();
        }

        private void RenderChip(RenderTreeBuilder builder)
        {
            builder.OpenElement(5, "div");
            // The pointer cursor appears only when a callback was supplied. The click handler is
            // attached regardless, and invoking an EventCallback with no delegate does nothing.
            builder.AddAttribute(6, "class", $"flex place-items-center relative {MaxWidthClass} {(OnClickCallback.HasDelegate ? "cursor-pointer" : "")}");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", $"flex place-items-center justify-center gap-0.5 px-1 py-[1px] text-sm leading-tight transition ease-out duration-75 border max-w-full {BorderRadiusClass} {_cssClassName}");

            // The icon slot is shown if the thought will have an icon or a placeholder is wanted.
            // Inside it, a favicon comes first, then the image-request icon, then a filled circle.
            if (Thought.WillHaveIcon() || ShowIconPlaceholder)
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "flex-shrink-0");

                if (ShowFavicon)
                {
                    builder.OpenElement(12, "img");
                    builder.AddAttribute(13, "class", "max-w-[9px] max-h-[9px]");
                    builder.AddAttribute(14, "loading", "lazy");
                    builder.AddAttribute(15, "src", _faviconAddress);
                    builder.CloseElement();
                }
                else if (Thought.WillHaveIcon())
                {
                    builder.OpenElement(16, "img");
                    builder.AddAttribute(17, "class", "max-w-[9px] max-h-[9px]");
                    builder.AddAttribute(18, "loading", "lazy");
                    // Icon URL built from the resource prefix, this thought's image request id and
                    // the small icon size constant.
                    builder.AddAttribute(19, "src", $"{VC.ResourcePrefix}/image-request/{ImageRequestId}/{ImageRequestManager.SMALL_ICON_SIZE}");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenComponent<CircleSVG>(20);
                    builder.AddComponentParameter(21, "Style", "max-width: 0.5625rem; max-height: 0.5625rem;");
                    builder.AddComponentParameter(22, "Fill", true);
                    builder.AddComponentParameter(23, "Radius", 10);
                    builder.CloseComponent();
                }

                builder.CloseElement();
            }

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", $"narrow-text-when-narrow flex-grow {(Truncate ? "truncate" : "")}");
            // Shows CleanedUpName, cut off with the truncate class only when Truncate is set.
            builder.AddContent(26, Thought.CleanedUpName);
            builder.CloseElement();

            // Closes the inner styled chip first, then the outer clickable wrapper.
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderPopoverContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RelatedThoughtEditMenuControl>(28);
            builder.AddComponentParameter(29, "RelatedThought", Thought);
            builder.AddComponentParameter(30, "OnCommandClickedAsync", new Func<string, Task>(HandleRelatedThoughtCommandClicked));
            builder.CloseComponent();
        }
    }
}
