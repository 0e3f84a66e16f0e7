/*
 * Shows a welcome video whose URLs come from dynamic app settings, picking the phone or desktop
 * variant. The URLs are held in static fields shared by every instance. Once one instance has
 * loaded them, later instances are ready at Initialize and render at once. The first instance
 * loads the settings in the background and re-renders when a URL arrives. Nothing is drawn until
 * _readyToPlay is set. For phone users, the first render that contains the video triggers one
 * JavaScript call to start playback fullscreen.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using VulcanShared.Model;

namespace VulcanShared.Controls;

public class WelcomeVideoPlayer : VenusComponentBase
{
	#region Parameters / Injections

	[Parameter]
	public string? ContainingDivClasses { get; set; }

	[Inject]
	private VenusJS VenusJS { get; set; } = null!;

	[Inject]
	private VenusSession VenusSession { get; set; } = null!;
	
	[Inject]
	private DynamicAppSettingsLoader DynamicAppSettingsLoader { get; set; } = null!;
	
	#endregion

	#region Variables

	private static string? _welcomeVideoUrl = null;
	private static string? _thumbnailUrl = null;

	/// <summary>
	/// 56.25% is 9/16, so with height 0 the container keeps a 16:9 box whose height follows its
	/// width.
	/// </summary>
	private static string _paddingBottom = "56.25%";
	
	/// <summary>
	/// Gates all rendering; stays false when the settings are missing or give an empty URL.
	/// </summary>
	private bool _readyToPlay;
	/// <summary>
	/// Ensures the fullscreen start call happens at most once per instance.
	/// </summary>
	private bool _phoneVideoInitialized;

	#endregion

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		if (!_readyToPlay)
		{
			return;
		}

		#region Style

		__builder.OpenElement(0, "style");
		__builder.AddMarkupContent(1, "\n        .video-container {\n            position: relative;\n            width: 100%;\n            margin: 0 auto;\n            padding-bottom: ");
		__builder.AddContent(2, _paddingBottom);
		// The video is absolutely positioned to fill the padded box, and object-fit contain
		// letterboxes any other aspect ratio.
		__builder.AddMarkupContent(3, ";\n            height: 0;\n            overflow: hidden;\n        }\n    \n        .video-container video {\n            position: absolute;\n            top: 0;\n            left: 0;\n            width: 100%;\n            height: 100%;\n            object-fit: contain;\n        }\n    ");
		__builder.CloseElement();

		#endregion
		
		__builder.AddMarkupContent(4, "\n    ");
		
		__builder.OpenElement(5, "div");
		__builder.AddAttribute(6, "class", ContainingDivClasses);
		
		__builder.OpenElement(7, "div");
		__builder.AddAttribute(8, "class", "video-container");

		// The phone branch leaves out playsinline, so the browser is not asked to keep playback
		// inline; the desktop branch sets both spellings of it.
		if (VenusSession.IsPhoneUser)
		{
			__builder.OpenElement(9, "video");
			__builder.AddAttribute(10, "id", "welcome-video");
			__builder.AddAttribute(11, "width", "100%");
			__builder.AddAttribute(12, "height", "auto");
			__builder.AddAttribute(13, "preload", "metadata");
			__builder.AddAttribute(14, "poster", _thumbnailUrl);
			__builder.AddAttribute(15, "controls");
			
			__builder.OpenElement(16, "source");
			__builder.AddAttribute(17, "src", _welcomeVideoUrl);
			__builder.AddAttribute(18, "type", "video/mp4");
			__builder.CloseElement();

			__builder.CloseElement();
		}
		else
		{
			__builder.OpenElement(19, "video");
			__builder.AddAttribute(20, "id", "welcome-video");
			__builder.AddAttribute(21, "width", "100%");
			__builder.AddAttribute(22, "height", "auto");
			__builder.AddAttribute(23, "preload", "metadata");
			__builder.AddAttribute(24, "poster", _thumbnailUrl);
			__builder.AddAttribute(25, "controls");
			__builder.AddAttribute(26, "playsinline");
			__builder.AddAttribute(27, "webkit-playsinline");
			
			__builder.OpenElement(28, "source");
			__builder.AddAttribute(29, "src", _welcomeVideoUrl);
			__builder.AddAttribute(30, "type", "video/mp4");
			__builder.CloseElement();

			__builder.CloseElement();
		}

		__builder.CloseElement();
		__builder.CloseElement();
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// Checked on every render, not only the first, because _readyToPlay can turn true on a
		// later render after the async load. The flag is set before the await, so a render during
		// the call cannot start it again.
		if (VenusSession.IsPhoneUser && _readyToPlay && !_phoneVideoInitialized)
		{
			_phoneVideoInitialized = true;
			await VenusJS.VenusUtilsInvokeVoidAsync("playVideoFullscreenOnStart", "welcome-video");
		}
	}

	protected override void Initialize()
	{
		VenusSession.SetupComplete += VenusSessionSetupComplete;

		// A URL cached by an earlier instance means no settings load is needed.
		if (!string.IsNullOrEmpty(_welcomeVideoUrl))
		{
			_readyToPlay = true;
		}
		else
		{
			// The continuation runs outside the renderer's context, so the re-render at the end
			// goes through InvokeAsync.
			DynamicAppSettingsLoader.GetAsync().ContinueWith(task =>
			{
				var dynamicAppSettings = task.Result;

				if (dynamicAppSettings == null)
				{
					return;
				}

				if (VenusSession.IsPhoneUser)
				{
					_thumbnailUrl = dynamicAppSettings.WelcomeVideoThumbnail_Phone;
					_welcomeVideoUrl = dynamicAppSettings.WelcomeVideo_Phone;
				}
				else
				{
					_thumbnailUrl = dynamicAppSettings.WelcomeVideoThumbnail_Desktop;
					_welcomeVideoUrl = dynamicAppSettings.WelcomeVideo_Desktop;
				}

				// An empty URL in the settings leaves the player hidden.
				_readyToPlay = !string.IsNullOrEmpty(_welcomeVideoUrl);
			
				InvokeAsync(StateHasChanged);
			});
		}
	}

	/// <summary>
	/// async void because event handlers return void; the try keeps an exception from the re-render
	/// from escaping the async void method.
	/// </summary>
	private async void VenusSessionSetupComplete(object? sender, EventArgs e)
	{
		try
		{
			await InvokeAsync(StateHasChanged);
		}
		catch (Exception exception)
		{
		}
	}
}
