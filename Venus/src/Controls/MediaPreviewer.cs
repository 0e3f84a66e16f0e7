/*
 * Renders an audio or video preview inside a ContextPopover. It wraps a MediaViewer and, when
 * native controls are off, draws its own overlay with seek bar, play, volume, loop and fullscreen
 * controls. After a render, the media element and a .NET reference are passed to the script
 * routine "initializeMediaControls". The script then calls back through the JSInvokable Update
 * methods, which write play state, time, volume and fullscreen into private fields that drive
 * re-rendering. User actions go the other way through VenusJS media-control calls. A URL change
 * resets that state, recomputes the display metadata and flags the element for re-initialization
 * after the next render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WelreLio.Core.Model;
using Venus.Controls.Menu;
using Venus.Helpers;
using WelreLio.Sys;

namespace Venus.Controls
{
	public class MediaPreviewer : VenusComponentBase
	{
		[Inject] private VenusJS VenusJS { get; set; }
		[Inject] private ILocalizer Localizer { get; set; }

		/// <summary>
		/// When true, the first render starts playback through TogglePlayPause once the media
		/// element has been initialized.
		/// </summary>
		[Parameter] public bool IsMacOS { get; set; }
		[Parameter] public string Url { get; set; }
		[Parameter] public bool IsAudio { get; set; }
		[Parameter] public string Alt { get; set; }
		[Parameter] public string ViewerStyle { get; set; }
		/// <summary>
		/// When true, the custom overlay is not rendered at all; combined with IsAudio it also adds
		/// the filename, format, size and duration header above the player.
		/// </summary>
		[Parameter] public bool ShowNativeControls { get; set; } = true;
		/// <summary>
		/// Ignored for audio with native controls, where GetEffectiveViewerClass substitutes a
		/// fixed width.
		/// </summary>
		[Parameter] public string ViewerClass { get; set; } = "w-full h-full";

		// File metadata parameters
		[Parameter] public long? FileSize { get; set; }
		/// <summary>
		/// Takes precedence over FileSize and Attachment.DataLength whenever it is non-empty.
		/// </summary>
		[Parameter] public string FormattedFileSize { get; set; }
		[Parameter] public Attachment? Attachment { get; set; }
	[Parameter] public bool UseSmallButtons { get; set; }

	/// <summary>
	/// Both references are captured during rendering and stay null until the first render, which is
	/// why every handler checks _mediaViewer first.
	/// </summary>
	private ContextPopover? _mediaContextPopover;
	private MediaViewer? _mediaViewer;
	/// <summary>
	/// Filled by InitializeMenus from Initialize.
	/// </summary>
	private MenuData _contextMenuData = default!;

	private ElementReference _seekBarRef;
	/// <summary>
	/// These fields mirror the media element and are mostly written by the script callbacks;
	/// _progress is a percentage from 0 to 100 used directly as the seek-bar fill width.
	/// </summary>
	private bool _isPlaying; // Track playing state
	/// <summary>
	/// Loop is never sent through script; it reaches the element only as the Loop parameter of
	/// MediaViewer on the next render.
	/// </summary>
	private bool _loopEnabled = true;
	private bool _isMuted;
	private double _volume = 1.0;
	private bool _isFullscreen;
	private double _currentTime;
	private double _duration;
	private double _progress;
	/// <summary>
	/// Compared against Url in OnParametersSet to detect a new source.
	/// </summary>
	private string? _currentUrl; // Track URL changes

	// File metadata
	private string? _displayFilename;
	private string? _displayFormat;
	/// <summary>
	/// Set when Url changes and consumed in OnAfterRenderAsync, so script setup runs only after the
	/// new MediaViewer has rendered.
	/// </summary>
	private bool _needsMediaInitialization; // Flag to re-initialize media controls

	/// <summary>
	/// Outer column, a growing relative cell, and inside it the ContextPopover whose child is the
	/// media content and whose popover body is the context menu.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "flex flex-col w-full h-full bg-vapp-surface-1");
		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "flex-grow min-h-0 relative");
		builder.OpenComponent<ContextPopover>(4);
		builder.AddComponentParameter(5, "Class", "w-full h-full");
		builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildMediaContent);
		builder.AddAttribute(7, "PopoverContent", (RenderFragment)BuildPopoverContent);
		// Captured so OnMenuItemClickedAsync can close the popover after a menu choice.
		builder.AddComponentReferenceCapture(8, value => _mediaContextPopover = (ContextPopover)value);
		builder.CloseComponent();
		builder.CloseElement();
		builder.CloseElement();
	}

	private void BuildMediaContent(RenderTreeBuilder builder)
	{
		// Chooses between two layouts: a centred column with an info header for audio with native
		// controls, or the bare viewer plus the custom overlay.
		var isAudioWithNativeControls = IsAudio && ShowNativeControls;

		builder.OpenElement(10, "div");
		builder.AddAttribute(11, "class", "w-full h-full bg-bcolor-black flex items-center justify-center " + (isAudioWithNativeControls ? "flex-col gap-4 p-6" : ""));
		// Double-click is wired on every media type, but HandleMediaDoubleClick ignores it for
		// audio.
		builder.AddAttribute(12, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleMediaDoubleClick));

		// Audio file information header
		if (isAudioWithNativeControls)
		{
			builder.OpenElement(13, "div");
			builder.AddAttribute(14, "class", "flex flex-col items-center gap-2");

			builder.OpenElement(15, "h3");
			builder.AddAttribute(16, "class", "font-semibold text-lg text-center");
			builder.AddAttribute(17, "title", _displayFilename);
			builder.AddContent(18, _displayFilename);
			builder.CloseElement();

			builder.OpenElement(19, "div");
			builder.AddAttribute(20, "class", "flex items-center gap-3 text-sm opacity-[85%]");

			builder.OpenElement(21, "span");
			builder.AddContent(22, _displayFormat);
			builder.CloseElement();

			builder.AddMarkupContent(23, "<span>•</span>");

			builder.OpenElement(24, "span");
			// Size falls back in order: FormattedFileSize, then FileSize, then
			// Attachment.DataLength, then "Unknown" from FormatFileSize.
			builder.AddContent(25, string.IsNullOrEmpty(FormattedFileSize)
				? FormatFileSize(FileSize ?? Attachment?.DataLength)
				: FormattedFileSize);
			builder.CloseElement();

			builder.AddMarkupContent(26, "<span>•</span>");

			builder.OpenElement(27, "span");
			// _duration stays 0 until the first UpdateTime callback and is reset to 0 on each URL
			// change, so "Loading..." shows until the script reports a length.
			builder.AddContent(28, _duration > 0 ? FormatTime(_duration) : "Loading...");
			builder.CloseElement();

			builder.CloseElement();
			builder.CloseElement();
		}

		builder.OpenComponent<MediaViewer>(29);
		builder.AddComponentParameter(30, "Url", Url);
		builder.AddComponentParameter(31, "IsAudio", IsAudio);
		builder.AddComponentParameter(32, "Loop", _loopEnabled);
		builder.AddComponentParameter(33, "ShowNativeControls", ShowNativeControls);
		// Audio with native controls gets a fixed 95% width; every other case uses ViewerClass.
		builder.AddComponentParameter(34, "Class", GetEffectiveViewerClass());
		builder.AddComponentParameter(35, "Style", ViewerStyle);
		builder.AddComponentReferenceCapture(36, value => _mediaViewer = (MediaViewer)value);
		builder.CloseComponent();

		// The custom overlay below is emitted after the media container and positioned absolutely
		// along the bottom.
		builder.CloseElement();

		// Custom controls overlay
		if (!ShowNativeControls)
		{
			builder.OpenElement(40, "div");
			builder.AddAttribute(41, "class", "absolute bottom-0 left-0 right-0 bg-gradient-to-t from-black/70 to-transparent p-4");
			builder.OpenElement(42, "div");
			builder.AddAttribute(43, "class", "flex flex-col gap-2");

			// Seek bar row
			builder.OpenElement(44, "div");
			builder.AddAttribute(45, "class", "flex items-center gap-2");

			builder.OpenElement(46, "span");
			builder.AddAttribute(47, "class", "text-white text-xs font-mono min-w-[45px]");
			builder.AddContent(48, FormatTime(_currentTime));
			builder.CloseElement();

			builder.OpenElement(49, "div");
			builder.AddAttribute(50, "class", "flex-grow relative h-1 bg-white/30 rounded-full cursor-pointer");
			builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSeekBarClick));
			// The captured bar element is handed to the script so it can turn a click's ClientX
			// into a fraction of the bar's width.
			builder.AddElementReferenceCapture(52, value => _seekBarRef = value);
			builder.OpenElement(53, "div");
			builder.AddAttribute(54, "class", "absolute top-0 left-0 h-full bg-white rounded-full transition-all duration-100");
			// For example 30 s played of 120 s gives _progress 25, so the fill is 25% wide.
			builder.AddAttribute(55, "style", "width: " + CssExtensions.ToCss(_progress) + "%");
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(56, "span");
			builder.AddAttribute(57, "class", "text-white text-xs font-mono min-w-[45px]");
			builder.AddContent(58, FormatTime(_duration));
			builder.CloseElement();

			builder.CloseElement();

			// Buttons row
			builder.OpenElement(60, "div");
			builder.AddAttribute(61, "class", "flex items-center justify-between");

			builder.OpenElement(62, "div");
			builder.AddAttribute(63, "class", "flex items-center gap-2");

			builder.OpenElement(64, "button");
			builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePlayPause));
			builder.AddAttribute(66, "class", "text-white hover:text-white/80 transition-colors p-2");
			builder.OpenElement(67, "i");
			builder.AddAttribute(68, "class", "fas fa-" + (_isPlaying ? "pause" : "play") + " fa-lg");
			builder.CloseElement();
			builder.CloseElement();

			// Volume
			builder.OpenElement(70, "div");
			builder.AddAttribute(71, "class", "flex items-center gap-1");

			builder.OpenElement(72, "button");
			builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMute));
			builder.AddAttribute(74, "class", "text-white hover:text-white/80 transition-colors p-2");
			builder.OpenElement(75, "i");
			builder.AddAttribute(76, "class", "fas fa-" + GetVolumeIcon() + " fa-sm");
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(78, "input");
			builder.AddAttribute(79, "type", "range");
			builder.AddAttribute(80, "min", "0");
			builder.AddAttribute(81, "max", "100");
			// Volume is kept as 0–1 but the slider runs 0–100, so 0.35 is shown as 35.
			builder.AddAttribute(82, "value", _volume * 100);
			builder.AddAttribute(83, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnVolumeChange));
			builder.AddAttribute(84, "class", "w-20 h-1 bg-white/30 rounded-full appearance-none cursor-pointer");
			builder.CloseElement();

			builder.CloseElement();

			// Loop
			builder.OpenElement(85, "button");
			builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleLoop));
			builder.AddAttribute(87, "class", "text-white hover:text-white/80 transition-colors p-2 " + (_loopEnabled ? "opacity-100" : "opacity-40"));
			builder.OpenElement(88, "i");
			builder.AddAttribute(89, "class", "fas fa-repeat fa-sm");
			builder.CloseElement();
			builder.CloseElement();

			builder.CloseElement();

			builder.OpenElement(91, "div");
			builder.AddAttribute(92, "class", "flex items-center gap-2");
			// The fullscreen button exists only for video, although its container div is always
			// emitted.
			if (!IsAudio)
			{
				builder.OpenElement(93, "button");
				builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFullscreen));
				builder.AddAttribute(95, "class", "text-white hover:text-white/80 transition-colors p-2");
				builder.OpenElement(96, "i");
				builder.AddAttribute(97, "class", "fas fa-expand fa-sm");
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.CloseElement();

			builder.CloseElement();

			builder.CloseElement();
			builder.CloseElement();
		}
	}

	/// <summary>
	/// The popover body is a MenuListControl built from _contextMenuData.
	/// </summary>
	private void BuildPopoverContent(RenderTreeBuilder builder)
	{
		builder.OpenComponent<MenuListControl>(0);
		builder.AddComponentParameter(1, "MenuData", _contextMenuData);
		builder.AddComponentParameter(2, "OnMenuItemClickedAsync", new Func<string, Task>(OnMenuItemClickedAsync));
		builder.CloseComponent();
	}

	/// <summary>
	/// IsAudio is read here, so the menu's fullscreen entry reflects the value IsAudio had at
	/// initialization.
	/// </summary>
	protected override void Initialize()
	{
		InitializeMenus();
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		await base.OnAfterRenderAsync(firstRender);

		// The base call runs first; initialization then happens on the first render or after a URL
		// change.
		if (firstRender || _needsMediaInitialization)
		{
			// The flag is cleared before the await so a render that happens during the call does
			// not start a second initialization.
			_needsMediaInitialization = false;
			await InitializeMediaElement();
		}
		
		// Auto-play on macOS
		if (firstRender && IsMacOS)
		{
			await TogglePlayPause();
		}
	}

	protected override void OnParametersSet()
	{
		// Reset playing state and re-initialize media when URL changes
		if (Url != _currentUrl)
		{
			_currentUrl = Url;
			ResetMediaState();
			UpdateFileMetadata();
			_needsMediaInitialization = true;
		}
	}

	private void ResetMediaState()
	{
		_isPlaying = false;
		_currentTime = 0;
		_duration = 0;
		_progress = 0;
	}

	/// <summary>
	/// Failures are swallowed; the next URL change sets the flag again and retries.
	/// </summary>
	private async Task InitializeMediaElement()
	{
		if (_mediaViewer == null) return;

		try
		{
			var mediaElement = _mediaViewer.GetMediaElement();
			// Lets the script call UpdatePlayState, UpdateTime, UpdateVolume and
			// UpdateFullscreenState on this instance.
			var dotNetRef = DotNetObjectReference.Create(this);
			await VenusJS.MediaControlsInvokeVoidAsync("initializeMediaControls", mediaElement, dotNetRef);
		}
		catch
		{
			// Element not ready yet
		}
	}

	[JSInvokable]
	[System.Reflection.Obfuscation(Exclude = true)]
	public void UpdatePlayState(bool isPlaying)
	{
		_isPlaying = isPlaying;
		// Callbacks come from script, so the re-render is queued through InvokeAsync instead of
		// calling StateHasChanged directly.
		InvokeAsync(StateHasChanged);
	}

	[JSInvokable]
	[System.Reflection.Obfuscation(Exclude = true)]
	public void UpdateTime(double currentTime, double duration)
	{
		_currentTime = currentTime;
		_duration = duration;
		// A zero duration gives 0 instead of dividing by zero; e.g. 45 s of 180 s gives 25.
		_progress = duration > 0 ? (currentTime / duration) * 100 : 0;
		InvokeAsync(StateHasChanged);
	}

	[JSInvokable]
	[System.Reflection.Obfuscation(Exclude = true)]
	public void UpdateVolume(double volume, bool isMuted)
	{
		_volume = volume;
		_isMuted = isMuted;
		InvokeAsync(StateHasChanged);
	}

	[JSInvokable]
	[System.Reflection.Obfuscation(Exclude = true)]
	public void UpdateFullscreenState(bool isFullscreen)
	{
		_isFullscreen = isFullscreen;
		InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Also reached from the context menu and from the macOS auto-play in OnAfterRenderAsync.
	/// </summary>
	private async Task TogglePlayPause()
	{
		if (_mediaViewer == null) return;

		try
		{
			// Toggle playing state immediately (optimistic update)
			_isPlaying = !_isPlaying;
			// The icon changes before the script call returns; the next UpdatePlayState callback
			// overwrites _isPlaying with the element's actual state.
			StateHasChanged();

			var mediaElement = _mediaViewer.GetMediaElement();
			await VenusJS.MediaControlsInvokeVoidAsync("togglePlayPause", mediaElement);
		}
		catch
		{}
	}

	private async Task OnSeekBarClick(Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
	{
		// Seeking is refused while the duration is unknown, because the target time is the
		// duration multiplied by a fraction.
		if (_mediaViewer == null || _duration == 0) return;

		try
		{
			var mediaElement = _mediaViewer.GetMediaElement();
			var percentage = await VenusJS.MediaControlsInvokeAsync<double>("getClickPercentage", _seekBarRef, e.ClientX);
			// The script returns a fraction of the bar, so a click at 0.4 on a 200 s clip seeks to
			// 80 s.
			var newTime = _duration * percentage;
			await VenusJS.MediaControlsInvokeVoidAsync("seekTo", mediaElement, newTime);
		}
		catch
		{}
	}

	private async Task OnVolumeChange(ChangeEventArgs e)
	{
		if (_mediaViewer == null) return;

		try
		{
			// The slider sends 0–100 text; "35" becomes 0.35, a missing value becomes 1.0, and a
			// parse error is swallowed by the catch. _volume itself is updated only by the
			// UpdateVolume callback.
			var newVolume = double.Parse(e.Value?.ToString() ?? "100") / 100.0;
			var mediaElement = _mediaViewer.GetMediaElement();
			await VenusJS.MediaControlsInvokeVoidAsync("setVolume", mediaElement, newVolume);
		}
		catch
		{}
	}

	private async Task ToggleMute()
	{
		if (_mediaViewer == null) return;

		try
		{
			// The mute flag flips immediately for the icon; UpdateVolume later reports the
			// element's real mute state.
			_isMuted = !_isMuted;
			StateHasChanged();

			var mediaElement = _mediaViewer.GetMediaElement();
			await VenusJS.MediaControlsInvokeVoidAsync("toggleMute", mediaElement);
		}
		catch
		{}
	}

	/// <summary>
	/// No script call is needed, since the re-render passes the new value to MediaViewer as Loop.
	/// </summary>
	private void ToggleLoop()
	{
		_loopEnabled = !_loopEnabled;
		StateHasChanged();
	}

	private async Task ToggleFullscreen()
	{
		if (_mediaViewer == null) return;

		try
		{
			// Update state immediately (optimistic update)
			_isFullscreen = !_isFullscreen;
			StateHasChanged();

			var mediaElement = _mediaViewer.GetMediaElement();
			await VenusJS.MediaControlsInvokeVoidAsync("toggleFullscreen", mediaElement);
		}
		catch
		{}
	}

	private void HandleMediaDoubleClick(Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
	{
		// Only handle double-click for videos, not audio
		if (!IsAudio)
		{
			ToggleFullscreen();
		}
	}

	/// <summary>
	/// Muted or zero shows the crossed icon, below 0.5 the low icon, otherwise high; e.g. 0.3 gives
	/// "volume-low".
	/// </summary>
	private string GetVolumeIcon()
	{
		if (_isMuted || _volume == 0) return "volume-xmark";
		if (_volume < 0.5) return "volume-low";
		return "volume-high";
	}

	/// <summary>
	/// Computes the filename and format shown in the audio header. An Attachment wins over Url: the
	/// name comes from Attachment.Name and the extension from Location, falling back to Name. For
	/// example, a Name of "song.mp3" with an empty Location gives "song" and "MP3".
	/// </summary>
	private void UpdateFileMetadata()
	{
		// Prefer Attachment model when available
		if (Attachment != null)
		{
			_displayFilename = !string.IsNullOrWhiteSpace(Attachment.Name) 
				? System.IO.Path.GetFileNameWithoutExtension(Attachment.Name) 
				: "Unknown";
			
			var path = !string.IsNullOrWhiteSpace(Attachment.Location) 
				? Attachment.Location 
				: Attachment.Name;
			
			if (!string.IsNullOrWhiteSpace(path))
			{
				var extension = System.IO.Path.GetExtension(path)?.TrimStart('.');
				_displayFormat = !string.IsNullOrWhiteSpace(extension) 
					? extension.ToUpperInvariant() 
					: "Unknown";
			}
			else
			{
				_displayFormat = "Unknown";
			}
			return;
		}
		
		if (string.IsNullOrWhiteSpace(Url))
		{
			_displayFilename = "Unknown";
			_displayFormat = "Unknown";
			return;
		}

		try
		{
			// Try to parse as URI first
			var uri = new Uri(Url, UriKind.RelativeOrAbsolute);
			// For an absolute URI, LocalPath drops the scheme, host and query so only the path is
			// split; relative input is used as written.
			var path = uri.IsAbsoluteUri ? uri.LocalPath : Url;
			
			// Extract filename without extension
			_displayFilename = System.IO.Path.GetFileNameWithoutExtension(path);
			
			// Extract format/extension
			var extension = System.IO.Path.GetExtension(path)?.TrimStart('.');
			_displayFormat = string.IsNullOrWhiteSpace(extension) 
				? "Unknown" 
				: extension.ToUpperInvariant();
		}
		catch
		{
			// Fallback: treat as relative path
			var lastSlash = Url.LastIndexOfAny(new[] { '/', '\\' });
			var filename = lastSlash >= 0 ? Url.Substring(lastSlash + 1) : Url;
			
			var lastDot = filename.LastIndexOf('.');
			if (lastDot > 0)
			{
				_displayFilename = filename.Substring(0, lastDot);
				_displayFormat = filename.Substring(lastDot + 1).ToUpperInvariant();
			}
			else
			{
				_displayFilename = filename;
				_displayFormat = "Unknown";
			}
		}
	}

	/// <summary>
	/// Divides by 1024 until the value is under 1024 or the unit is GB; 1,572,864 bytes gives "1.5
	/// MB", and anything larger stays counted in GB.
	/// </summary>
	private string FormatFileSize(long? bytes)
	{
		if (!bytes.HasValue) return "Unknown";
		
		var size = bytes.Value;
		string[] sizes = { "B", "KB", "MB", "GB" };
		int order = 0;
		double len = size;
		
		while (len >= 1024 && order < sizes.Length - 1)
		{
			order++;
			len = len / 1024;
		}
		
		// Shows up to two decimals, dropping trailing zeros, so 2048 bytes prints "2 KB".
		return $"{len:0.##} {sizes[order]}";
	}

	private string FormatTime(double seconds)
	{
		// NaN and infinite values, which would make TimeSpan.FromSeconds throw, are shown as
		// "0:00".
		if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return "0:00";
		
		var timeSpan = TimeSpan.FromSeconds(seconds);
		// 3725 s prints "1:02:05"; 754 s prints "12:34".
		if (timeSpan.TotalHours >= 1)
			return timeSpan.ToString(@"h\:mm\:ss");
		else
			return timeSpan.ToString(@"m\:ss");
	}

	private string GetEffectiveViewerClass()
	{
		// For audio with native controls, use smaller width
		if (IsAudio && ShowNativeControls)
			return "w-[95%]";
		
		return ViewerClass;
	}

	#region Context Menu

	/// <summary>
	/// Command ids must match the Ids in BuildContextMenuItems, since menu items are looked up in
	/// this dictionary; fullscreen is registered only for video.
	/// </summary>
	private void InitializeMenus()
	{
		var commands = new Dictionary<string, CommandBase>
		{
			[TogglePlayCommand.GetStaticId()] = new TogglePlayCommand(this),
			[ToggleLoopCommand.GetStaticId()] = new ToggleLoopCommand(this),
			[ToggleMuteCommand.GetStaticId()] = new ToggleMuteCommand(this)
		};

		// Only add fullscreen for videos
		if (!IsAudio)
		{
			commands[ToggleFullscreenCommand.GetStaticId()] = new ToggleFullscreenCommand(this);
		}

		_contextMenuData = new MenuData
		{
			MenuItems = BuildContextMenuItems(),
			Commands = commands
		};
	}

/// <summary>
/// Entries with Id "-----" have no command in the dictionary; the fullscreen entry and the one
/// before it are added only for video.
/// </summary>
private List<MenuItemDefinition> BuildContextMenuItems()
{
	var items = new List<MenuItemDefinition>
	{
		new() { Id = TogglePlayCommand.GetStaticId() },
		new() { Id = "-----" },
		new() { Id = ToggleLoopCommand.GetStaticId() },
		new() { Id = ToggleMuteCommand.GetStaticId() }
	};

	// Only add fullscreen for videos
	if (!IsAudio)
	{
		items.Add(new() { Id = "-----" });
		items.Add(new() { Id = ToggleFullscreenCommand.GetStaticId() });
	}

	return items;
}

	/// <summary>
	/// Shared base for the menu commands. It keeps the owning previewer and a localization key,
	/// fallback title and icon. Title looks the key up in the previewer's injected localizer and
	/// falls back to the fixed text, ToolTip repeats Title, and Execute forwards to OnExecute.
	/// </summary>
	private abstract class MediaPreviewerCommand : CommandBase
	{
		private readonly MediaPreviewer _previewer;
		private readonly string _localizationKey;
		private readonly string _fallbackTitle;
		private readonly string _icon;

		protected MediaPreviewerCommand(MediaPreviewer previewer, string localizationKey, string fallbackTitle, string icon)
			: base(null)
		{
			_previewer = previewer;
			_localizationKey = localizationKey;
			_fallbackTitle = fallbackTitle;
			_icon = icon;
		}

		protected MediaPreviewer Previewer => _previewer;
		protected ILocalizer? Localizer => _previewer?.Localizer;

		public override string Title()
		{
			if (string.IsNullOrWhiteSpace(_localizationKey))
				return _fallbackTitle;

			// A null localizer or a null lookup result both yield the fallback title.
			return Localizer?[_localizationKey] ?? _fallbackTitle;
		}

		public override string ToolTip() => Title();

		public override string FAIcon() => _icon;

		protected override void Execute()
		{
			OnExecute();
		}

		protected abstract void OnExecute();
	}

	private class TogglePlayCommand : MediaPreviewerCommand
	{
		/// <summary>
		/// A static constructor runs before the first static member is used, so the id is
		/// registered in CommandBase.Ids before GetStaticId reads it.
		/// </summary>
		static TogglePlayCommand() => CommandBase.Ids[typeof(TogglePlayCommand)] = "media.togglePlay";
		public static string GetStaticId() => CommandBase.GetId(typeof(TogglePlayCommand));

		public TogglePlayCommand(MediaPreviewer previewer) : base(previewer, "VenusMediaPreviewer.TogglePlay", "Play/Pause", "play")
		{
		}

		/// <summary>
		/// The title is computed on every read from _isPlaying, so the menu shows "Pause" while
		/// playing and "Play" otherwise, ignoring the base key.
		/// </summary>
		public override string Title() => Previewer?._isPlaying ?? false
			? Localizer?["VenusMediaPreviewer.Pause"] ?? "Pause"
			: Localizer?["VenusMediaPreviewer.Play"] ?? "Play";

		public override string FAIcon() => Previewer?._isPlaying ?? false ? "pause" : "play";

		protected override void OnExecute()
		{
			// Nested classes can call the outer class's private methods, so menu actions share the
			// same code path as the overlay buttons.
			Previewer?.TogglePlayPause();
		}
	}

	private class ToggleLoopCommand : MediaPreviewerCommand
	{
		static ToggleLoopCommand() => CommandBase.Ids[typeof(ToggleLoopCommand)] = "media.toggleLoop";
		public static string GetStaticId() => CommandBase.GetId(typeof(ToggleLoopCommand));

		public ToggleLoopCommand(MediaPreviewer previewer) : base(previewer, "VenusMediaPreviewer.Loop", "Loop", "repeat")
		{
		}

		/// <summary>
		/// Reports the loop flag so the menu can show the entry as checked.
		/// </summary>
		public override bool IsChecked() => Previewer?._loopEnabled ?? false;

		protected override void OnExecute()
		{
			Previewer?.ToggleLoop();
		}
	}

	private class ToggleMuteCommand : MediaPreviewerCommand
	{
		static ToggleMuteCommand() => CommandBase.Ids[typeof(ToggleMuteCommand)] = "media.toggleMute";
		public static string GetStaticId() => CommandBase.GetId(typeof(ToggleMuteCommand));

		public ToggleMuteCommand(MediaPreviewer previewer) : base(previewer, "VenusMediaPreviewer.ToggleMute", "Mute", "volume-slash")
		{
		}

		public override string Title() => Previewer?._isMuted ?? false
			? Localizer?["VenusMediaPreviewer.Unmute"] ?? "Unmute"
			: Localizer?["VenusMediaPreviewer.Mute"] ?? "Mute";

		/// <summary>
		/// Icon and title follow _isMuted, so the entry offers the opposite of the current state.
		/// </summary>
		public override string FAIcon() => Previewer?._isMuted ?? false ? "volume-slash" : "volume";

		protected override void OnExecute()
		{
			Previewer?.ToggleMute();
		}
	}

	private class ToggleFullscreenCommand : MediaPreviewerCommand
	{
		static ToggleFullscreenCommand() => CommandBase.Ids[typeof(ToggleFullscreenCommand)] = "media.toggleFullscreen";
		public static string GetStaticId() => CommandBase.GetId(typeof(ToggleFullscreenCommand));

		public ToggleFullscreenCommand(MediaPreviewer previewer) : base(previewer, "VenusMediaPreviewer.ToggleFullscreen", "Fullscreen", "expand")
		{
		}

		/// <summary>
		/// Only the title tracks _isFullscreen; the icon stays "expand" from the constructor.
		/// </summary>
		public override string Title() => Previewer?._isFullscreen ?? false
			? Localizer?["VenusMediaPreviewer.ExitFullscreen"] ?? "Exit Fullscreen"
			: Localizer?["VenusMediaPreviewer.EnterFullscreen"] ?? "Enter Fullscreen";

		protected override void OnExecute()
		{
			Previewer?.ToggleFullscreen();
		}
	}

	/// <summary>
	/// Only closes the popover; commandId is not used here.
	/// </summary>
	private Task OnMenuItemClickedAsync(string commandId)
	{
		_mediaContextPopover?.HidePopover();
		return Task.CompletedTask;
	}

	#endregion
}
}
