/*
 * Holds per-session client state reported from the browser, such as screen size, zoom, user agent,
 * platform, touch points, theme, soft keyboard and time zone offset, and derives device and OS
 * flags from it. JavaScript-invokable handlers update the size and keyboard state and raise async
 * events only when a value actually changes. Alerts and status messages are kept as a list of
 * models that the assigned dialog re-renders whenever its Update is called.
 */
namespace Venus;

using Venus.Controls.Dialogs;
using Venus.Model;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Venus.Controls;
using WelreLio.Sys;

public class VenusSession
{
	private ProbeState _probeState;
	private bool? _isDark;
	private Func<bool>? _isHardwareKeyboardAvailableFunc;

	public AlertAndStatusDialog AlertAndStatusDialog { get; set; } = null!;
	public event Func<object, EventArgs?, Task>? IsDarkChanged;
	public event EventHandler? SetupComplete;
	public event Func<object, EventArgs?, Task>? WindowResizedAsync;
	public event Func<object, EventArgs, Task>? SoftKeyboardVisibilityChangedAsync;
	/// <summary>
	/// The dialog renders from this list; an alert counts as showing while any model has a
	/// PendingAlert.
	/// </summary>
	internal readonly List<AlertAndStatusModel> AlertAndStatusModels = [];
	public ProbeState ProbeState
	{
		get => _probeState;
		// SetupComplete is raised on every assignment of Completed, even when the state was
		// already Completed.
		set
		{
			_probeState = value;
			if (_probeState == ProbeState.Completed)
			{
				SetupComplete?.Invoke(this, EventArgs.Empty);
			}

		}
	}

	public int Width { get; private set; }
	public int Height { get; private set; }
	public double ZoomLevel { get; private set; } = 1.0;

	public bool? IsDark
	{
		get => _isDark;
		set
		{
			// Assigning the current value does nothing, so handlers see only real changes.
			if (_isDark == value)
				return;
			_isDark = value;

			IsDarkChanged.RaiseAndForget(this, EventArgs.Empty);
		}


	}
	public bool AreHintDecoratorsDisabled { get; set; } = false;
	public int? TimeZoneOffsetInMinutes { get; set; }
	public DateTime CurrentLocalDateTime
	{
		get
		{
			var dateTime = DateTime.UtcNow;

			var tzOffset = TimeZoneOffsetInMinutes;
			// The stored offset is negated before it is added: an offset of 300 gives UTC minus
			// 300 minutes, and -60 gives UTC plus 60. With no offset, UTC is returned unchanged.
			int? offset = tzOffset.HasValue ? -tzOffset.Value : null;

			return dateTime.AddMinutes(offset ?? 0);
		}
	}

	/// <summary>
	/// Applies the same negated offset to the given value as-is, whatever its Kind.
	/// </summary>
	public DateTime GetLocalDateTime(DateTime dateTime)
	{
		var tzOffset = TimeZoneOffsetInMinutes;
		int? offset = tzOffset.HasValue ? -tzOffset.Value : null;

		return dateTime.AddMinutes(offset ?? 0);
	}
	public ClientOs ClientOs => IsIosUser ? ClientOs.iOS : IsAndroidUser ? ClientOs.Android : ClientOs.Other;

	public string UserAgent { get; set; } = "";
	public string Platform { get; set; } = "";

	public bool IsAndroidUser
	{
		get
		{
			return UserAgent.Contains("Android");
		}
	}

	public bool IsIosUser => IsIPhone || IsIPad;

	/// <summary>
	/// Chromium-based browsers also put "Safari" in their user agent, so these markers exclude
	/// them.
	/// </summary>
	public bool IsSafari => UserAgent.Contains("Safari") && !UserAgent.Contains("Chrome") && !UserAgent.Contains("Chromium") && !UserAgent.Contains("Edg");

	public bool IsMacOsUser => (IsMacFromUserAgent || IsMacFromPlatform);
	public bool IsWindowsUser => (IsWindowsFromUserAgent || IsWindowsFromPlatform);

