using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus.Model;
using Venus.Helpers;

namespace Venus.Controls
{
	/// <summary>
	/// Toolbar button wrapped in a HintDecorator. The hint shows Tooltip, or else Label, and only
	/// when an icon is shown. Colors, outline, padding and height are all built as class strings or
	/// inline style from the parameters on each render.
	/// </summary>
	public class CompactButton : VenusComponentBase
	{
		[Parameter]
		public string FAIcon { get; set; }
		public string FAIconClasses => FontAwesomeHelper.GetFAIconClasses(FAIcon);
		private bool ShowIcon => !string.IsNullOrEmpty(FAIcon);

		[Parameter]
		public string FAHoverIcon { get; set; }
		public string FAHoverIconClasses => FontAwesomeHelper.GetFAIconClasses(FAHoverIcon);
		private bool HasHoverIcon => !string.IsNullOrEmpty(FAHoverIcon);

		[Parameter]
		public string Label { get; set; }
		[Parameter]
		public string Tooltip { get; set; }
	[Parameter]
	public bool ShowHintBelow { get; set; }
		[Parameter]
		public string Class { get; set; }
		[Parameter]
		public string FAExtras { get; set; }

		[Parameter]
		public string ExtraFAClasses { get; set; }
		[Parameter]
		public bool ShowLabel { get; set; }
		[Parameter]
		public EventCallback OnClickCallback { get; set; }

		// Used to know when a menu should pre-expand or to know a button is currently chosen in a group
		[Parameter]
		public bool IsSelected { get; set; }

		[Parameter]
		/// <summary>
		/// Renders the button in a disabled state and ignores click events. No forced opacity.
		/// </summary>
		public bool Disabled { get; set; }

		[Parameter]
		public bool IsMenuButton { get; set; }

		[Parameter]
		/// <summary>
		/// Draws an outline on the compact buttons border.
		/// </summary>
		public bool ShowOutline { get; set; }

		[Parameter]
		/// <summary>
		/// When true: draws an outline on the compact buttons border only when hovered or focused.
		/// </summary>
		public bool ShowOutlineOnHover { get; set; }

		[Parameter]
		/// <summary>
		/// Displays an indicator that the button opens a dropdown menu.
		/// </summary>
		public bool ShowDropdownIndicator { get; set; }

		/// <summary>
		/// Allows overriding the default caret direction ("down" or "right").
		/// </summary>
		[Parameter]
		public string DropdownDirection { get; set; } = "down";

		[Parameter]
		public string BgColorClasses { get; set; }
		[Parameter]
		public string SelectedBgColorClasses { get; set; } = "bg-vapp-btn-active";

		[Parameter]
		/// <summary>
		/// Color classes for button text, icon and label.
		/// </summary>
		public string TextColorClasses { get; set; } = "text-vapp-icon hover:text-vapp-icon-hover";
		[Parameter]
		/// <summary>
		/// Color classes for button text, icon and label when disabled.
		/// </summary>
		public string DisabledTextColorClasses { get; set; } = "text-vapp-icon hover:text-vapp-icon-hover";
		[Parameter]
		/// <summary>
		/// Color classes for button when selected.
		/// </summary>
		public string SelectedTextColorClasses { get; set; } = "text-vapp-text-primary";

		// Uses Venus default colors unless overriden with color classes.
		[Parameter]
		public string OutlineColors { get; set; } = "outline-vapp-border"; // Default Venus state

		[Parameter]
		/// <summary>
		/// A Venus height class for button height. Default is h-6 (24px).
		/// </summary>
		public string HeightClass { get; set; } = "h-6";
		[Parameter]
		/// <summary>
		/// A Venus border radius class for button border radius. Default is rounded.
		/// </summary>
		public string RoundedClass { get; set; } = "rounded";

