using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Runtime.CompilerServices;
using WelreLio.Sys.Logging;
using Venus.Helpers;

namespace Venus.Controls;

/// <summary>
/// A resizable split container with two panes that can be dragged to adjust their sizes.
/// </summary>
public class Splitter : VenusComponentBase, IAsyncDisposable
{
	private static readonly ILogger logger = LogManager.GetLogger("Venus.Controls.Splitter");

	public enum SplitterOrientation
	{
		Horizontal,
		Vertical,
		Auto
	}

	public enum MaximizedPane
	{
		None,
		First,
		Second
	}

	public enum AllowMaximizeMode
	{
		None,
		Both,
		First,
		Second
	}

	private void LogDebug(string message)
	{
		logger.Debug(LogMessage.Create("[Splitter] " + message));
	}

	#region Parameters

	/// <summary>
	/// The content of the first (left/top) pane.
	/// </summary>
	[Parameter]
	public RenderFragment? First { get; set; }

	/// <summary>
	/// The content of the second (right/bottom) pane.
	/// </summary>
	[Parameter]
	public RenderFragment? Second { get; set; }

	/// <summary>
	/// Content to display inside the splitter bar (e.g., a grabber icon).
	/// </summary>
	[Parameter]
	public RenderFragment? SplitterContent { get; set; }

	/// <summary>
	/// The orientation of the splitter. Horizontal shows panes side by side, Vertical shows panes top and bottom.
	/// Auto automatically switches between Horizontal and Vertical based on container aspect ratio.
	/// Default is Horizontal.
	/// </summary>
	[Parameter]
	public SplitterOrientation Orientation { get; set; }

	/// <summary>
	/// Callback invoked when the effective orientation changes (for Auto mode).
	/// </summary>
	[Parameter]
	public EventCallback<SplitterOrientation> EffectiveOrientationChanged { get; set; }

	/// <summary>
	/// Threshold in pixels for auto orientation switch. When width - height > threshold, switches to Horizontal.
	/// When height - width > threshold, switches to Vertical.
	/// </summary>
	[Parameter]
	public double AutoOrientationThreshold { get; set; } = 20;

	/// <summary>
	/// Whether to visually swap the panes. When true, First is displayed on the right/bottom
	/// and Second on the left/top. Double-clicking the splitter toggles this unless AllowFlip is false.
	/// Default is false.
	/// </summary>
	[Parameter]
	public bool Flip { get; set; }

	/// <summary>
	/// Whether double-clicking the splitter toggles Flip. Default is true.
	/// </summary>
	[Parameter]
	public bool AllowFlip { get; set; } = true;

	/// <summary>
	/// Callback invoked when Flip changes (e.g., via double-click).
	/// </summary>
	[Parameter]
	public EventCallback<bool> FlipChanged { get; set; }

	/// <summary>
	/// The position of the splitter as a percentage (0-100). The first pane takes this percentage
	/// of the available space. Default is 50.
	/// </summary>
	[Parameter]
	public double Position { get; set; } = 50;

	/// <summary>
	/// Callback invoked when the position changes during drag.
	/// Use with @bind-Position for two-way binding.
	/// </summary>
	[Parameter]
	public EventCallback<double> PositionChanged { get; set; }

	/// <summary>
	/// Minimum size in pixels for the first pane. Set to 0 to allow complete collapse.
	/// Default is 0.
	/// </summary>
	[Parameter]
	public double MinFirstSizePx { get; set; }

	/// <summary>
	/// Minimum size in pixels for the second pane. Set to 0 to allow complete collapse.
	/// Default is 0.
	/// </summary>
	[Parameter]
	public double MinSecondSizePx { get; set; }

	/// <summary>
	/// When true, forces the Position parameter to be applied immediately during drag releases.
	/// This bypasses minimum size constraints and is used during squeeze to toggle-dock.
	/// </summary>
	[Parameter]
	public bool ForcePosition { get; set; }

	/// <summary>
	/// Callback invoked when ForcePosition needs to be cleared after being applied.
	/// </summary>
	[Parameter]
	public EventCallback<bool> ForcePositionChanged { get; set; }

	/// <summary>
	/// Configures which panes can be maximized via the maximize button.
	/// None = no maximization. Both = either pane. First/Second = only that pane.
	/// </summary>
	[Parameter]
	public AllowMaximizeMode AllowMaximize { get; set; } = AllowMaximizeMode.None;

	/// <summary>
	/// The currently maximized pane state.
	/// </summary>
	[Parameter]
	public MaximizedPane Maximized { get; set; } = MaximizedPane.None;

	/// <summary>
	/// Callback invoked when the maximized state changes.
	/// </summary>
	[Parameter]
	public EventCallback<MaximizedPane> MaximizedChanged { get; set; }

	/// <summary>
	/// Whether to show a border between panes when one is maximized. Default is false.
	/// </summary>
	[Parameter]
	public bool ShowBorderWhenMaximized { get; set; }

	/// <summary>
	/// The size in pixels of the border shown when a pane is maximized. Only used when ShowBorderWhenMaximized is true.
	/// Default is 4.
	/// </summary>
	[Parameter]
	public double MaximizedBorderSize { get; set; } = 4;

	/// <summary>
	/// Whether to show maximize/restore buttons when panes can be maximized.
	/// Default is false.
	/// </summary>
	[Parameter]
	public bool ShowMaximizeAndRestoreButtons { get; set; }

	/// <summary>
	/// The icon color for the first pane's button. Default is "currentColor".
	/// </summary>
	[Parameter]
	public string FirstPaneButtonColor { get; set; } = "currentColor";

	/// <summary>
	/// The icon color for the second pane's button. Default is "currentColor".
	/// </summary>
	[Parameter]
	public string SecondPaneButtonColor { get; set; } = "currentColor";

