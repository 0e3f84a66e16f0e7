/*
 * Turns an attachment address into an inline preview when it points at a Wikipedia article, a
 * YouTube or Vimeo video or, if enabled, an X post, and otherwise renders a plain
 * VenusAttachmentControl. Each time parameters are set, LoadPreview resets the state, picks the
 * first matching provider in that order, builds or fetches embed markup and records the preview
 * type. Rendering then branches on that type. Remote fetches read one field from a JSON response,
 * and any failure leaves the type at None so the plain attachment appears.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WelreLio.Sys;

namespace Venus.Controls;

public class AttachmentPreviewCard: ComponentBase
{
	/// <summary>
	/// None means no preview exists and the card falls back to the plain attachment control; every
	/// other value selects the icon shown beside the markup.
	/// </summary>
	public enum PreviewType
	{
		None = 0,
		Wikipedia,
		YouTube,
		Vimeo,
		X
	}

    /// <summary>
    /// Written only by LoadPreview; BuildRenderTree, OnAfterRender and the icon lookup all read it.
    /// </summary>
    private AttachmentPreviewCard.PreviewType _currentPreviewType;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // With no preview, every attachment parameter is passed through unchanged to the plain
        // control.
        if (_currentPreviewType == PreviewType.None)
        {
            __builder.OpenComponent<global::Venus.Controls.VenusAttachmentControl>(0);
            __builder.AddComponentParameter(1, "Name", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.Name));
            __builder.AddComponentParameter(2, "Address", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.Address));
            __builder.AddComponentParameter(3, "Type", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Venus.Controls.VenusAttachmentControl.AttachmentControlType>(this.Type));
            __builder.AddComponentParameter(4, "ImageIconPath", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.ImageIconPath));
            __builder.AddComponentParameter(5, "OpenInSameTarget", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(this.OpenInSameTarget));
            __builder.CloseComponent();
        }
        else if (this.HideIcon)
        {
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "px-[2%]");
            __builder.AddContent(8, this._previewString);
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "flex flex-row border border-vapp-border rounded-lg bg-vapp-surface-2");
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "p-4 border-r border-vapp-border flex-shrink-0");
            __builder.OpenElement(13, "img");
            __builder.AddAttribute(14, "style", "max-width: 3rem; max-height: 3rem;");
            __builder.AddAttribute(15, "class", "p-1 rounded bg-bcolor-white cursor-pointer");
            __builder.AddAttribute(16, "src", (object)AttachmentPreviewCard.GetPreviewIcon(this._currentPreviewType));
            // Clicking the provider icon opens the original address through Open.
            __builder.AddAttribute<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(17, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Action(this.Open)));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(18, "\n\t\t\t");
            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "class", "p-4 flex-grow");
            __builder.AddContent(21, this._previewString);
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
    
	[Parameter]
	public string Name { get; set; }
	
	[Parameter]
	public string Address { get; set; }
	
	[Parameter]
	public VenusAttachmentControl.AttachmentControlType Type { get; set; }
	
	[Parameter]
	public bool OpenInSameTarget { get; set; }
	
	[Parameter]
	public string ImageIconPath { get; set; }
	
	[Parameter]
	public bool HideIcon { get; set; }
	
	[Inject]
	VenusSession VenusSession { get; set; }

	[Inject]
	IJSRuntime JS { get; set; }
	
	/// <summary>
	/// Static, so it switches X previews on or off for every card in the process; while false, X
	/// addresses fail IsPreviewable and render as plain attachments.
	/// </summary>
	public static bool EnableXPreviews = false;

	/// <summary>
	/// Captures the article path after the wiki segment, up to the first '#' or whitespace, so a
	/// section fragment is dropped from the title.
	/// </summary>
	const string WikipediaTopicRxString = @"https?:\/\/\w*.(?:wikipedia.org\/wiki\/|m.wikipedia.org\/wiki\/)([^#\s]*)";
	static readonly Regex WikipediaTopicRx = new Regex(WikipediaTopicRxString, RegexOptions.Compiled);
	/// <summary>
	/// LoadPreview puts the escaped video id in place of the placeholder; no request is made for
	/// YouTube.
	/// </summary>
	static readonly string YouTubeEmbed = @"<iframe class=""mx-auto"" style=""width:100%; aspect-ratio:16/9;"" src=""https://www.youtube.com/embed/VIDEO_ID_PLACEHOLDER"" title=""YouTube video player"" frameborder=""0"" allow=""accelerometer; autoplay; clipboard-write; encrypted-media; gyroscope; picture-in-picture"" allowfullscreen></iframe>";
	/// <summary>
	/// The consts VideoWidth and VideoHeight are built into the query, asking for a 560 by 315
	/// player.
	/// </summary>
	static readonly string VimeoPreviewApi = $"https://vimeo.com/api/oembed.json?url=https%3A//vimeo.com/VIDEO_ID_PLACEHOLDER&width={VideoWidth}&height={VideoHeight}";
	/// <summary>
	/// The X post address is appended to this prefix as it stands.
	/// </summary>
	static readonly string TwitterPreviewApi = $"https://publish.twitter.com/oembed?url=";
	/// <summary>
	/// The captured title is appended directly; the English-language endpoint is used whatever
	/// subdomain the address had.
	/// </summary>
	const string WikipediaPreviewApi = "https://en.wikipedia.org/api/rest_v1/page/summary/";
	
	const int VideoWidth = 560;
	const int VideoHeight = 315;

	/// <summary>
	/// Inserted as a data-height attribute on the embed's first tag.
	/// </summary>
	const int TweetHeight = 600;
	
	/// <summary>
	/// Raw HTML rendered without encoding; shown only when the preview type is not None.
	/// </summary>
	MarkupString _previewString;
	
	/// <summary>
	/// After every render while an X preview is shown, calls the page's twttr.widgets.load function
	/// on the inserted markup; the call is not awaited, so its result and failures go unobserved.
	/// </summary>
	protected override void OnAfterRender(bool firstRender)
	{
		if (_currentPreviewType == PreviewType.X)
		{
			JS.InvokeVoidAsync("twttr.widgets.load");
		}
	}

	/// <summary>
	/// Runs on every parameter set, so a changed Address replaces the previous preview.
	/// </summary>
	protected override async Task OnParametersSetAsync()
	{
		await LoadPreview();
	}
	
	async Task LoadPreview()
	{
		// Resetting first means an unpreviewable address or a failed fetch ends at None rather
		// than keeping the previous preview.
		_previewString = new MarkupString();
		_currentPreviewType = PreviewType.None;
		
		// The branches below test the same conditions in the same order, so for a previewable
		// address one of them always matches.
		if (IsPreviewable(Address))
		{
			// Non-success responses from GetStreamAsync, network errors and JSON whose root is not
			// an object all throw and end in the catch.
			try
			{
				if (GetWikipediaTitle(Address) != null)
				{
					var request = WikipediaPreviewApi + GetWikipediaTitle(Address);

					var response = new HttpClient();
					await using var stream = await response.GetStreamAsync(request);
					using var reader = new StreamReader(stream);
					var json = await reader.ReadToEndAsync();
					// A missing extract_html field yields null and the type stays None.
					var html = (JsonNode.Parse(json))["extract_html"];
					if (html != null)
					{
						_previewString = new MarkupString(html.ToString());
						_currentPreviewType = PreviewType.Wikipedia;
						StateHasChanged();
					}
				}
				else if (GetYouTubeId(Address) != null)
				{
					_currentPreviewType = PreviewType.YouTube;
					// No network call: the id is URL-escaped before it is placed into the iframe
					// source.
					_previewString = new MarkupString(YouTubeEmbed.Replace("VIDEO_ID_PLACEHOLDER", Uri.EscapeDataString(GetYouTubeId(Address))));
				}
				else if (GetVimeoId(Address) != null)
				{
					var request = VimeoPreviewApi.Replace("VIDEO_ID_PLACEHOLDER", GetVimeoId(Address));

					var response = new HttpClient();
					await using var stream = await response.GetStreamAsync(request);
					using var reader = new StreamReader(stream);
					var json = await reader.ReadToEndAsync();
					var html = (JsonNode.Parse(json))["html"];
					if (html != null)
					{
						// Adds the centering class to each iframe tag in the returned HTML.
						_previewString = new MarkupString(html.ToString().Replace(@"<iframe ", @"<iframe class=""mx-auto"" "));
						_currentPreviewType = PreviewType.Vimeo;
						StateHasChanged();
					}
				}
				else if (IsXUrl(Address))
				{
					var request = $"{TwitterPreviewApi}{Address}";

					var response = new HttpClient();
					await using var stream = await response.GetStreamAsync(request);
					using var reader = new StreamReader(stream);
					var json = await reader.ReadToEndAsync();
					var html = (JsonNode.Parse(json))["html"];
					if (html != null)
					{
						var text = html.ToString();
						
						// Use passed Venus dark mode value if available
						string colorScheme = null;
						// IsDark being null (unknown) or false both leave colorScheme null.
						if (VenusSession.IsDark != null)
						{
							if (VenusSession.IsDark.Value)
							{
								colorScheme = " data-theme=\"dark\"";
							}
						}

						// Inserts attributes right after the tag name: for HTML starting
						// "<blockquote class=" the first space is at index 11, giving "<blockquote
						// data-height="600" data-theme="dark" class=". A null colorScheme
						// concatenates as empty, so only data-height is added; text with no space,
						// or starting with one, is left unchanged.
						var firstSpaceIndex = text.IndexOf(' ');
						if (firstSpaceIndex > 0)
						{
						    var start = text.Remove(firstSpaceIndex);
						    var end = text.Substring(firstSpaceIndex);
						    text = start + $" data-height=\"{TweetHeight}\"" + colorScheme + end;
						}
						
						_previewString = new MarkupString(text);
						_currentPreviewType = PreviewType.X;
						StateHasChanged();
					}
				}
			}
			catch (Exception)
			{
				// Any exception falls back to the plain attachment; the None branch of
				// BuildRenderTree ignores _previewString.
				_currentPreviewType = PreviewType.None;
			}
		}
	}

	void Open()
	{
		// Uses window.open; with OpenInSameTarget every such attachment reuses one named window,
		// otherwise each opens a new one.
		JS.InvokeVoidAsync("open", Address, OpenInSameTarget ? "WelreLioAttachment" : "_blank");
	}
	
	public static bool IsPreviewable(string address)
	{
		// X addresses count only while EnableXPreviews is true; the other providers have no
		// switch.
		return GetWikipediaTitle(address) != null || GetYouTubeId(address) != null || GetVimeoId(address) != null || (IsXUrl(address) && EnableXPreviews);
	}

	/// <summary>
	/// Returns null for None; it is only called from the icon branch, where the type is never None.
	/// </summary>
	static string GetPreviewIcon(PreviewType previewType)
	{
		switch (previewType)
		{
			case PreviewType.Wikipedia:
				return "_content/Venus/icons/logo-wikipedia.svg";
			case PreviewType.YouTube:
				return "_content/Venus/icons/logo-youtube.svg";
			case PreviewType.Vimeo:
				return "_content/Venus/icons/logo-vimeo.svg";
			case PreviewType.X:
				return "_content/Venus/icons/logo-x.svg";
		}

		return null;
	}
	
	static string GetWikipediaTitle(string url)
	{
		var match = WikipediaTopicRx.Match(url);
		if (match.Success)
		{
			var title = match.Groups[1].Value;
			return title;
		}

		return null;
	}

	static bool IsXUrl(string url)
	{
		var domain = Utils.GetDomain(url);
		
		// The domain from Utils.GetDomain must equal one of these two names exactly.
		return domain == "twitter.com" || domain == "x.com";
	}
	
	static string GetYouTubeId(string url)
	{
		string videoId = WebUtilities.GetVideoId(url, out var hostName);
		// Only these three hosts count, so any other host yields null even when GetVideoId found
		// an id.
		if (hostName is "youtu.be" or "youtube.com" or "www.youtube.com")
		{
			return videoId;
		}
		else
		{
			return null;
		}
	}
	
	static string GetVimeoId(string url)
	{
		string videoId = WebUtilities.GetVideoId(url, out var hostName);
		// Only the bare Vimeo host name is accepted.
		if (hostName is "vimeo.com")
		{
			return videoId;
		}
		else
		{
			return null;
		}
	}
}