		[Parameter]
		/// <summary>
		/// Whether or not to change the background of the button on hover or focus states.
		/// </summary>
		public bool HighlightBackgroundOnHover { get; set; } = true;
		[Parameter]
		/// <summary>
		/// Color classes for the background on hover state.
		/// </summary>
		public string HighlightBackgroundHoverColors { get; set; } = "hover:bg-vapp-btn-hover focus:bg-vapp-btn-hover";
		[Parameter]
		/// <summary>
		/// Transition classes for border and bg color (when the highlight background on hover or focus is true).
		/// </summary>
		public string TransitionClasses { get; set; } = "transition ease-out duration-300";

		[Parameter]
		/// <summary>
		/// Horizontal padding for the button in rem. Default is 0.5rem.
		/// </summary>
		public double XPadding { get; set; } = 0.5;

		[Parameter]
		/// <summary>
		/// Vertical padding for the button in rem. Default is 1rem.
		/// </summary>
		public double YPadding { get; set; } = 1;

		[Parameter]
		/// <summary>
		/// Screen size prefix at which the label becomes visible.
		/// </summary>
		public string HideLabelAtSize { get; set; } = "sm";

		[Parameter]
		/// <summary>
		/// Text size suffix appended to "text-".
		/// </summary>
		public string TextSize { get; set; } = "";

		[Parameter]
		/// <summary>
		/// Extra classes for the label element.
		/// </summary>
		public string LabelTextClasses { get; set; } = "";

		[Parameter]
		/// <summary>
		/// Gap classes between the icon and the label.
		/// </summary>
		public string GapClasses { get; set; } = "gap-0 sm:gap-0.5";

		[Parameter]
		/// <summary>
		/// Extra classes for the inner content wrapper.
		/// </summary>
		public string ButtonContentClasses { get; set; } = "";

		[Parameter]
		/// <summary>
		/// Stops double click events from reaching parent elements.
		/// </summary>
		public bool StopDoubleClickPropagation { get; set; } = true;

		/// <summary>
		/// The flags separate an explicit SelectedXPadding or SelectedYPadding of 0 from one that
		/// was never supplied, since both leave the double at 0. Only the setters set them to true.
		/// </summary>
		private bool _selectedXPaddingSet = false;
		private bool _selectedYPaddingSet = false;

		private double _selectedXPaddingValue;
		private double _selectedYPaddingValue;

        [Parameter]
        /// <summary>
        /// Explicit horizontal padding to apply when <see cref="IsSelected"/> is true.
        /// If omitted, falls back to <see cref="XPadding"/>.
        /// </summary>
        public double SelectedXPadding
        {
	        get => _selectedXPaddingValue;
	        set
	        {
		        _selectedXPaddingValue = value;
		        _selectedXPaddingSet = true;
	        }
        }

        [Parameter]
        /// <summary>
        /// Explicit vertical padding to apply when <see cref="IsSelected"/> is true.
        /// If omitted, falls back to <see cref="YPadding"/>.
        /// </summary>
        public double SelectedYPadding
        {
	        get => _selectedYPaddingValue;
	        set
	        {
		        _selectedYPaddingValue = value;
		        _selectedYPaddingSet = true;
	        }
        }

		[Parameter]
		/// <summary>
		/// Horizontal margin of wrapping hint control.
		/// </summary>
		public double XMargin { get; set; }
		[Parameter]
		/// <summary>
		/// Vertical margin of wrapping hint.
		/// </summary>
		public double YMargin { get; set; }
		
		[Parameter]
		/// <summary>
		/// Uses JS logic to track this button and allow keyboard navigation to it.
		/// </summary>
		public bool IsKeyboardSelectable { get; set; }
		[Parameter]
		/// <summary>
		/// A unique ID to distinguish this button from others when it may lose focus to others that are rendered but not yet captured in JS.
		/// </summary>
		public string KeyboardSelectableId { get; set; }

		[Parameter]
		/// <summary>
		/// Sets the display property to block for 100% width.
		/// </summary>
		public bool FullWidth { get; set; }

