using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using WelreLio.Sys;
using Venus.Model;
using Venus.Services;

namespace Venus.Controls.Dialogs;

public class BaseDialog : ComponentBase, IKeyboardShortcutHandler, IDisposable
{
	[Parameter]
	public string Title { get; set; }

	/// <summary>
	/// Returns the runtime id for the dialog box element.
	/// </summary>
	public string DialogElementId { get { return _dialogId; } }
	/// <summary>
	/// Render this fragment on the title bar, instead of the default title bar
	/// </summary>
	[Parameter]
	public RenderFragment TitleBarFragment { get; set; }
	/// <summary>
	/// Background color of dialog.
	/// </summary>
	[Parameter]
	public string BackgroundColorClasses { get; set; } = "bg-vapp-elevated-2";
	[Parameter]
	public string TextColorClasses { get; set; } = "text-vapp-text-primary";
	[Parameter]
	public string TitleBarColorClasses { get; set; } = "text-vapp-text-primary !border-vapp-border";
	[Parameter]
	public string BorderColorClasses { get; set; } = "border-vapp-border";
	[Parameter]
	public string CloseButtonColorClasses { get; set; } = "text-vapp-text-primary";
	/// <summary>
	/// If you need something really special. But ideally not.
	/// </summary>
	[Parameter]
	public string CustomStyle { get; set; }
	[Parameter]
	public string CustomSubmitButtonClasses { get; set; }
	/// <summary>
	/// Content that goes inside the dialog. It will be enclosed in a div that scales gracefully.
	/// </summary>
	[Parameter]
	public RenderFragment ChildContent { get; set; }
	/// <summary>
	/// Optional RenderFragment placed after dialog-base div but still inside container, for fixed footer elements.
	/// </summary>
	[Parameter]
	public RenderFragment BottomFragment { get; set; }
	/// A close dialog button will be shown at the top right corner of the dialog.
	[Parameter]
	public bool ShowCloseDialogButton { get; set; }
	/// <summary>
	/// Also forces a close button on narrow full-width layouts below 640 px, but never for a
	/// persisted dialog, which must not be dismissible.
	/// </summary>
	private bool ShowCloseDialogButtonInternal { get { return ShowCloseDialogButton || (Settings.IsFullPageWidthWhenNarrow && _venusSession.Width < VenusConstants.Width_sm && !Settings.PersistDialog); } }
	[Parameter]
	public bool ShowCancelButton { get; set; }
	[Parameter]
	public Action OnCancel { get; set; }
	/// <summary>
	/// Similar to the close button shown on the top-right corner, but shown on the bottom. Also it's a custom text label descriptive instead of an icon.
	/// </summary>
	[Parameter]
	public bool ShowSubmitButton { get; set; }
	[Parameter]
	public bool DisableSubmitButton { get; set; }
	[Parameter]
	public string CustomSubmitButtonLabel { get; set; }
	[Parameter]
	public string CustomCancelButtonLabel { get; set; }
	/// <summary>
	/// This function will be invoked after Submit is clicked.
	/// If it returns false, the dialog will hide afterwards.
	/// </summary>
	[Parameter]
	public Func<Task<bool>> OnSubmitAsync { get; set; }
	[Parameter]
	public EventCallback OnDialogBodyClickedCallback { get; set; }
	[Parameter]
	public DialogSettings Settings { get; set; }
	public class DialogSettings
	{
		/// <summary>
		/// Dialog can be dragged.
		/// </summary>
		public bool IsDraggable;
		/// <summary>
		/// On phone/small screen normally.
		/// </summary>
		public bool IsFullPageWidthWhenNarrow;
		/// <summary>
		/// On phone/small screen you normally have a bigger height, say 70vh. How fullpage you can consider on keeps the max height, such as 70vh, intact if it's for example 70vh on narrow.
		/// </summary>
		public bool IsFullPageHeightWhenNarrow;
		/// <summary>
		/// Dialogs shrink to the smallest but also never grow beyond the MaxWith value (which goes up to 90% of the screen). If you want regular text you might want to use the full screen width instead (this is a hack, better way is to use className to use all of the width via w-full).
		/// </summary>
		public bool KeepMaxWidth;
		/// <summary>
		/// Remove whitespace around content. That's a p-6 rem padding
		/// </summary>
		public bool RemoveDefaultPadding;
		/// <summary>
		/// When contents become large, they will exceed the container frame and don't get prompted scroll with the container against the edge remember the edge.
		/// </summary>
		public bool DisableScrolling;
		/// <summary>
		/// Dialog will not close on escape or when clicking on background.
		/// </summary>
		public bool PersistDialog;
		/// <summary>
		/// Render with no background overlay (dim-the-page effect). Applies to both the fullscreen and phone-drawer variants; the inner dialog's border / width / position are unchanged.
		/// </summary>
		public bool DisableBackgroundOverlay;
		/// <summary>
		/// Keep the overlay but make it invisible — clicks still dismiss (AllowBackgroundClick still fires).
		/// </summary>
		public bool IsFullyTransparent;
		/// <summary>
		/// Dismiss the dialog on mouseenter over the background overlay, instead of requiring a click.
		/// </summary>
		public bool DismissOnHoverBackground;
		/// <summary>
		/// Keep the dialog rendered (in the DOM, not closed) even when hidden, so its component state survives open/close cycles (call Show() again to bring it back). Style-hide while unshown — mainly for the phone drawer. Use only when you control when you Hide()/unmount it.
		/// </summary>
		public bool KeepMounted;
		public bool BlurBackground = true;
		/// <summary>
		/// Additional content classes, appended to the default padding classes.
		/// </summary>
		public string ContentClasses;
		/// <summary>
		/// Override the default max-height class.
		/// </summary>
		public string ContainerMaxHeightClass;
		/// <summary>
		/// Replaces the height classes when the dialog is not full page when narrow.
		/// </summary>
		public string DesktopSizingOverrideClasses;
		/// <summary>
		/// If set, dismiss routes focus to this area instead of the plex.
		/// </summary>
		public FocusedArea? FocusAreaOnHide;
	}