	/// <summary>
	/// Hides the visual splitter bar while keeping the draggable area active.
	/// Panes expand to fill space, with margins around the invisible bar.
	/// Can be maximized/restored via buttons or persistent PaneState.renderConfig.
	/// Default is false.
	/// </summary>
	[Parameter]
	public bool TransparentBar { get; set; }

	/// <summary>
	/// The size in pixels of the splitter bar (or its draggable area when TransparentBar is true).
	/// Default is 6.
	/// </summary>
	[Parameter]
	public double SplitterBarSize { get; set; } = 6;

	/// <summary>
	/// When true, panes update in real-time during drag. When false, only the indicator moves
	/// during drag and panes resize on release. Default is true.
	/// </summary>
	[Parameter]
	public bool LiveResize { get; set; } = true;

	/// <summary>
	/// Animation duration in milliseconds for pane size transitions. Default is 150.
	/// </summary>
	[Parameter]
	public int AnimationDurationMs { get; set; } = 150;

	/// <summary>
	/// Additional CSS class for the root container.
	/// </summary>
	[Parameter]
	public string? Class { get; set; }

	/// <summary>
	/// Additional CSS class for the splitter bar.
	/// </summary>
	[Parameter]
	public string? SplitterBarClass { get; set; }

	/// <summary>
	/// Additional CSS class for the first pane.
	/// </summary>
	[Parameter]
	public string? FirstPaneClass { get; set; }

	/// <summary>
	/// Additional CSS class for the second pane.
	/// </summary>
	[Parameter]
	public string? SecondPaneClass { get; set; }

	/// <summary>
	/// Callback invoked when drag starts.
	/// </summary>
	[Parameter]
	public EventCallback OnDragStart { get; set; }

	/// <summary>
	/// Callback invoked when drag ends.
	/// </summary>
	[Parameter]
	public EventCallback OnDragEnd { get; set; }

	/// <summary>
	/// Callback invoked when the splitter bar itself is clicked (not dragged).
	/// Useful for handling click behavior when the bar is wider than visible due to PaneState margins.
	/// </summary>
	[Parameter]
	public EventCallback OnSplitterClick { get; set; }

	#endregion

	#region Injected Services

	[Inject]
	private VenusJS VenusJS { get; set; } = default!;

	#endregion

	#region Element References

	private ElementReference _containerRef;
	private ElementReference _firstPaneRef;
	private ElementReference _secondPaneRef;
	private ElementReference _splitterRef;
	private ElementReference _indicatorRef;

	#endregion

	#region Rendering

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Root container
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", ContainerClass);
		builder.AddAttribute(2, "style", ContainerStyle);
		builder.AddElementReferenceCapture(3, value => _containerRef = value);

		// Visual first pane (shows Second when flipped)
		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", GetFirstPaneClasses());
		builder.AddAttribute(6, "style", FirstPaneStyle);
		builder.AddElementReferenceCapture(7, value => _firstPaneRef = value);
		// Separate sequence numbers per branch mean that toggling Flip replaces the pane content
		// instead of diffing First against Second.
		if (Flip)
			builder.AddContent(8, Second);
		else
			builder.AddContent(9, First);
		if (ShowMaximizeAndRestoreButtons && CanShowFirstPaneButton())
		{
			RenderPaneButton(builder, 10,
				GetFirstPaneButtonStyle(),
				HandleFirstPaneButtonClick,
				GetFirstPaneButtonIcon(),
				Flip ? SecondPaneButtonColor : FirstPaneButtonColor);
		}
		builder.CloseElement();