		[Parameter]
		/// <summary>
		/// Removes flex justify-center.
		/// </summary>
		public bool LeftAlign { get; set; }

		
		[Parameter]
		/// <summary>
		/// Uses a fixed small height and reduced padding.
		/// </summary>
		public bool UseSmallButtons { get; set; }

		[Parameter]
		/// <summary>
		/// Sets another ID attribute onto the button element.
		/// </summary>
		public string ElementId { get; set; }

		[CascadingParameter(Name = "ParentSplitter")]
		public Splitter ParentSplitter { get; set; }
		
		private bool HideLabelSometimes => !string.IsNullOrEmpty(HideLabelAtSize);

		// Will render the caret centered with the icon rather than below the button if showing only the icon
		private bool ShouldOverlayCaret => ShowDropdownIndicator && !ShowLabel && (ShowIcon);

		// Adjust overlay caret positioning based on size: closer for regular buttons, tighter for UseSmallButtons
		private string CaretRightPosition => UseSmallButtons ? "-right-0.5" : "-right-1.5";
		private string CaretBottomPosition => UseSmallButtons ? "-bottom-0.5" : "-bottom-1";
		
		/// <summary>
		/// Returns null rather than an empty dictionary when there is nothing to add.
		/// AddMultipleAttributes then adds no attributes.
		/// </summary>
		private IReadOnlyDictionary<string, object> AdditionalAttributes
		{
			get
			{
				var dictionary = new Dictionary<string, object>();
				if (IsKeyboardSelectable)
				{
					// The value is empty, so this attribute works only through its presence on the
					// element.
					dictionary["keyboard-selectable"] = string.Empty;
					dictionary["keyboard-selectable-id"] = KeyboardSelectableId;
				}

				if (!string.IsNullOrEmpty(ElementId))
				{
					dictionary["id"] = ElementId;
				}

				return dictionary.Count > 0 ? dictionary : null;
			}
		}

		private string PaddingStyle
		{
			get
			{
				// The Selected* values are used only while IsSelected is true. Both branches
				// subtract 0.25rem for small buttons and clamp at 0. With the defaults and
				// UseSmallButtons, 0.5 gives 0.25rem horizontally and 1 gives 0.75rem vertically.
				// An XPadding of 0.2 gives 0rem, not a negative value.
				var xPad = _selectedXPaddingSet ? SelectedXPadding : XPadding;
				var yPad = _selectedYPaddingSet ? SelectedYPadding : YPadding;
				double reduce = UseSmallButtons ? 0.25 : 0;
				if (IsSelected)
				{
					return $"padding-left: {Math.Max(0, xPad - reduce).ToCss()}rem; padding-right: {Math.Max(0, xPad - reduce).ToCss()}rem;" +
					       $"padding-top: {Math.Max(0, yPad - reduce).ToCss()}rem; padding-bottom: {Math.Max(0, yPad - reduce).ToCss()}rem;";
				}
				return $"padding-left: {Math.Max(0, XPadding - reduce).ToCss()}rem; padding-right: {Math.Max(0, XPadding - reduce).ToCss()}rem;" +
				       $"padding-top: {Math.Max(0, YPadding - reduce).ToCss()}rem; padding-bottom: {Math.Max(0, YPadding - reduce).ToCss()}rem;";
			}
		}

		private string LabelForHint
		{
			get {
				// There is no hint for label-only buttons, because the label text is already
				// visible.
				if (!ShowIcon) return null;
				return Tooltip ?? Label;
			}
		}