	public enum Position
	{
		Left,
		Right,
		Top,
		Bottom,
	}

	/// <summary>
	/// Shows the dialog whenever parameters are set.
	/// </summary>
	[Parameter]
	public bool StartVisible { get; set; }
	[Parameter]
	public int? ZIndex { get; set; }
	/// <summary>
	/// If your dialog has important input, use this on to have Submit invoked after escape or clicking on the background.
	/// </summary>
	[Parameter]
	public bool AutoSaveOnClose { get; set; }
	[Parameter]
	public string[] AllowedKeyboardShortcuts { get; set; }
	/// <summary>
	/// Set to true if you have another mechanism to set the initial focus for your dialog.
	/// </summary>
	[Parameter]
	public bool DisableAutoFocus { get; set; }
	[Parameter]
	public EventCallback<bool> IsShowingChanged { get; set; }
	public bool IsShowing { get; private set; }
	private string SubmitButtonLabel
	{
		get
		{
			if (!string.IsNullOrEmpty(CustomSubmitButtonLabel))
			{
				return CustomSubmitButtonLabel;
			}
			return Localizer["Button.OK"];
		}
	}
	private string CancelButtonLabel
	{
		get
		{
			if (!string.IsNullOrEmpty(CustomCancelButtonLabel))
			{
				return CustomCancelButtonLabel;
			}
			return Localizer["Button.Cancel"];
		}
	}
	/// <summary>
	/// The default dialog layer is 50 plus the stacking offset. An explicit ZIndex is used as given
	/// and is not offset.
	/// </summary>
	private string ZIndexString
	{
		get
		{
			if (!ZIndex.HasValue)
			{
				return $"z-index: {50 + _zIndexOffset};";
			}
			return $"z-index: {ZIndex};";
		}
	}

	/// <summary>
	/// The overlay sits 5 below its own dialog, so it covers lower dialogs but not this one. With
	/// an explicit ZIndex, overlay and dialog share the same value.
	/// </summary>
	private string ZIndexStringForBackgroundOverlay
	{
		get
		{
			if (!ZIndex.HasValue)
			{
				return $"z-index: {45 + _zIndexOffset};";
			}
			return $"z-index: {ZIndex};";
		}
	}
	[Inject]
	private FocusManager FocusManager { get; set; }
	[Inject]
	private VenusSession _venusSession { get; set; }
	[Inject]
	private VenusJS _VenusJS { get; set; }
	[Inject]
	private ILocalizer Localizer { get; set; }

	/// <summary>
	/// Runtime ids for the dialog container, box and content elements.
	/// </summary>
	private string _dialogContainerId = Guid.NewGuid().ToString();
	private string _dialogId = Guid.NewGuid().ToString();
	private string _dialogContentId = Guid.NewGuid().ToString();
	private BackgroundOverlayControl _backgroundOverlay;
	private int _zIndexOffset = 0;
	/// <summary>
	/// Once we are opened, before we render again. Needed to enable slide.
	/// </summary>
	private bool _isSlidePending = false;
	private DotNetObjectReference<BaseDialog> _objRef;
	private bool _isDisposed = false;
	private bool _initialFocusSet = false;
	private bool _hasPushedDialogShowing = false;
	private bool _hasBeenShown = false;
	private bool _isHiddenForPositioning = false;

