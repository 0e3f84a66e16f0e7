/*
 * Shows floating content at a given point while it is visible, registers it with the keyboard
 * script and the dialog and popover stacks, and undoes those registrations on Hide or Dispose.
 * Show stores the position, pushes the popover and dialog state, then re-renders. After each
 * render while showing, OnAfterRenderAsync places the element and sets up menu keyboard
 * navigation. An Escape press reported by the script goes to OnEscapeKeyPressed, otherwise to
 * OnBackgroundClick, otherwise to Hide. The two _hasPushed flags pair each push with one pop, so
 * Hide followed by Dispose does not pop twice.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Reflection;
using System.Threading.Tasks;
using WelreLio.Sys;
using Venus.CommandManager;
using Venus.Helpers;
using Venus.Model;
using Venus.Services;

namespace Venus.Controls;

public partial class Popover : VenusComponentBase, IKeyboardShortcutHandler, IDisposable
{
	/// <summary>
	/// Unique element id that every script call uses to find this popover's DOM element.
	/// </summary>
	private string _id = Guid.NewGuid().ToString();
	/// <summary>
	/// Created on first render and passed to the keyboard script as this subscriber's identity, so
	/// add and remove calls must use the same instance.
	/// </summary>
	private DotNetObjectReference<Popover>? _objRef;

	private bool _isShowing;
	/// <summary>
	/// True if we've pushed our own dialogShowing=true onto the stack (first popover/dialog showing)
	/// </summary>
	private bool _hasPushedDialogShowing;
	/// <summary>
	/// True if we've pushed popoverShowing=true onto the stack
	/// </summary>
	private bool _hasPushedPopoverShowing;
	private bool _skipKeepOnScreen;
	/// <summary>
	/// Set to ten per counted dialog after this popover's push, so a DialogCount of 2 gives 20.
	/// </summary>
	private int _zIndexOffset;
	/// <summary>
	/// Starts at MinValue so WasJustHidden stays false until the first Hide.
	/// </summary>
	private DateTime _lastHiddenTime = DateTime.MinValue;

	[Parameter] public RenderFragment ChildContent { get; set; }
	[Parameter] public EventCallback<bool> OnVisibilityChanged { get; set; }
	[Parameter] public bool PlaceOverlayUnderContentRoot { get; set; }
	[Parameter] public EventCallback OnBackgroundClick { get; set; }
	[Parameter] public EventCallback OnEscapeKeyPressed { get; set; }
	[Parameter] public string[] AllowedKeyboardShortcuts { get; set; }
	[Parameter] public bool AllowContextMenu { get; set; }
	[Parameter] public bool SkipKeepOnScreen { get; set; }
	[Parameter] public bool SkipFadeIn { get; set; }

	public bool IsShowing => _isShowing;
	/// <summary>
	/// X and Y stay at -1 until Show supplies a position.
	/// </summary>
	public double X { get; private set; } = -1;
	public double Y { get; private set; } = -1;
	private string Style => $"left:{X.ToCss()}px; top:{Y.ToCss()}px;";

	[Inject] private FocusManager FocusManager { get; set; }
	[Inject] private CommandStatusHub CommandStatusHub { get; set; }
	[Inject] private VenusSession VenusSession { get; set; }
	[Inject] private VenusJS VenusJS { get; set; }

	/// <summary>
	/// True if the popover was hidden within the last 100ms.
	/// </summary>
	public bool WasJustHidden => (DateTime.UtcNow - _lastHiddenTime).TotalMilliseconds < 100;

	/// <summary>
	/// Runs after every render while showing, so the top-left anchor at (X, Y) is applied again
	/// each time, using the SkipKeepOnScreen parameter.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (firstRender)
		{
			_objRef = DotNetObjectReference.Create(this);
		}

		if (_isShowing)
		{
			await VenusJS.VenusUtilsInvokeVoidAsync("placeElementAnchorPoint", _id, AnchorPoint.TopLeft, X, Y, 0, 0, true, VenusSession.IsPhoneUser, SkipKeepOnScreen);
			await VenusJS.VenusUtilsInvokeVoidAsync("setupMenuKeyboardNav", _id);
		}
	}

	/// <summary>
	/// Does nothing when already hidden. Script calls are fire-and-forget with logging. The order
	/// is: stop keyboard handling, pop dialog then popover state, queue DOM removal, re-render,
	/// then notify the parent.
	/// </summary>
	public async void Hide()
	{
		if (!_isShowing)
			return;

		_ = VenusJS.VenusUtilsInvokeVoidAsync("cleanupMenuKeyboardNav", _id)
			.EnableExceptionLogging($"{nameof(Popover)}.{nameof(Hide)}");

		_ = VenusJS.KeyboardJSInvokeVoidAsync("removeSubscriber", _objRef)
			.EnableExceptionLogging($"{nameof(Popover)}.{nameof(Hide)}");

		if (_hasPushedDialogShowing)
		{
			_hasPushedDialogShowing = false;
			// The script's dialog flag is cleared only when PopDialogShowing returns true.
			if (FocusManager.PopDialogShowing())
			{
				_ = VenusJS.KeyboardJSInvokeVoidAsync("setIsDialogShowing", false)
					.EnableExceptionLogging($"{nameof(Popover)}.{nameof(Hide)}");
			}
		}
		if (_hasPushedPopoverShowing)
		{
			_hasPushedPopoverShowing = false;
			_ = VenusJS.VenusUtilsInvokeVoidAsync("popPopoverShowing")
				.EnableExceptionLogging($"{nameof(Popover)}.{nameof(Hide)}");
		}

		// Removal waits for the next render, which the StateHasChanged below triggers.
		VenusJS.QueueActionOnNextRender(async () =>
		{
			await VenusJS.VenusUtilsInvokeVoidAsync("removeElementFromDom", _id);
		});
		_isShowing = false;
		// WasJustHidden reads this timestamp to spot a hide within the last 100 ms.
		_lastHiddenTime = DateTime.UtcNow;
		await InvokeAsync(StateHasChanged);

		if (OnVisibilityChanged.HasDelegate)
			await InvokeAsync(() => OnVisibilityChanged.InvokeAsync(false));
	}

	/// <summary>
	/// Calling this again while shown only updates the position and subscriptions, because the
	/// flags stop a second push of either state.
	/// </summary>
	public async void Show(double left, double top, bool skipKeepOnScreen = false)
	{
		X = left;
		Y = top;
		_skipKeepOnScreen = skipKeepOnScreen;
		_isShowing = true;

		if (!_hasPushedPopoverShowing)
		{
			_hasPushedPopoverShowing = true;
			_ = VenusJS.VenusUtilsInvokeVoidAsync("pushPopoverShowing")
				.EnableExceptionLogging($"{nameof(Popover)}.{nameof(Show)}");
		}
		CommandStatusHub.ResetAsyncStateCaches();

		// With AllowedKeyboardShortcuts {"Ctrl+S","Esc"}, merged becomes
		// {"Ctrl+S","Esc","Escape","Shift","Alt"} because Distinct drops the repeat. A null or
		// empty list yields the required keys alone.
		var required = new[] { "Esc", "Escape", "Shift", "Alt" };
		var merged = AllowedKeyboardShortcuts?.Length > 0
			? AllowedKeyboardShortcuts.Concat(required).Distinct().ToArray()
			: required;

		// Subscribe the global keyboard handler to this instance.
		_ = VenusJS.KeyboardJSInvokeVoidAsync("addSubscriber", _objRef, new[] { "Esc", "Escape" })
			.EnableExceptionLogging($"{nameof(Popover)}.{nameof(Show)}");

		if (!_hasPushedDialogShowing)
		{
			_hasPushedDialogShowing = true;
			// The collection expression wraps the string array into one object argument, so it is
			// not spread as the params argument list.
			_ = VenusJS.KeyboardJSInvokeVoidAsync("setDialogShortcuts", [merged])
				.EnableExceptionLogging($"{nameof(Popover)}.{nameof(Show)}");
			if (FocusManager.PushDialogShowing())
			{
				_ = VenusJS.KeyboardJSInvokeVoidAsync("setIsDialogShowing", true).EnableExceptionLogging($"{nameof(Popover)}.{nameof(Show)}");
			}
			_zIndexOffset = FocusManager.DialogCount * 10;
		}

		await InvokeAsync(StateHasChanged);

		if (OnVisibilityChanged.HasDelegate)
			await InvokeAsync(() => OnVisibilityChanged.InvokeAsync(true));
	}

	/// <summary>
	/// No-op when hidden or when the SkipKeepOnScreen parameter is set. Otherwise the adjustment
	/// runs after the next render.
	/// </summary>
	public void KeepOnScreen()
	{
		if (!_isShowing || SkipKeepOnScreen)
			return;

		VenusJS.QueueActionOnNextRender(async () =>
		{
			await VenusJS.VenusUtilsInvokeVoidAsync("keepOnScreen", _id, VenusSession.IsPhoneUser);
		});
		
	}

	/*****************************************
		IKeyboardShortcutHandler
	*****************************************/
	[JSInvokable]
	[Obfuscation(Exclude = true)]
	public Task HandleKeyboardSingleKeyPressAsync(string key)
	{
		// "Esc" and "Escape" are matched, ignoring case; without an Escape handler it behaves like a
		// background click.
		if ((string.Equals(key, "Esc", StringComparison.InvariantCultureIgnoreCase)
			|| string.Equals(key, "Escape", StringComparison.InvariantCultureIgnoreCase)) && _isShowing)
		{
			if (OnEscapeKeyPressed.HasDelegate)
				_ = OnEscapeKeyPressed.InvokeAsync().EnableExceptionLogging($"{nameof(Popover)}.{nameof(HandleKeyboardSingleKeyPressAsync)}.{nameof(OnEscapeKeyPressed)}");
			else
				HandleBackgroundClick();
		}
		return Task.CompletedTask;
	}

	/// <summary>
	/// The script calls these handler members too, but they do nothing; only single Escape presses
	/// affect the popover.
	/// </summary>
	[JSInvokable]
	[Obfuscation(Exclude = true)]
	public Task HandleKeyboardShortcutAsync(string keyCombo, bool isEditableElement)
		=> Task.CompletedTask;

	[JSInvokable]
	[Obfuscation(Exclude = true)]
	public Task HandleKeyboardShortcutAsyncWithRepeat(string keyCombo, bool isEditableElement, bool isRepeat)
		=> Task.CompletedTask;

	[JSInvokable]
	[Obfuscation(Exclude = true)]
	public void UpdateModifierKeyState(bool isOnlyShiftPressed, bool isOnlyAltPressed, bool isCtrlPressed, bool isCmdPressed) { }

	/// <summary>
	/// A parent's OnBackgroundClick replaces the default close.
	/// </summary>
	private async void HandleBackgroundClick()
	{
		if (OnBackgroundClick.HasDelegate)
			await OnBackgroundClick.InvokeAsync();
		else
			Hide();
	}

	/// <summary>
	/// Mirrors Hide without re-rendering or notifying, and clears menu navigation even when hidden.
	/// Flags already cleared by Hide skip the pops here.
	/// </summary>
	public void Dispose()
	{
		_ = VenusJS.VenusUtilsInvokeVoidAsync("cleanupMenuKeyboardNav", _id)
			.EnableExceptionLogging($"{nameof(Popover)}.{nameof(Dispose)}");

		// Clean up keyboard subscriber if showing
		if (_isShowing)
		{
			_ = VenusJS.KeyboardJSInvokeVoidAsync("removeSubscriber", _objRef)
				.EnableExceptionLogging($"{nameof(Popover)}.{nameof(Dispose)}");
			VenusJS.QueueActionOnNextRender(async () =>
			{
				await VenusJS.VenusUtilsInvokeVoidAsync("removeElementFromDom", _id);
			});
			_isShowing = false;
		}

		if (_hasPushedDialogShowing)
		{
			_hasPushedDialogShowing = false;
			if (FocusManager.PopDialogShowing())
			{
				_ = VenusJS.KeyboardJSInvokeVoidAsync("setIsDialogShowing", false).EnableExceptionLogging($"{nameof(Popover)}.{nameof(Dispose)}");
			}
		}
		if (_hasPushedPopoverShowing)
		{
			_hasPushedPopoverShowing = false;
			_ = VenusJS.VenusUtilsInvokeVoidAsync("popPopoverShowing")
				.EnableExceptionLogging($"{nameof(Popover)}.{nameof(Dispose)}");
		}
		// Released after the removeSubscriber call has been issued.
		_objRef?.Dispose();
	}
}