		internal string ButtonClasses
		{
			get
			{
				// A selected button gets only SelectedBgColorClasses, with no hover highlight. The
				// hover and focus background is added only when the button is neither selected nor
				// disabled.
				var bgColors = (IsSelected ? SelectedBgColorClasses : BgColorClasses + " " +
					(HighlightBackgroundOnHover && !Disabled
						? HighlightBackgroundHoverColors ?? ""
						: ""));

				// Selection takes priority over Disabled for text color.
				var txtColors = IsSelected ? SelectedTextColorClasses : (Disabled ? DisabledTextColorClasses : TextColorClasses);
				var cursor = Disabled ? "" : "cursor-pointer";
				// A disabled button never gets an outline, even with ShowOutline set.
				var outline = Disabled || !ShowOutline ? string.Empty : "outline outline-1 outline-offset-0 " + OutlineColors + " " + (ShowOutlineOnHover ? " hover:outline-vapp-border-focus" : "");
			var fontSize = string.IsNullOrEmpty(TextSize) ? "" : "text-" + TextSize;
 // The w-6 width matches the fixed h-6 height below, so a small icon-only button is square.
 var width = FullWidth ? "w-full" : (UseSmallButtons && ShowIcon && !ShowLabel ? "w-6" : "");
var justify = LeftAlign ? "justify-start" : "justify-center";
// UseSmallButtons replaces HeightClass entirely.
var fixedHeight = UseSmallButtons ? "h-6" : HeightClass;
var rounded = RoundedClass ?? "rounded";
return $"flex {justify} place-items-center p-0 {rounded} {(Disabled ? "opacity-20" : "")} {fixedHeight} {TransitionClasses} {Class} {txtColors} {outline} {cursor} {bgColors} {fontSize} {width}";
			}
		}

		/// <summary>
		/// Adds "fa-" to each space-separated token that lacks it, so "spin fa-lg" becomes "fa-spin
		/// fa-lg". With null it returns null, and the concatenation at the icon then adds only a
		/// space.
		/// </summary>
		private string ProcessedFAExtras
		{
			get { 
				if (FAExtras == null) return null;

				var split = FAExtras.Split(" ");
				for (int i = 0; i < split.Length; i++) {
					if (!split[i].StartsWith("fa-"))
						split[i] = "fa-" + split[i];
				}
				return string.Join(" ", split);
			}
		}

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// IsDisabled is true when the label is shown at every size, because the label already
			// carries the text. HideAt is passed only when the label is shown.
			builder.OpenComponent<HintDecorator>(0);
			builder.AddComponentParameter(1, "Text", LabelForHint);
			builder.AddComponentParameter(2, "HideAt", ShowLabel ? HideLabelAtSize : "");
			builder.AddComponentParameter(3, "IsDisabled", ShowLabel && !HideLabelSometimes);
			builder.AddComponentParameter(4, "XMargin", XMargin);
			builder.AddComponentParameter(5, "YMargin", YMargin);
			builder.AddComponentParameter(6, "ShowBelow", ShowHintBelow);
			builder.AddComponentParameter(7, "ExtraClasses", "shrink-0");
			// Sequence numbers in RenderButton continue from 9. Each call site keeps one constant
			// number so the diff can match frames between renders.
			builder.AddAttribute(8, "ChildContent", (RenderFragment)RenderButton);
			builder.CloseComponent();
		}