		// Splitter bar
		builder.OpenElement(19, "div");
		builder.AddAttribute(20, "class", GetSplitterBarClasses());
		builder.AddAttribute(21, "style", SplitterBarStyle);
		// A click that arrives while a drag is still marked active is ignored by
		// HandleSplitterClick.
		builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSplitterClick));
		builder.AddAttribute(23, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleDoubleClick));
		builder.AddAttribute(24, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerDown));
		// Preventing the default on pointerdown and pointermove, together with touch-action: none
		// on the bar, keeps the browser from selecting text or scrolling while the bar is dragged.
		builder.AddEventPreventDefaultAttribute(25, "onpointerdown", true);
		builder.AddEventPreventDefaultAttribute(26, "onpointermove", true);
		builder.AddElementReferenceCapture(27, value => _splitterRef = value);
		if (SplitterContent != null)
		{
			// This exposes this instance to SplitterContent under the name "ParentSplitter", so
			// content inside the bar can reach the splitter.
			builder.OpenComponent<CascadingValue<Splitter>>(28);
			builder.AddComponentParameter(29, nameof(CascadingValue<Splitter>.Value), this);
			builder.AddComponentParameter(30, nameof(CascadingValue<Splitter>.Name), "ParentSplitter");
			builder.AddComponentParameter(31, nameof(CascadingValue<Splitter>.ChildContent), (RenderFragment)(content =>
			{
				content.OpenElement(32, "div");
				content.AddAttribute(33, "class", "absolute flex items-center justify-center pointer-events-none");
				content.AddAttribute(34, "style", SplitterContentStyle);
				content.AddContent(35, SplitterContent);
				content.CloseElement();
			}));
			builder.CloseComponent();
		}
		builder.CloseElement();

		// Visual second pane (shows First when flipped)
		builder.OpenElement(37, "div");
		builder.AddAttribute(38, "class", GetSecondPaneClasses());
		builder.AddAttribute(39, "style", SecondPaneStyle);
		builder.AddElementReferenceCapture(40, value => _secondPaneRef = value);
		if (Flip)
			builder.AddContent(41, First);
		else
			builder.AddContent(42, Second);
		if (ShowMaximizeAndRestoreButtons && CanShowSecondPaneButton())
		{
			RenderPaneButton(builder, 43,
				GetSecondPaneButtonStyle(),
				HandleSecondPaneButtonClick,
				GetSecondPaneButtonIcon(),
				Flip ? FirstPaneButtonColor : SecondPaneButtonColor);
		}
		builder.CloseElement();

		// Drag indicator (only visible while dragging without live resize)
		builder.OpenElement(52, "div");
		// The indicator is visible only during a drag without live resize; otherwise the panes
		// themselves show the position.
		builder.AddAttribute(53, "class", "absolute pointer-events-none bg-vapp-accent-primary z-50 " + (!LiveResize && _isDragging ? "" : "hidden"));
		builder.AddAttribute(54, "style", IndicatorStyle);
		builder.AddElementReferenceCapture(55, value => _indicatorRef = value);
		builder.CloseElement();

		builder.CloseElement();
	}

	private void RenderPaneButton(RenderTreeBuilder builder, int sequence, string style, Func<Task> onClick, string iconClass, string color)
	{
		// The region gives the button its own sequence-number space starting at 0. Callers only
		// need one reserved number each (10 and 43).
		builder.OpenRegion(sequence);

		builder.OpenElement(0, "button");
		builder.AddAttribute(1, "class", "absolute z-10 p-1 text-vapp-icon hover:text-vapp-icon-hover");
		builder.AddAttribute(2, "style", style);
		builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
		// This stops the button click from bubbling to handlers on the pane content.
		builder.AddEventStopPropagationAttribute(4, "onclick", true);

		builder.OpenElement(5, "i");
		builder.AddAttribute(6, "class", iconClass);
		builder.AddAttribute(7, "style", "color: " + color + "; text-shadow: -1px -1px 0 rgb(var(--vapp-surface-1) / 50%), 1px -1px 0 rgb(var(--vapp-surface-1) / 50%), -1px 1px 0 rgb(var(--vapp-surface-1) / 50%), 1px 1px 0 rgb(var(--vapp-surface-1) / 50%);");
		builder.CloseElement();

		builder.CloseElement();

		builder.CloseRegion();
	}

	#endregion

	#region Computed Properties

	/// <summary>
	/// The effective orientation, either from the Orientation parameter or computed from container size when Auto.
	/// </summary>
	public SplitterOrientation EffectiveOrientation => Orientation == SplitterOrientation.Auto
		? _effectiveOrientation
		: Orientation;

	private string ContainerClass
	{
		get
		{
			var flexDirection = EffectiveOrientation == SplitterOrientation.Horizontal ? "flex-row" : "flex-col";
			return $"flex {flexDirection} h-full w-full {Class}".Trim();
		}
	}

	/// <summary>
	/// Relative positioning anchors the absolutely positioned indicator and pane buttons to the
	/// container.
	/// </summary>
	private string ContainerStyle => "overflow: hidden; position: relative;";

	// When flipped, the visual position is inverted (100 - Position)
	private double VisualPosition => Flip ? 100 - Position : Position;

	private string GetFirstPaneClasses()
	{
		var baseClass = "overflow-hidden relative";
		var customClass = Flip ? SecondPaneClass : FirstPaneClass;
		return string.IsNullOrWhiteSpace(customClass) ? baseClass : $"{baseClass} {customClass}";
	}

	private string FirstPaneStyle
	{
		get
		{
			// Transition for animation, but disabled during drag for real-time feedback
			var transition = _isDragging ? "transition: none;" : $"transition: flex {AnimationDurationMs}ms ease-out;";

			// The visual first pane holds Second when flipped
			var isThisMaximized = Flip ? Maximized == MaximizedPane.Second : Maximized == MaximizedPane.First;
			var isOtherMaximized = Flip ? Maximized == MaximizedPane.First : Maximized == MaximizedPane.Second;

			double effectivePosition;
			double barOffset;
			if (isThisMaximized)
			{
				effectivePosition = 100.0;
				// While a pane is maximized, the bar shrinks to MaximizedBorderSize (or 0). Both
				// panes subtract that same width so the maximized pane plus the bar still fill the
				// container.
				barOffset = ShowBorderWhenMaximized ? MaximizedBorderSize : 0;
			}
			else if (isOtherMaximized)
			{
				effectivePosition = 0.0;
				barOffset = ShowBorderWhenMaximized ? MaximizedBorderSize : 0;
			}
			else
			{
				effectivePosition = VisualPosition;
				// Use calc() to account for the splitter bar taking up space
				barOffset = TransparentBar ? 0 : (VisualPosition / 100.0 * SplitterBarSize);
			}

			return $"flex: 0 0 calc({effectivePosition.ToCss()}% - {barOffset.ToCss()}px); overflow: hidden; {transition}";
		}
	}

	private string GetSecondPaneClasses()
	{
		var baseClass = "overflow-hidden relative";
		var customClass = Flip ? FirstPaneClass : SecondPaneClass;
		return string.IsNullOrWhiteSpace(customClass) ? baseClass : $"{baseClass} {customClass}";
	}

	private string SecondPaneStyle
	{
		get
		{
			// Transition for animation, but disabled during drag for real-time feedback
			var transition = _isDragging ? "transition: none;" : $"transition: flex {AnimationDurationMs}ms ease-out;";

			// The visual second pane holds First when flipped
			var isThisMaximized = Flip ? Maximized == MaximizedPane.First : Maximized == MaximizedPane.Second;
			var isOtherMaximized = Flip ? Maximized == MaximizedPane.Second : Maximized == MaximizedPane.First;

			double effectivePosition;
			double barOffset;
			if (isThisMaximized)
			{
				effectivePosition = 100.0;
				barOffset = ShowBorderWhenMaximized ? MaximizedBorderSize : 0;
			}
			else if (isOtherMaximized)
			{
				effectivePosition = 0.0;
				barOffset = ShowBorderWhenMaximized ? MaximizedBorderSize : 0;
			}
			else
			{
				effectivePosition = 100.0 - VisualPosition;
				// Use calc() to account for the splitter bar taking up space
				barOffset = TransparentBar ? 0 : ((100.0 - VisualPosition) / 100.0 * SplitterBarSize);
			}

			return $"flex: 0 0 calc({effectivePosition.ToCss()}% - {barOffset.ToCss()}px); overflow: hidden; {transition}";
		}
	}

	private string GetSplitterBarClasses()
	{
		var cursorClass = EffectiveOrientation == SplitterOrientation.Horizontal
			? "cursor-ew-resize"
			: "cursor-ns-resize";

		// Determine bar color based on state
		string barColorClass;
		if (TransparentBar)
		{
			// In transparent mode, use lighter colors so they're visible at the narrow width
			if (_atMinFirst || _atMinSecond)
				barColorClass = "bg-vapp-accent-warning";
			else if (_isDragging)
				barColorClass = "bg-vapp-accent-primary";
			else
				barColorClass = "hover:bg-vapp-accent-primary";
		}
		else
		{
			if (_atMinFirst || _atMinSecond)
				barColorClass = "bg-vapp-accent-warning";
			else if (_isDragging)
				barColorClass = "bg-vapp-accent-primary";
			else
				barColorClass = "bg-vapp-border hover:bg-vapp-accent-primary";
		}

		// Add relative positioning when content is shown (content is positioned relative to bar)
		var relativeClass = SplitterContent != null ? "relative" : "";

		var baseClass = $"flex-shrink-0 {barColorClass} transition-colors {cursorClass} {relativeClass}".Trim();
		return string.IsNullOrWhiteSpace(SplitterBarClass) ? baseClass : $"{baseClass} {SplitterBarClass}";
	}

	private string SplitterBarStyle
	{
		get
		{
			var sizeAttr = EffectiveOrientation == SplitterOrientation.Horizontal ? "width" : "height";
			var touchStyle = "touch-action: none;";
			var transition = _isDragging ? "" : $"transition: background-color {AnimationDurationMs}ms ease-out;";
			var overflowStyle = SplitterContent != null ? "overflow: visible;" : "";

			// Calculate effective size
			double effectiveSize;
			if (Maximized != MaximizedPane.None)
			{
				effectiveSize = ShowBorderWhenMaximized ? MaximizedBorderSize : 0;
			}
			else
			{
				effectiveSize = SplitterBarSize;
			}

			// When TransparentBar is true, use margins to create the draggable area
			// Margins are transparent and the bar itself is invisible
			string marginStyle = "";
			// The negative margins cancel the bar's own width in the flex layout. For example, a
			// 6px bar gets -3px on each side, so it takes up 0px while its 6px hit area overlaps
			// both panes. This is why the panes use no bar offset when TransparentBar is set.
			if (TransparentBar && Maximized == MaximizedPane.None)
			{
				// Negative margins extend the hit area beyond the actual bar
				var halfSize = (effectiveSize / 2).ToCss();
				if (EffectiveOrientation == SplitterOrientation.Horizontal)
				{
					marginStyle = $"margin-left: -{halfSize}px; margin-right: -{halfSize}px;";
				}
				else
				{
					marginStyle = $"margin-top: -{halfSize}px; margin-bottom: -{halfSize}px;";
				}
			}

			// Ensure splitter bar is always above panes when content is shown (for z-50)
			// Also ensure it's above panes in transparent mode (for the expanded hit area)
			var zIndexStyle = (TransparentBar || SplitterContent != null)
				? "z-index: 20;"
				: "";

			return $"{sizeAttr}: {effectiveSize.ToCss()}px; {touchStyle} {transition} {overflowStyle} {marginStyle} {zIndexStyle}";
		}
	}

	private string SplitterContentStyle
	{
		get
		{
			// Content is over the maximized pane when maximized
			var isOverFirst = Flip
				? Maximized == MaximizedPane.First
				: Maximized == MaximizedPane.Second;
			var isOverSecond = Flip
				? Maximized == MaximizedPane.Second
				: Maximized == MaximizedPane.First;

			if (EffectiveOrientation == SplitterOrientation.Horizontal)
			{
				// Vertical bar - content scales height to bar height, width to fit content
				var heightProps = "top: 0; bottom: 0;";
				if (isOverFirst)
				{
					// Position flush with left edge, zero margin from pane
					return $"{heightProps} left: 0; right: auto; width: auto; min-width: 100%;";
				}
				if (isOverSecond)
				{
					// Position flush with right edge, zero margin from pane
					return $"{heightProps} right: 0; left: auto; width: auto; min-width: 100%;";
				}
				// Centered when nothing maximized
				return $"{heightProps} left: 50%; right: auto; transform: translateX(-50%); width: auto; min-width: 100%;";
			}
			else
			{
				// Horizontal bar - content scales width to bar width, height to fit content
				var widthProps = "left: 0; right: 0;";
				if (isOverFirst)
				{
					// Position flush with top edge, zero margin from pane
					return $"{widthProps} top: 0; bottom: auto; height: auto; min-height: 100%;";
				}
				if (isOverSecond)
				{
					// Position flush with bottom edge, zero margin from pane
					return $"{widthProps} bottom: 0; top: auto; height: auto; min-height: 100%;";
				}
				// Centered when nothing maximized
				return $"{widthProps} top: 50%; bottom: auto; transform: translateY(-50%); height: auto; min-height: 100%;";
			}
		}
	}

	private string IndicatorStyle
	{
		get
		{
			// When flipped, the indicator position is inverted (100 - position)
			var visualIndicatorPosition = Flip ? 100 - _indicatorPosition : _indicatorPosition;

			if (EffectiveOrientation == SplitterOrientation.Horizontal)
			{
				return $"left: {visualIndicatorPosition.ToCss()}%; top: 0; bottom: 0; width: 2px; transform: translateX(-50%);";
			}
			else
			{
				return $"top: {visualIndicatorPosition.ToCss()}%; left: 0; right: 0; height: 2px; transform: translateY(-50%);";
			}
		}
	}

	private bool CanShowFirstPaneButton()
	{
		// When flipped, First is on the visual right, so show button when Second can be maximized
		// to the left. When not flipped, First is on the left, so use normal logic.
		var paneToCheck = Flip ? MaximizedPane.Second : MaximizedPane.First;
		var allowsCheck = Flip ? AllowMaximizeMode.Second : AllowMaximizeMode.First;

		if (Maximized == paneToCheck) return true;
		if (Maximized == MaximizedPane.None && (AllowMaximize == AllowMaximizeMode.Both || AllowMaximize == allowsCheck))
			return true;
		return false;
	}

	private bool CanShowSecondPaneButton()
	{
		// When flipped, Second is on the visual left, so show button when First can be maximized
		var paneToCheck = Flip ? MaximizedPane.First : MaximizedPane.Second;
		var allowsCheck = Flip ? AllowMaximizeMode.First : AllowMaximizeMode.Second;

		if (Maximized == paneToCheck) return true;
		if (Maximized == MaximizedPane.None && (AllowMaximize == AllowMaximizeMode.Both || AllowMaximize == allowsCheck))
			return true;
		return false;
	}

	private string GetFirstPaneButtonIcon()
	{
		var paneToCheck = Flip ? MaximizedPane.Second : MaximizedPane.First;
		return Maximized == paneToCheck
			? "fa-solid fa-arrow-down-left-and-arrow-up-right-to-center" // Restore icon
			: "fa-solid fa-arrow-up-right-and-arrow-down-left-from-center"; // Maximize icon
	}

	private string GetSecondPaneButtonIcon()
	{
		var paneToCheck = Flip ? MaximizedPane.First : MaximizedPane.Second;
		return Maximized == paneToCheck
			? "fa-solid fa-arrow-down-left-and-arrow-up-right-to-center" // Restore icon
			: "fa-solid fa-arrow-up-right-and-arrow-down-left-from-center"; // Maximize icon
	}

	private string GetFirstPaneButtonStyle() => "top: 0; right: 4px;";

	private string GetSecondPaneButtonStyle() => "top: 0; right: 4px;";

	#endregion

	#region Private Fields

	private double _savedPosition = 50;
	private double _indicatorPosition = 50;
	private bool _isDragging;
	private bool _usingJsDrag;
	private long? _activePointerId;
	private bool _atMinFirst;
	private bool _atMinSecond;
	private double _jumpedFromClientPos;

	// JS Interop
	private DotNetObjectReference<Splitter>? _dotNetRef;
	private double _lastContainerSize;

	// Auto orientation
	private bool _isObservingResize;
	private SplitterOrientation _effectiveOrientation = SplitterOrientation.Horizontal;
	private double _containerWidth;
	private double _containerHeight;

	// Track parameter changes for forwarding to JS
	private SplitterOrientation _previousOrientation;
	private MaximizedPane _previousMaximized;
	private double _previousPosition;
	private double _previousMinFirstSizePx;
	private double _previousMinSecondSizePx;
	private bool _previousFlip;
	private bool _hasRendered;
	private bool _needsJsStateUpdate;
	private bool _forcePositionPending;

	// JS Drag Mode
	private DotNetObjectReference<Splitter>? _dragDotNetRef;
	private int _renderCount;

	#endregion

	#region Drag Logic

	private async Task HandleFirstPaneButtonClick()
	{
		// Maximize/restore the visual first pane (accounting for flip)
		var paneToMaximize = Flip ? MaximizedPane.Second : MaximizedPane.First;
		await ToggleMaximize(paneToMaximize);
	}

	private async Task HandleSecondPaneButtonClick()
	{
		// Maximize/restore the visual second pane (accounting for flip)
		var paneToMaximize = Flip ? MaximizedPane.First : MaximizedPane.Second;
		await ToggleMaximize(paneToMaximize);
	}

	private async Task HandleSplitterClick()
	{
		// Don't fire the click callback if we just finished a drag
		if (_isDragging)
			return;

		if (OnSplitterClick.HasDelegate)
		{
			await OnSplitterClick.InvokeAsync();
		}
	}

	/// <summary>
	/// The local Flip value is toggled and reported. A host that does not bind FlipChanged can
	/// overwrite it on its next parameter set.
	/// </summary>
	private async Task HandleDoubleClick()
	{
		if (AllowFlip)
		{
			// Toggle the visual swap
			Flip = !Flip;
			await FlipChanged.InvokeAsync(Flip);
			StateHasChanged();
		}
	}

	private async Task OnPointerDown(PointerEventArgs e)
	{
		// Only the primary mouse button starts a drag. Touch and pen pointers always start one.
		if (e.PointerType == "mouse" && e.Button != 0)
			return;

		_isDragging = true;
		_activePointerId = e.PointerId;
		// The indicator starts at the current position so it does not jump when it becomes
		// visible.
		_indicatorPosition = Position;

		// JS drag mode: handle global pointer events and DOM manipulation in JavaScript
		LogDebug($"OnPointerDown: Using JS drag (LiveResize={LiveResize})");
		_usingJsDrag = true;

		// Create reference for global event handlers
		_dragDotNetRef ??= DotNetObjectReference.Create(this);

		// Convert Maximized enum to string
		var maximizedStr = Maximized switch
		{
			MaximizedPane.First => "first",
			MaximizedPane.Second => "second",
			_ => "none"
		};

		var allowMaximizeFirst = AllowMaximize == AllowMaximizeMode.Both || AllowMaximize == AllowMaximizeMode.First;
		var allowMaximizeSecond = AllowMaximize == AllowMaximizeMode.Both || AllowMaximize == AllowMaximizeMode.Second;

		// From here JavaScript owns the pointer tracking and DOM sizing. The drag only ends, and
		// _isDragging only clears, when JavaScript calls OnDragEndFromJs.
		await VenusJS.SplitterDragInvokeVoidAsync("startDrag",
			_dragDotNetRef,
			_containerRef,
			_firstPaneRef,
			_secondPaneRef,
			_splitterRef,
			e.PointerId,
			e.ClientX,
			e.ClientY,
			EffectiveOrientation == SplitterOrientation.Horizontal,
			Flip,
			Position,
			SplitterBarSize,
			MinFirstSizePx,
			MinSecondSizePx,
			allowMaximizeFirst,
			allowMaximizeSecond,
			MaximizedBorderSize,
			maximizedStr,
			LiveResize,
			_indicatorRef,
			AnimationDurationMs,
			TransparentBar);

		await OnDragStart.InvokeAsync();
		StateHasChanged();
	}

	#endregion

	#region Maximize/Restore Methods

	/// <summary>
	/// Maximizes the first pane, hiding the second pane.
	/// </summary>
	public async Task MaximizeFirst()
	{
		// This is a silent no-op when the mode excludes this pane. MaximizeSecond uses the
		// mirrored rule.
		if (AllowMaximize == AllowMaximizeMode.None || AllowMaximize == AllowMaximizeMode.Second)
			return;

		// The position is saved only when leaving the unmaximized state. Switching straight from
		// one maximized pane to the other keeps the split that Restore returns to.
		if (Maximized == MaximizedPane.None)
			_savedPosition = Position;

		Maximized = MaximizedPane.First;
		await MaximizedChanged.InvokeAsync(Maximized);
		StateHasChanged();
	}

	/// <summary>
	/// Maximizes the second pane, hiding the first pane.
	/// </summary>
	public async Task MaximizeSecond()
	{
		if (AllowMaximize == AllowMaximizeMode.None || AllowMaximize == AllowMaximizeMode.First)
			return;

		if (Maximized == MaximizedPane.None)
			_savedPosition = Position;

		Maximized = MaximizedPane.Second;
		await MaximizedChanged.InvokeAsync(Maximized);
		StateHasChanged();
	}

	/// <summary>
	/// Restores both panes to their pre-maximized state.
	/// </summary>
	public async Task Restore()
	{
		if (Maximized == MaximizedPane.None)
			return;

		Maximized = MaximizedPane.None;
		// Restore returns to the split recorded when a pane was first maximized, whether by
		// button, JavaScript or drag.
		Position = _savedPosition;

		await MaximizedChanged.InvokeAsync(MaximizedPane.None);
		await PositionChanged.InvokeAsync(Position);
		StateHasChanged();
	}

	/// <summary>
	/// Toggles maximization of the specified pane.
	/// </summary>
	public async Task ToggleMaximize(MaximizedPane pane)
	{
		// Asking for the pane that is already maximized restores it. MaximizedPane.None, when
		// nothing is maximized, does nothing.
		if (Maximized == pane)
			await Restore();
		else if (pane == MaximizedPane.First)
			await MaximizeFirst();
		else if (pane == MaximizedPane.Second)
			await MaximizeSecond();
	}

	#endregion

	#region JS Interop Helpers

	private async Task<double> GetContainerSizeAsync()
	{
		try
		{
			var sizeProperty = EffectiveOrientation == SplitterOrientation.Horizontal ? "width" : "height";
			return await VenusJS.DomUtilsInvokeAsync<double>("getElementSize", _containerRef, sizeProperty);
		}
		catch
		{
			return 0;
		}
	}

	#endregion

	#region Lifecycle Methods

	protected override void OnParametersSet()
	{
		base.OnParametersSet();

		// Detect parameter changes that need to be forwarded to JS
		// Only mark for update after the component has been rendered at least once
		if (_hasRendered)
		{
			if (Orientation != _previousOrientation ||
				Maximized != _previousMaximized ||
				Math.Abs(Position - _previousPosition) > 0.01 ||
				Math.Abs(MinFirstSizePx - _previousMinFirstSizePx) > 0.01 ||
				Math.Abs(MinSecondSizePx - _previousMinSecondSizePx) > 0.01 ||
				Flip != _previousFlip)
			{
				_needsJsStateUpdate = true;
			}
		}

		// When ForcePosition is set, mark for update to apply position immediately
		if (ForcePosition && !_forcePositionPending)
		{
			_forcePositionPending = true;
			_needsJsStateUpdate = true;
		}

		// Store current values for comparison
		_previousOrientation = Orientation;
		_previousMaximized = Maximized;
		_previousPosition = Position;
		_previousMinFirstSizePx = MinFirstSizePx;
		_previousMinSecondSizePx = MinSecondSizePx;
		_previousFlip = Flip;
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		_renderCount++;
		if (_isDragging)
		{
			LogDebug($"OnAfterRenderAsync #{_renderCount} (isDragging={_isDragging}, usingJsDrag={_usingJsDrag})");
		}

		await base.OnAfterRenderAsync(firstRender);

		if (firstRender)
		{
			// Element references are only valid after the first render, so registration with
			// JavaScript happens here and not in OnParametersSet.
			_dotNetRef = DotNetObjectReference.Create(this);

			// Capture initial parameter values for change tracking
			_previousOrientation = Orientation;
			_previousMaximized = Maximized;
			_previousPosition = Position;
			_previousMinFirstSizePx = MinFirstSizePx;
			_previousMinSecondSizePx = MinSecondSizePx;
			_previousFlip = Flip;
			_hasRendered = true;

			// Start observing for Auto mode
			var isAuto = Orientation == SplitterOrientation.Auto;
			// In Auto mode this is the initial _effectiveOrientation (Horizontal) until the
			// observer reports otherwise.
			var effectiveOrientationStr = EffectiveOrientation == SplitterOrientation.Horizontal ? "horizontal" : "vertical";

			try
			{
				// Convert Maximized enum to string
				var maximizedStr = Maximized switch
				{
					MaximizedPane.First => "first",
					MaximizedPane.Second => "second",
					_ => "none"
				};

				// Combined resize observer and parameter update endpoint
				// Observes resize changes AND receives state updates for Auto orientation, positions, maximized state, and flip
				await VenusJS.SplitterDragInvokeVoidAsync("observeSplitterResize",
					_containerRef,
					_firstPaneRef,
					_secondPaneRef,
					_splitterRef,
					isAuto,
					AutoOrientationThreshold,
					effectiveOrientationStr,
					Position,
					MinFirstSizePx,
					MinSecondSizePx,
					SplitterBarSize,
					TransparentBar,
					Flip,
					maximizedStr,
					_dotNetRef,
					nameof(OnAutoOrientationChanged),
					nameof(OnPositionConstrainedFromJs));
				// This is set only after registration succeeded. If it failed, pending state
				// updates stay queued and resize cleanup is skipped on dispose.
				_isObservingResize = true;
			}
			catch
			{
				// JS might not be ready, ignore errors
			}
		}

		// If parameters changed, update JS state
		if (_needsJsStateUpdate && _isObservingResize)
		{
			// The flags are cleared before the await, so a parameter change arriving while
			// JavaScript runs schedules a fresh update instead of being lost.
			_needsJsStateUpdate = false;
			var shouldForcePosition = _forcePositionPending;
			_forcePositionPending = false;

			try
			{
				var isAuto = Orientation == SplitterOrientation.Auto;
				// In Auto mode no fixed orientation is sent (null).
				var effectiveOrientationStr = isAuto ? null : (Orientation == SplitterOrientation.Horizontal ? "horizontal" : "vertical");
				var maximizedStr = Maximized switch
				{
					MaximizedPane.First => "first",
					MaximizedPane.Second => "second",
					_ => "none"
				};

				await VenusJS.SplitterDragInvokeVoidAsync("updateSplitterState",
					_containerRef,
					isAuto,
					Position,
					MinFirstSizePx,
					MinSecondSizePx,
					Flip,
					maximizedStr,
					effectiveOrientationStr,
					shouldForcePosition);

				// Clear ForcePosition after it's been applied
				if (shouldForcePosition && ForcePosition)
				{
					await ForcePositionChanged.InvokeAsync(false);
				}
			}
			catch
			{
				// Ignore errors during state update
			}
		}
	}

	#endregion

	#region JS Interop Callbacks

	/// <summary>
	/// Called by JavaScript when drag ends, to update final position and maximized state.
	/// </summary>
	[JSInvokable]
	public async Task OnDragEndFromJs(double finalPosition, string finalMaximized)
	{
		LogDebug($"OnDragEndFromJs called with position={finalPosition}, maximized={finalMaximized}");

		_isDragging = false;
		_usingJsDrag = false;
		_activePointerId = null;
		// JavaScript has ended the drag, so all drag state is reset before the result is applied.
		_atMinFirst = false;
		_atMinSecond = false;

		// Update maximized state from drag result
		var newMaximized = finalMaximized switch
		{
			"first" => MaximizedPane.First,
			"second" => MaximizedPane.Second,
			_ => MaximizedPane.None
		};

		// Track state transitions from JS
		var wasMaximized = Maximized != MaximizedPane.None;
		var isNowMaximized = newMaximized != MaximizedPane.None;

		// If becoming maximized, save current position first
		if (!wasMaximized && isNowMaximized)
			_savedPosition = Position;

		if (newMaximized != Maximized)
		{
			Maximized = newMaximized;
			await MaximizedChanged.InvokeAsync(Maximized);
		}

		// Only update position if not maximized
		if (newMaximized == MaximizedPane.None && Math.Abs(finalPosition - Position) > 0.01)
		{
			Position = finalPosition;
			await PositionChanged.InvokeAsync(Position);
		}

		await OnDragEnd.InvokeAsync();

		LogDebug("OnDragEndFromJs calling StateHasChanged");
		StateHasChanged();
	}

	/// <summary>
	/// Called by JavaScript when maximize button is clicked.
	/// </summary>
	[JSInvokable]
	public async Task OnMaximizeFromJs(string pane)
	{
		LogDebug($"OnMaximizeFromJs called with pane={pane}");
		// The position is saved unconditionally here. Any pane value other than "first" maximizes
		// Second.
		_savedPosition = Position;
		Maximized = pane == "first" ? MaximizedPane.First : MaximizedPane.Second;
		await MaximizedChanged.InvokeAsync(Maximized);

		LogDebug("OnMaximizeFromJs calling StateHasChanged");
		StateHasChanged();
	}

	/// <summary>
	/// Called by JavaScript when restore button is clicked.
	/// </summary>
	[JSInvokable]
	public async Task OnRestoreFromJs(double position)
	{
		LogDebug($"OnRestoreFromJs called with position={position}");
		Maximized = MaximizedPane.None;
		Position = position;
		await MaximizedChanged.InvokeAsync(MaximizedPane.None);
		await PositionChanged.InvokeAsync(Position);

		LogDebug("OnRestoreFromJs calling StateHasChanged");
		StateHasChanged();
	}

	[JSInvokable]
	public async Task OnContainerResized(double newSize)
	{
		// Ignore resize events when using Auto orientation - we use OnContainerResizedBoth instead
		if (Orientation == SplitterOrientation.Auto)
			return;

		// Ignore small changes and fires during drag
		if (_isDragging || Math.Abs(newSize - _lastContainerSize) < 1)
			return;

		_lastContainerSize = newSize;

		// Check if constraints need enforcement
		if (MinFirstSizePx <= 0 && MinSecondSizePx <= 0)
			return;

		// Only enforce when not maximized
		if (Maximized != MaximizedPane.None || newSize <= 0)
			return;

		// Pixel minimums become a percentage range for Position. For example, a 400px container
		// with MinFirstSizePx 100 and MinSecondSizePx 60 allows 25 to 85, so a Position of 20 is
		// raised to 25.
		var minFirstPercent = (MinFirstSizePx / newSize) * 100;
		var minSecondPercent = (MinSecondSizePx / newSize) * 100;
		if (minFirstPercent > 100 - minSecondPercent)
			return;
		var constrainedPosition = Math.Clamp(Position, minFirstPercent, 100 - minSecondPercent);

		if (Math.Abs(constrainedPosition - Position) > 0.01)
		{
			Position = constrainedPosition;
			await PositionChanged.InvokeAsync(Position);
			StateHasChanged();
		}
	}

	/// <summary>
	/// Called by JavaScript when container resizes in Auto mode, with both dimensions.
	/// </summary>
	[JSInvokable]
	public async Task OnContainerResizedBoth(double width, double height)
	{
		// Ignore small changes and fires during drag
		if (_isDragging || (Math.Abs(width - _containerWidth) < 1 && Math.Abs(height - _containerHeight) < 1))
			return;

		// The sizes are recorded even outside Auto mode, but only Auto mode goes on to use them.
		_containerWidth = width;
		_containerHeight = height;

		// Only do orientation switching in Auto mode
		if (Orientation != SplitterOrientation.Auto)
			return;

		// Determine new orientation based on aspect ratio with hysteresis
		SplitterOrientation newOrientation;
		var widthDiff = width - height;

		// This is hysteresis: inside ±threshold the current orientation is kept. With a threshold
		// of 20, 500x490 (difference 10) keeps the orientation, while 500x470 switches to
		// Horizontal.
		if (widthDiff > AutoOrientationThreshold)
		{
			newOrientation = SplitterOrientation.Horizontal;
		}
		else if (widthDiff < -AutoOrientationThreshold)
		{
			newOrientation = SplitterOrientation.Vertical;
		}
		else
		{
			// Without an orientation change, still enforce minimums at old orientation
			await HandleMinimumSizeConstraints();
			return;
		}

		if (newOrientation != _effectiveOrientation)
		{
			_effectiveOrientation = newOrientation;
			await EffectiveOrientationChanged.InvokeAsync(_effectiveOrientation);
			StateHasChanged();
		}

		// Enforce minimum sizes after orientation is finalized
		await HandleMinimumSizeConstraints();
	}

	/// <summary>
	/// Checks if minimum size constraints are violated and clamps position to allowed range.
	/// </summary>
	private async Task HandleMinimumSizeConstraints()
	{
		// Only enforce when minimums are set and not maximized
		if ((MinFirstSizePx <= 0 && MinSecondSizePx <= 0) || Maximized != MaximizedPane.None)
			return;

		// Get the current container size in the effective orientation
		var currentContainerSize = EffectiveOrientation == SplitterOrientation.Horizontal
			? _containerWidth
			: _containerHeight;

		// The size comes from the last OnContainerResizedBoth call. Before any call it is 0 and
		// nothing is clamped.
		if (currentContainerSize <= 0)
			return;

		var minFirstPercent = (MinFirstSizePx / currentContainerSize) * 100;
		var minSecondPercent = (MinSecondSizePx / currentContainerSize) * 100;
		if (minFirstPercent > 100 - minSecondPercent)
			return;
		var constrainedPosition = Math.Clamp(Position, minFirstPercent, 100 - minSecondPercent);

		if (Math.Abs(constrainedPosition - Position) > 0.01)
		{
			Position = constrainedPosition;
			await PositionChanged.InvokeAsync(Position);
			StateHasChanged();
		}
	}

	/// <summary>
	/// Called by JavaScript when orientation changes due to auto-orientation observer.
	/// </summary>
	[JSInvokable]
	public async Task OnAutoOrientationChanged(int orientation)
	{
		// 0 means Horizontal; every other value means Vertical.
		var newOrientation = orientation == 0 ? SplitterOrientation.Horizontal : SplitterOrientation.Vertical;
		if (newOrientation != _effectiveOrientation)
		{
			_effectiveOrientation = newOrientation;

			// Explicitly notify parent of orientation change via two-way binding
			await EffectiveOrientationChanged.InvokeAsync(_effectiveOrientation);
			StateHasChanged();
		}
	}

	/// <summary>
	/// Called by JavaScript when position is constrained due to minimum size constraints.
	/// This ensures the .NET state stays in sync with the actual DOM state.
	/// </summary>
	[JSInvokable]
	public async Task OnPositionConstrainedFromJs(double position)
	{
		// JavaScript has already moved the DOM, so only Position and the host are updated. Changes
		// of 0.01 or less are ignored.
		if (Math.Abs(position - Position) > 0.01)
		{
			Position = position;
			await PositionChanged.InvokeAsync(Position);
			StateHasChanged();
		}
	}

	#endregion

	#region IAsyncDisposable

	public async ValueTask DisposeAsync()
	{
		// Clean up JS observers
		if (_isObservingResize)
		{
			try
			{
				// The observer is removed before _dotNetRef, which it was given, is disposed
				// below. Errors are ignored so disposal always reaches the Dispose calls.
				await VenusJS.SplitterDragInvokeVoidAsync("unobserveResize", _containerRef);
			}
			catch
			{
				// Ignore cleanup errors
			}
		}

		_dotNetRef?.Dispose();
		_dragDotNetRef?.Dispose();
	}

	#endregion
}