	public bool IsMobileUser => (IsAndroidUser || IsIosUser);
	/// <summary>
	/// A mobile device counts as a phone when either dimension is under 600, e.g. 390×844
	/// qualifies, but an iPad never does, even when narrow.
	/// </summary>
	public bool IsPhoneUser => (IsMobileUser && (Width < 600 || Height < 600) && !IsIPad);
	public bool IsIPhone => Platform == "iPhone" || UserAgent.Contains("iPhone");
	/// <summary>
	/// &amp;&amp; binds tighter than ||, so this reads as (a MacIntel platform with more than one
	/// touch point) or "iPad" in the user agent.
	/// </summary>
	public bool IsIPad => Platform == "MacIntel" && MaxTouchPoints > 1 || UserAgent.Contains("iPad");

	private bool IsMacFromUserAgent => UserAgent.Contains("Mac OS X") || UserAgent.Contains("Macintosh");
	private bool IsMacFromPlatform => Platform.StartsWith("Mac", StringComparison.OrdinalIgnoreCase);
	private bool IsWindowsFromUserAgent => UserAgent.Contains("Windows NT") || UserAgent.Contains("Windows");
	private bool IsWindowsFromPlatform => Platform.StartsWith("Win", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Returns true if a hardware keyboard is connected.
	/// Delegates to the registered function, or defaults to true when none is registered.
	/// </summary>
	public bool IsHardwareKeyboardAvailable
	{
		get
		{
			return _isHardwareKeyboardAvailableFunc?.Invoke() ?? true;
		}
	}

	/// <summary>
	/// Registers a custom function to determine hardware keyboard availability.
	/// </summary>
	public void SetHardwareKeyboardAvailableFunc(Func<bool> func)
	{
		_isHardwareKeyboardAvailableFunc = func;
	}
	public bool IsTouchDevice => IsMobileUser;

	public bool IsSoftKeyboardVisible { get; private set; } = false;

	public bool IsTabletUser => IsMobileUser && !IsPhoneUser;
	public bool IsPortrait => Width < Height;
	public bool IsLandscape => !IsPortrait;



	public int MaxTouchPoints { get; set; }

	/// <summary>
	/// Adds a new alert model and asks the dialog to redraw. With ignoreIfAlreadyShowingAlert,
	/// nothing is added while any model still has a pending alert. When no dialog is assigned it
	/// throws, but only after the model has already been added.
	/// </summary>
	public void DisplayAlert(string message, string? title = null, string[]? buttons = null, Func<Task>[]? actions = null, bool allowHtml = false, bool ignoreIfAlreadyShowingAlert = false)
	{
		var existing = AlertAndStatusModels.Any(a => a.PendingAlert != null);
		if (ignoreIfAlreadyShowingAlert && existing)
			return;

		var newAlert = new AlertAndStatusModel { PendingAlert = message, AlertTitle = title, Buttons = buttons, Actions = actions, AllowHtml = allowHtml };

		AlertAndStatusModels.Add(newAlert);
		if (AlertAndStatusDialog != null)
			AlertAndStatusDialog.Update();
		else
			throw new Exception("Called DisplayAlert without an available AlertAndStatusDialog");
	}

	public void SetStatusMessage(string message)
	{
		// The status message goes on the first model only. With no models it is silently dropped,
		// and a missing dialog raises nothing here.
		var currentModel = AlertAndStatusModels.FirstOrDefault();
		if (currentModel != null)
		{
			currentModel.StatusMessage = message;
			if (AlertAndStatusDialog != null)
				AlertAndStatusDialog.Update();
		}
	}

	[JSInvokable]
	[Obfuscation(Exclude = true)]
	public void OnSoftKeyboardVisibilityChanged(bool isVisible)
	{

		// The soft keyboard only matters on mobile devices; ignore reports from desktop browsers.
		if (!IsMobileUser)
		{
			isVisible = false;
		}

		if (IsSoftKeyboardVisible != isVisible)
		{
			IsSoftKeyboardVisible = isVisible;
			SoftKeyboardVisibilityChangedAsync?.Invoke(this, EventArgs.Empty).EnableExceptionLogging();
		}
	}


	[JSInvokable]
	[Obfuscation(Exclude = true)]
	public void OnResize(int width, int height, double zoomLevel = 1.0)
	{
		// All three values are compared exactly, so an identical report raises no event.
		if (width == Width && height == Height && zoomLevel == ZoomLevel)
			return;

		Width = width;
		Height = height;
		ZoomLevel = zoomLevel;

		WindowResizedAsync?.Invoke(this, EventArgs.Empty).EnableExceptionLogging();

	}
}