		private void RenderButton(RenderTreeBuilder builder)
		{
			builder.OpenElement(9, "span");
			// The "group" class is what the group-hover classes on the hover icon respond to.
			builder.AddAttribute(10, "class", ButtonClasses + " group pointer-events-auto");
			builder.AddAttribute(11, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeydownHandlerAsync));
			builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickHandlerAsync));
			// Menu buttons let click and pointerdown bubble to ancestors. Other buttons keep them
			// from reaching parent elements.
			builder.AddEventStopPropagationAttribute(13, "onclick", !IsMenuButton);
			builder.AddEventStopPropagationAttribute(14, "onpointerdown", !IsMenuButton);
			builder.AddEventStopPropagationAttribute(15, "ondblclick", StopDoubleClickPropagation);
			builder.AddAttribute(16, "style", PaddingStyle);
			builder.AddMultipleAttributes(17, AdditionalAttributes);

			builder.OpenElement(18, "span");
			builder.AddAttribute(19, "class", "flex " + (LeftAlign ? "justify-start" : "justify-center") + " place-items-center " + GapClasses + " " + ButtonContentClasses);

			if (ShowIcon)
			{
				builder.OpenElement(20, "div");
				builder.AddAttribute(21, "class", "relative");
				var iconExtras = " " + ProcessedFAExtras;
				// Both icons are always rendered, and CSS alone swaps them on hover.
				if (HasHoverIcon)
				{
					builder.OpenElement(22, "span");
					builder.AddAttribute(23, "class", "block group-hover:hidden");
					builder.OpenElement(24, "i");
					builder.AddAttribute(25, "class", FAIconClasses + iconExtras);
					builder.CloseElement();
					builder.CloseElement();
					builder.AddMarkupContent(26, "\n");
					builder.OpenElement(27, "span");
					builder.AddAttribute(28, "class", "hidden group-hover:block");
					builder.OpenElement(29, "i");
					builder.AddAttribute(30, "class", FAHoverIconClasses + iconExtras);
					builder.CloseElement();
					builder.CloseElement();
				}
				else
				{
					builder.OpenElement(31, "i");
					builder.AddAttribute(32, "class", FAIconClasses + iconExtras);
					builder.CloseElement();
				}

				if (ShouldOverlayCaret)
				{
					// The overlaid caret accepts only "down" or "right". Any other
					// DropdownDirection throws during rendering.
					switch (DropdownDirection)
					{
						case "right":
							builder.OpenElement(33, "i");
							builder.AddAttribute(34, "class", "fas fa-caret-right absolute " + CaretRightPosition + " top-1/2 -translate-y-1/2 text-2xs text-vapp-icon opacity-50");
							builder.CloseElement();
							break;
						case "down":
							builder.OpenElement(35, "i");
							builder.AddAttribute(36, "class", "fas fa-caret-down absolute " + CaretRightPosition + " " + CaretBottomPosition + " text-2xs text-vapp-icon opacity-50");
							builder.CloseElement();
							break;
						default:
							throw new ArgumentException("Unsupported DropdownDirection: " + DropdownDirection + ". Supported values are 'down' or 'right'.");
					}
				}
				builder.CloseElement();

				if (ShowLabel)
				{
					if (HideLabelSometimes)
					{
						builder.OpenElement(37, "div");
						builder.AddAttribute(38, "class", "hidden " + HideLabelAtSize + ":block ml-1 " + LabelTextClasses);
						builder.AddContent(39, Label);
						builder.CloseElement();
					}
					else
					{
						builder.OpenElement(40, "div");
						builder.AddAttribute(41, "class", "block ml-1 " + LabelTextClasses);
						builder.AddContent(42, Label);
						builder.CloseElement();
					}
				}
			}
			else
			{
				// Without an icon, the label is rendered whatever ShowLabel says, and no
				// breakpoint hiding is applied.
				builder.OpenElement(43, "div");
				builder.AddAttribute(44, "class", LabelTextClasses);
				builder.AddContent(45, Label);
				builder.CloseElement();
			}

			// The caret is drawn after the content when it is not overlaid on the icon. This
			// happens when a label is shown or there is no icon.
			if (ShowDropdownIndicator && !ShouldOverlayCaret)
			{
				var margin = ShowLabel || ShowIcon ? "ml-1" : "";
				builder.OpenElement(46, "i");
				// The class name here is built straight from DropdownDirection.
				builder.AddAttribute(47, "class", "fas fa-caret-" + DropdownDirection + " text-2xs text-vapp-icon opacity-50 " + margin);
				builder.CloseElement();
			}

			builder.CloseElement();
			builder.CloseElement();
		}

		private async Task OnClickHandlerAsync()
		{
			// Disabled blocks both click and keyboard activation here. The styling only dims the
			// button.
			if (Disabled) return;
			await OnClickCallback.InvokeAsync();
		}
		private async Task OnKeydownHandlerAsync(KeyboardEventArgs evt)
		{
			if (Disabled) return;
			// Only Enter invokes the callback. Every other key, including Space, is ignored.
			if (evt.Key == "Enter")
			{
				await OnClickCallback.InvokeAsync();
			}
		}
	}
}