	/// <summary>
	/// Whether the dialog is in the Stuck to the bottom of the page (iOS sheet) layout
	/// </summary>
	private bool IsStuckToBottom { get { return Settings.IsFullPageWidthWhenNarrow && !Settings.IsFullPageHeightWhenNarrow && _venusSession.IsPhoneUser; } }
	private string PlaceClasses { get { return IsStuckToBottom ? "place-items-end sm:place-items-center" : "place-items-center"; } }
	/// <summary>
	/// Stuck-to-bottom starts one viewport height down. The slide into place comes from slideDrawer
	/// after render.
	/// </summary>
	private string initYPosClass { get { return IsStuckToBottom ? "top-[100%]" : "top-0"; } }

	/// <summary>
	/// DesktopSizingOverrideClasses is honoured only when the dialog is not full width when narrow,
	/// and it replaces the height classes.
	/// </summary>
	private string SizingAndBorderClasses
	{
		get
		{
			string mobile;
			string desktop;
			if (Settings.IsFullPageWidthWhenNarrow)
			{
				if (Settings.IsFullPageHeightWhenNarrow)
				{
					mobile = $@"w-screen {(Settings.KeepMaxWidth ? "" : "sm:w-fit")} sm:rounded-md sm:border sm:shadow sm:max-w-[620px] md:max-w-[720px] mdlg:max-w-[860px] lg:max-w-[1000px]";
					desktop = $@"h-screen max-h-screen sm:h-fit sm:max-h-[90vh]";
				}
				else
				{
					mobile = $@"w-screen {(Settings.KeepMaxWidth ? "" : "sm:w-fit")} {
							((_venusSession).IsPhoneUser ? "rounded-t-3xl min-h-[40vh] border-t" : "rounded-md border")
						} sm:rounded-md shadow sm:max-w-[620px] md:max-w-[720px] mdlg:max-w-[860px] lg:max-w-[1000px]";
					desktop = "h-fit max-h-[98vh]";
				}
			}
			else
			{
				//Desktop
				mobile = $@"rounded-md border {(Settings.KeepMaxWidth ? "w-screen" : "sm:w-fit")} shadow max-w-[90vw] sm:max-w-[620px] md:max-w-[720px] mdlg:max-w-[860px] lg:max-w-[1000px]";
				desktop = "h-fit max-h-screen";

				if (!string.IsNullOrWhiteSpace(Settings.DesktopSizingOverrideClasses))
				{
					return $"{mobile} {Settings.DesktopSizingOverrideClasses}";
				}
			}
			return $"{mobile} {desktop}";
		}
	}

	private string TitleBarClasses
	{
		get
		{
			if (Settings.IsFullPageWidthWhenNarrow)
			{
				if (Settings.IsFullPageHeightWhenNarrow)
				{
					return $"sm:rounded-t-md";
				}
				else if (IsStuckToBottom)
				{
					return $"rounded-t-2xl sm:rounded-t-md";
				}
			}
			return "rounded-t-md";
		}
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Renders nothing when closed, unless it is still fading out or KeepMounted has kept it in
		// the DOM since its first Show.
		if (!IsShowing && !_isFadingOut && !(Settings.KeepMounted && _hasBeenShown))
		{
			return;
		}

		const string drawerHandleMarkup = "<div class=\"flex items-center justify-center mt-1.5\"><div class=\"w-16 h-1 rounded-full bg-vapp-border-subtle\"></div></div>";
		const string closeIconMarkup = "<i class=\"fas fa-fw fa-close\"></i>";
		string dragCursorClasses = !Settings.IsDraggable ? "" : (Settings.IsFullPageWidthWhenNarrow ? "cursor-auto sm:cursor-move" : "cursor-move");

		// The overlay exists only while showing. It is removed as soon as a fade-out starts, so
		// the page behind it is usable during the fade.
		if (IsShowing && !Settings.DisableBackgroundOverlay)
		{
			builder.OpenComponent<BackgroundOverlayControl>(0);
			builder.AddComponentParameter(1, "IsBlurBackgroundEnabled", Settings.BlurBackground);
			builder.AddComponentParameter(2, "ZIndex", ZIndexStringForBackgroundOverlay);
			builder.AddComponentParameter(3, "IsFullyTransparent", Settings.IsFullyTransparent);
			builder.AddComponentParameter(4, "DismissOnToolbarClick", false);
			// Overlay clicks go through DismissDialog, so the auto-save and OnCancel rules apply
			// as with Escape.
			builder.AddComponentParameter(5, "OnClickCallback", EventCallback.Factory.Create(this, DismissDialog));
			builder.AddComponentReferenceCapture(6, overlay => _backgroundOverlay = (BackgroundOverlayControl)overlay);
			builder.CloseComponent();
		}

		string visibilityClasses;
		// While fading out, the container stays visible but ignores pointer input.
		// Hidden-for-positioning keeps the element laid out but invisible.
		if ((IsShowing || _isFadingOut) && !_isHiddenForPositioning)
		{
			visibilityClasses = IsShowing ? "" : "pointer-events-none";
		}
		else
		{
			visibilityClasses = "invisible pointer-events-none";
		}

		builder.OpenElement(7, "div");
		builder.AddAttribute(8, "id", _dialogContainerId);
		builder.AddAttribute(9, "class", $"fixed {initYPosClass} left-0 grid h-[100dvh] w-screen transition-all duration-150 ease-out {PlaceClasses} {visibilityClasses}");
		builder.AddAttribute(10, "style", ZIndexString);

		builder.OpenElement(11, "div");
		builder.AddAttribute(12, "class", "h-fit w-fit");

		string dialogBaseClasses = Settings.IsFullPageWidthWhenNarrow ? "dialog-base dialog-full-page-when-narrow" : "dialog-base";
		string maxHeightClass = string.IsNullOrWhiteSpace(Settings.ContainerMaxHeightClass) ? "max-h-screen" : Settings.ContainerMaxHeightClass;
		string dialogStateClasses = IsShowing && !_isHiddenForPositioning ? "visible opacity-100" : (_isFadingOut ? "visible opacity-0" : "invisible opacity-0");

		builder.OpenElement(13, "div");
		builder.AddAttribute(14, "id", _dialogId);
		builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DialogBodyClickedAsync));
		// Stops clicks inside the dialog box from reaching the container, where a click is treated
		// as a dismiss.
		builder.AddEventStopPropagationAttribute(16, "onclick", true);
		builder.AddEventStopPropagationAttribute(17, "oncontextmenu", true);
		builder.AddAttribute(18, "style", $"{CustomStyle} {ZIndexString}");
		// The outer element ignores pointer input and the inner box re-enables it, so only the
		// visible box takes clicks.
		builder.AddAttribute(19, "class", $"{dialogBaseClasses} {(IsStuckToBottom ? "dialog-stuck-to-bottom" : "")} {maxHeightClass} pointer-events-none {dialogStateClasses} transition ease-out duration-300 relative");

		builder.OpenElement(20, "div");
		builder.AddAttribute(21, "class", $"{SizingAndBorderClasses} {BackgroundColorClasses} {TextColorClasses} {BorderColorClasses} mx-auto pointer-events-auto transition-colors ease-out duration-300 flex flex-col ");

		if (TitleBarFragment != null)
		{
			builder.OpenElement(22, "div");
			// The drag handle id that OnAfterRenderAsync passes to
			// setupDraggableElementWithHandle.
			builder.AddAttribute(23, "id", _dialogId + "Header");
			builder.AddAttribute(24, "class", $"{TitleBarClasses} {TitleBarColorClasses} border-b {dragCursorClasses}");
			builder.OpenElement(25, "div");
			builder.AddAttribute(26, "class", "flex place-items-center");
			builder.OpenElement(27, "div");
			builder.AddAttribute(28, "class", "w-full");
			builder.AddContent(29, TitleBarFragment);
			builder.CloseElement();
			if (ShowCloseDialogButtonInternal)
			{
				builder.OpenElement(30, "div");
				builder.AddAttribute(31, "class", "w-8 absolute right-0");
				builder.OpenElement(32, "div");
				// When the button is shown only because of the narrow full-width layout, sm:hidden
				// hides it again at wider breakpoints.
				builder.AddAttribute(33, "class", "cursor-pointer " + (ShowCloseDialogButton ? CloseButtonColorClasses : "sm:hidden"));
				builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissDialog));
				builder.AddMarkupContent(35, closeIconMarkup);
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
		}
		else if (!string.IsNullOrEmpty(Title) || Settings.IsDraggable)
		{
			builder.OpenElement(36, "div");
			builder.AddAttribute(37, "id", _dialogId + "Header");
			builder.AddAttribute(38, "class", $"{TitleBarClasses} {TitleBarColorClasses} {dragCursorClasses} {(string.IsNullOrEmpty(Title) ? "bg-vapp-surface-1" : "")}");
			if (IsStuckToBottom)
			{
				builder.AddMarkupContent(39, drawerHandleMarkup);
			}
			builder.OpenElement(40, "div");
			builder.AddAttribute(41, "class", "flex place-items-center");
			builder.AddMarkupContent(42, "<div class=\"w-8\"></div>");
			builder.OpenElement(43, "div");
			builder.AddAttribute(44, "class", "flex-grow text-center font-bold py-1");
			builder.AddContent(45, Title);
			builder.CloseElement();
			builder.OpenElement(47, "div");
			builder.AddAttribute(48, "class", "w-8");
			// The bottom sheet shows a drag handle instead of a close icon.
			if (!IsStuckToBottom && ShowCloseDialogButtonInternal)
			{
				builder.OpenElement(49, "div");
				builder.AddAttribute(50, "class", "cursor-pointer " + (ShowCloseDialogButton ? CloseButtonColorClasses : "sm:hidden"));
				builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissDialog));
				builder.AddMarkupContent(52, closeIconMarkup);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
			if (!_venusSession.IsPhoneUser)
			{
				builder.OpenElement(53, "hr");
				builder.AddAttribute(54, "class", TitleBarColorClasses + " m-0");
				builder.CloseElement();
			}
			builder.CloseElement();
		}
		else if (ShowCloseDialogButtonInternal)
		{
			if (IsStuckToBottom)
			{
				builder.AddMarkupContent(55, drawerHandleMarkup);
			}
			builder.OpenElement(56, "div");
			builder.AddAttribute(57, "class", "flex place-items-center justify-end pt-2 px-1");
			builder.OpenElement(58, "div");
			builder.AddAttribute(59, "class", "w-8");
			if (!IsStuckToBottom)
			{
				builder.OpenElement(60, "div");
				builder.AddAttribute(61, "class", "cursor-pointer " + CloseButtonColorClasses);
				builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissDialog));
				builder.AddMarkupContent(63, closeIconMarkup);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
		}

		string scrollClasses = Settings.DisableScrolling ? "overflow-hidden" : "overflow-y-auto";
		string bottomPaddingClasses = _venusSession.IsPhoneUser && (IsStuckToBottom || Settings.IsFullPageHeightWhenNarrow) ? "sm:pb-0" : "";

		builder.OpenElement(64, "div");
		builder.AddAttribute(65, "class", $"flex-grow flex flex-col {scrollClasses} {bottomPaddingClasses}");
		builder.OpenElement(66, "div");
		builder.AddAttribute(67, "id", _dialogContentId);
		builder.AddAttribute(68, "class", GetContentClasses());
		builder.AddContent(69, ChildContent);
		builder.CloseElement();

		if (ShowCancelButton || ShowSubmitButton)
		{
			builder.OpenElement(70, "div");
			builder.AddAttribute(71, "class", "flex flex-row justify-end gap-2 pb-3 px-3 sm:pb-6 sm:px-6");
			// Marker attribute on the button row; the component itself never reads it.
			builder.AddAttribute(72, "keyboard-selectable-button-row");
			if (ShowCancelButton)
			{
				builder.OpenElement(73, "button");
				builder.AddAttribute(74, "class", (ShowSubmitButton ? "btn" : "btn-default") + " w-40");
				builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCancelButtonClick));
				builder.AddEventStopPropagationAttribute(76, "onclick", true);
				builder.AddAttribute(77, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => HandleButtonRowKeyDownAsync(args, true)));
				builder.AddElementReferenceCapture(78, element => _cancelButtonRef = element);
				builder.AddContent(79, CancelButtonLabel);
				builder.CloseElement();
			}
			if (ShowSubmitButton)
			{
				builder.OpenElement(85, "button");
				builder.AddAttribute(86, "class", $"{CustomSubmitButtonClasses ?? "btn-default"} w-40 {(DisableSubmitButton ? "disabled" : "")}");
				builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
				builder.AddEventStopPropagationAttribute(88, "onclick", true);
				builder.AddAttribute(89, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => HandleButtonRowKeyDownAsync(args, false)));
				builder.AddElementReferenceCapture(90, element => _submitButtonRef = element);
				builder.AddContent(91, SubmitButtonLabel);
				builder.CloseElement();
			}
			builder.CloseElement();
		}
		builder.CloseElement();

		builder.AddContent(93, BottomFragment);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	protected override void OnParametersSet()
	{
		// Replaced on every parameter set when null, so the rest of the code can read Settings
		// without null checks.
		Settings ??= new DialogSettings();
		// Runs on every parameter update, so a parent re-render calls Show again, also after a
		// close: AlertAndStatusDialog relies on it to show the next queued alert after a drawer
		// swipe. _hasPushedDialogShowing keeps the dialog count from rising twice.
		if (StartVisible)
		{
			Show();
		}
	}

	private string GetContentClasses()
	{
		var classes = new List<string>();

		if (Settings.DisableScrolling)
		{
			classes.Add("flex-1 flex flex-col min-h-0 overflow-hidden");
		}
		if (!Settings.RemoveDefaultPadding)
		{
			classes.Add("p-3 sm:p-6");
		}
		if (!string.IsNullOrWhiteSpace(Settings.ContentClasses))
		{
			classes.Add(Settings.ContentClasses);
		}

		return string.Join(" ", classes);
	}

	/// <summary>
	/// No-op when unchanged. The re-render goes through InvokeAsync, so callers need not be on the
	/// renderer's context.
	/// </summary>
	public void SetHiddenForPositioning(bool hidden)
	{
		if (_isHiddenForPositioning == hidden)
		{
			return;
		}

		_isHiddenForPositioning = hidden;
		InvokeAsync(StateHasChanged);
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (_isDisposed)
		{
			return;
		}

		// _objRef is created on the first render unless Show already created it; the JS handlers below depend on it.
		if (firstRender)
		{
			_objRef ??= DotNetObjectReference.Create(this);
		}
		// These handlers are registered again after every render while showing.
		if (IsShowing)
		{
			if (!Settings.PersistDialog)
			{
				await _VenusJS.VenusUtilsInvokeVoidAsync("registerTrueClickHandler", _dialogContainerId, nameof(DismissDialog), _objRef);
			}
			if (Settings.DismissOnHoverBackground && !Settings.DisableBackgroundOverlay)
			{
				await _VenusJS.VenusUtilsInvokeVoidAsync("registerHoverHandler", _dialogContainerId, nameof(DismissDialog), _objRef);
			}

			if (_venusSession.IsPhoneUser)
			{
				if (_isSlidePending)
				{
					await _VenusJS.VenusUtilsInvokeVoidAsync("slideDrawer", _dialogContainerId, Position.Bottom, true);
					// Cleared after one slide, so later renders during the same showing do not
					// replay the slide-in.
					_isSlidePending = false;
				}
				if (!Settings.IsFullPageHeightWhenNarrow)
				{
					await _VenusJS.VenusUtilsInvokeVoidAsync("setupDrawerSlideHandler", _dialogContainerId, Position.Bottom, _backgroundOverlay?.Id, _objRef);
				}
			}
			if (Settings.IsDraggable && !_venusSession.IsPhoneUser)
			{
				await _VenusJS.VenusUtilsInvokeVoidAsync("setupDraggableElementWithHandle", _dialogId, _dialogId + "Header");
			}
			// Focuses once per showing. Hide resets _initialFocusSet for the next Show.
			if (!DisableAutoFocus && !_initialFocusSet)
			{
				await SetInitialFocusAsync();
				_initialFocusSet = true;
			}
		}
	}

	/// <summary>
	/// Focus failures are swallowed so they cannot break the after-render pass.
	/// </summary>
	private async Task SetInitialFocusAsync()
	{
		try
		{
			await _VenusJS.DomUtilsInvokeVoidAsync("focusFirstEditControlOrElement", new string[] { _dialogContentId });
		}
		catch
		{
			// silently ignore
		}
	}

	public void Show()
	{
		bool wasShowing = IsShowing;
		// Invalidates any fade-out timer still pending from a previous Hide, so it cannot
		// un-render the dialog that is now being shown again.
		_fadeOutId++;
		_isFadingOut = false;
		IsShowing = true;
		_isSlidePending = true;
		_hasBeenShown = true;
		// Escape and the bare modifiers are always allowed while a dialog shows. Distinct drops
		// duplicates when callers list them too.
		string[] builtinChords = { "Esc", "Escape", "Shift", "Alt" };

		string[] shortcutsArray = (AllowedKeyboardShortcuts != null && AllowedKeyboardShortcuts.Length > 0)
			? AllowedKeyboardShortcuts.Concat(builtinChords).Distinct().ToArray()
			: builtinChords;

		// A persisted dialog never subscribes to Escape. Hide removes the subscription under the
		// same condition.
		if (!Settings.PersistDialog)
		{
			_objRef ??= DotNetObjectReference.Create(this);
			_VenusJS.KeyboardJSInvokeVoidAsync("addSubscriber", _objRef, new string[] { "Esc", "Escape" }).EnableExceptionLogging("BaseDialog.Show");
		}

		// Shortcuts, the dialog count and the z-offset are set once per showing, even when Show is
		// called repeatedly.
		if (!_hasPushedDialogShowing)
		{
			_hasPushedDialogShowing = true;
			_VenusJS.KeyboardJSInvokeVoidAsync("setDialogShortcuts", new object[] { shortcutsArray }).EnableExceptionLogging("BaseDialog.Show");
			if (FocusManager.PushDialogShowing())
			{
				_VenusJS.KeyboardJSInvokeVoidAsync("setIsDialogShowing", true).EnableExceptionLogging("BaseDialog.Show");
			}

			if (!ZIndex.HasValue)
			{
				// Stacks dialogs without an explicit ZIndex in steps of 10. For example, a
				// DialogCount of 2 gives the dialog 70 and its overlay 65, both above a dialog at
				// 60.
				_zIndexOffset = FocusManager.DialogCount * 10;
			}
		}

		InvokeAsync(StateHasChanged);

		// Tells the parent only of a change, as Hide does, so a parent that re-renders on it does
		// not loop through StartVisible's Show on every parameter set.
		if (!wasShowing && IsShowingChanged.HasDelegate)
		{
			InvokeAsync(() => IsShowingChanged.InvokeAsync(true)).EnableExceptionLogging("BaseDialog.Show");
		}
	}

	private int _fadeOutId = 0;
	private bool _isFadingOut = false;
	/// <summary>
	/// Matches the duration-300 transition on the dialog element, so the node is un-rendered only
	/// after the opacity transition has had its 300 ms.
	/// </summary>
	private const int FadeOutDurationMs = 300;

	/// <summary>
	/// JS entry point for closing the phone drawer; it runs the cancel path.
	/// </summary>
	[JSInvokable, Obfuscation]
	public void CloseDrawerWithAnimation()
	{
		CloseDrawerWithAnimation(invokeCancel: true, isFromCancelButton: false);
	}

	/// <summary>
	/// Slides the drawer out first, then runs the close rules on the renderer's context.
	/// </summary>
	private void CloseDrawerWithAnimation(bool invokeCancel, bool isFromCancelButton)
	{
		Task.Run(async () =>
		{
			await _VenusJS.VenusUtilsInvokeVoidAsync("slideDrawer", _dialogContainerId, Position.Bottom, false);
			// Gives the slide-out time to play before Hide removes the drawer.
			System.Threading.Thread.Sleep(150);

			await InvokeAsync(async () =>
			{
				// With auto-save, a true result from OnSubmitAsync keeps the drawer open, so it
				// slides back in.
				if (AutoSaveOnClose && !isFromCancelButton && OnSubmitAsync != null)
				{
					if (await OnSubmitAsync())
					{
						await _VenusJS.VenusUtilsInvokeVoidAsync("slideDrawer", _dialogContainerId, Position.Bottom, true);
						return;
					}
				}
				else if (invokeCancel)
				{
					OnCancel?.Invoke();
				}
				Hide();
			});
		}).EnableExceptionLogging("BaseDialog.CloseDrawerWithAnimation");
	}

	/// <summary>
	/// Does nothing when already hidden, so repeated closes do not pop the dialog count twice.
	/// </summary>
	public void Hide()
	{
		if (IsShowing)
		{
			IsShowing = false;
			_initialFocusSet = false;

			// Let the node fade out before un-rendering it (desktop only; the phone drawer keeps its own slide-out animation). KeepMounted instead just style-hides it (see the class binding) and keeps its component state.
			if (!_venusSession.IsPhoneUser && !Settings.KeepMounted)
			{
				_isFadingOut = true;
				// Each Show or Hide bumps _fadeOutId, so a fade timer started by an earlier Hide
				// sees a different id and exits without touching _isFadingOut. This keeps a quick
				// Hide, Show, Hide sequence from clearing the newer fade early.
				int fadeId = ++_fadeOutId;
				Task.Run(async () =>
				{
					await Task.Delay(FadeOutDurationMs);
					if (_isDisposed || fadeId != _fadeOutId)
					{
						return;
					}
					_isFadingOut = false;
					await InvokeAsync(StateHasChanged);
				}).EnableExceptionLogging("BaseDialog.Hide.fadeOut");
			}

			// Pops only if this instance pushed in Show, so FocusManager's dialog count stays
			// balanced. Dispose does the same for a dialog removed while still showing.
			if (_hasPushedDialogShowing)
			{
				_hasPushedDialogShowing = false;
				if (FocusManager.PopDialogShowing())
				{
					_VenusJS.KeyboardJSInvokeVoidAsync("setIsDialogShowing", false).EnableExceptionLogging("BaseDialog.Hide");
				}
			}

			if (!Settings.PersistDialog)
			{
				_VenusJS.KeyboardJSInvokeVoidAsync("removeSubscriber", _objRef).EnableExceptionLogging("BaseDialog.Hide");
			}
			InvokeAsync(async () =>
			{
				StateHasChanged();
			});
			// Focus moves to FocusAreaOnHide when set, else to Plex.
			FocusManager.ChangeFocusAsync(Settings?.FocusAreaOnHide ?? FocusedArea.Plex);

			if (IsShowingChanged.HasDelegate)
			{
				InvokeAsync(() => IsShowingChanged.InvokeAsync(false)).EnableExceptionLogging("BaseDialog.Hide");
			}
		}
	}

	public void Close()
	{
		CloseDialog(false, false);
	}

	/// <summary>
	/// cancelAlreadyInvoked stops OnCancel from firing twice when the caller already ran it.
	/// isFromCancelButton skips auto-save so Cancel never submits.
	/// </summary>
	private void CloseDialog(bool cancelAlreadyInvoked, bool isFromCancelButton)
	{
		if (_venusSession.IsPhoneUser)
		{
			CloseDrawerWithAnimation(invokeCancel: !cancelAlreadyInvoked, isFromCancelButton: isFromCancelButton);
			return;
		}
		Task.Run(async () =>
		{
			await InvokeAsync(async () =>
			{
				if (AutoSaveOnClose && !isFromCancelButton && OnSubmitAsync != null)
				{
					if (await OnSubmitAsync())
					{
						return;
					}
				}
				else if (!cancelAlreadyInvoked)
				{
					OnCancel?.Invoke();
				}
				Hide();
			});
		}).EnableExceptionLogging("BaseDialog.Close");
	}

	#region IKeyboardShortcutHandler
	[JSInvokable, Obfuscation]
	public Task HandleKeyboardSingleKeyPressAsync(string key)
	{
		// Compared case-insensitively against "Esc" and "Escape", and ignored once hidden.
		if ((string.Equals(key, "Esc", StringComparison.InvariantCultureIgnoreCase)
			|| string.Equals(key, "Escape", StringComparison.InvariantCultureIgnoreCase)) && IsShowing)
		{
			DismissDialog();
		}
		return Task.CompletedTask;
	}

	[JSInvokable, Obfuscation]
	public Task HandleKeyboardShortcutAsync(string keyCombo, bool isEditableElement)
	{
		// No shortcuts are handled here; every combo is reported as not handled.
		return Task.FromResult(false);
	}

	[JSInvokable, Obfuscation]
	public Task HandleKeyboardShortcutAsyncWithRepeat(string keyCombo, bool isEditableElement, bool isRepeat)
	{
		return HandleKeyboardShortcutAsync(keyCombo, isEditableElement);
	}

	[JSInvokable, Obfuscation]
	public void UpdateModifierKeyState(bool isOnlyShiftPressed, bool isOnlyAltPressed,
		bool isCtrlPressed, bool isCmdPressed)
	{
		// not used currently
	}

	[JSInvokable, Obfuscation]
	public void DismissDialog()
	{
		// With auto-save, OnCancel is not called; the close path submits instead. Otherwise
		// OnCancel runs here and CloseDialog is told not to run it again.
		if (AutoSaveOnClose && OnSubmitAsync != null)
		{
			CloseDialog(false, false);
		}
		else
		{
			OnCancel?.Invoke();
			CloseDialog(true, false);
		}
	}

	/// <summary>
	/// Cancel never auto-saves. OnCancel runs here, so the close path does not repeat it.
	/// </summary>
	private void HandleCancelButtonClick()
	{
		OnCancel?.Invoke();
		CloseDialog(true, true);
	}
	#endregion IKeyboardShortcutHandler

	private ElementReference _cancelButtonRef;
	private ElementReference _submitButtonRef;

	/// <summary>
	/// Only arrow keys act. From Cancel they move focus to Submit, and from Submit back to Cancel,
	/// each only if that button is shown.
	/// </summary>
	private async Task HandleButtonRowKeyDownAsync(KeyboardEventArgs args, bool focusSubmit)
	{
		switch (args.Key)
		{
			case "ArrowLeft" or "ArrowRight" or "ArrowUp" or "ArrowDown":
				break;
			default:
				return; // don't act on normal key presses
		}

		if (focusSubmit && ShowSubmitButton)
		{
			await _submitButtonRef.FocusAsync();
		}
		else if (!focusSubmit && ShowCancelButton)
		{
			await _cancelButtonRef.FocusAsync();
		}
	}

	private async Task DialogBodyClickedAsync(MouseEventArgs e)
	{
		await OnDialogBodyClickedCallback.InvokeAsync();
	}

	/// <summary>
	/// Does nothing while disabled. With no callback the dialog always hides. A callback returning
	/// true keeps it open.
	/// </summary>
	private async Task SubmitAsync()
	{
		if (DisableSubmitButton)
		{
			return;
		}
		// if no submit callback it will always close
		bool shouldClose = false;

		if (OnSubmitAsync != null)
		{
			// the dialog hides when this returns false
			shouldClose = await OnSubmitAsync();
		}

		if (!shouldClose)
		{
			Hide();
		}
	}

	public void Dispose()
	{
		// Set first so a pending fade-out timer and later after-render callbacks stop touching a
		// disposed component.
		_isDisposed = true;

		if (_hasPushedDialogShowing)
		{
			_hasPushedDialogShowing = false;
			if (FocusManager.PopDialogShowing())
			{
				_VenusJS.KeyboardJSInvokeVoidAsync("setIsDialogShowing", false).EnableExceptionLogging("BaseDialog.Dispose");
			}
		}

		_objRef?.Dispose();
	}
}
