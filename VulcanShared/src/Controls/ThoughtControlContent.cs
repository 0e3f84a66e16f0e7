/*
 * Renders one thought as a compact chip: a relationship icon, then a bordered box holding an
 * optional icon and the name text, then an empty indicator container. Almost all styling comes
 * from computed properties that read Thought, BrainSettings and the user settings on each render,
 * so Thought and BrainSettings must be set before the first render. The icon source is picked in a
 * fixed order: IconAddress, then a resolved favicon, then an image-request URL, then a placeholder
 * circle. OnParametersSetAsync resolves the favicon from a local copy and, when that yields
 * nothing, starts a background fetch that re-renders only if the same thought is still shown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System;
using System.Text;
using System.Threading.Tasks;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;
using Venus.Helpers;
using Venus.Model;
using Venus.Services;
using VulcanShared.Model;

namespace VulcanShared.Controls;

public class ThoughtControlContent : ComponentBase
{
	/// <summary>
	/// Favicon URL for the current thought. OnParametersSetAsync clears it on every parameter set,
	/// so ShowFavicon stays false until a lookup returns a non-empty address.
	/// </summary>
	private string _faviconAddress = null;

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "div");
		__builder.AddAttribute(1, "class", "flex place-items-center relative");
		__builder.OpenComponent<RelationshipIcon>(2);
		__builder.AddComponentParameter(3, "ColorStyle", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(RelationshipColorStyle));
		__builder.AddComponentParameter(4, "LinkRelation", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::WelreLio.Core.Model.LinkRelation>(LinkRelation));
		__builder.CloseComponent();
		__builder.AddMarkupContent(5, "\n    ");
		__builder.OpenElement(6, "div");
		__builder.AddAttribute(7, "class", "thought-control flex place-items-center gap-1 " + ClassString + " px-1 border");
		__builder.AddAttribute(8, "style", ThoughtColorStyle + " " + BorderColorStyle + " " + MaxWidthStyle + " " + ForgottenThoughtStyle + " " + PinnedBaseFontStyle);
		// In compact mode the whole icon column is skipped and only the name text is rendered.
		if (!IsCompact)
		{
			// Because ShowIconPlaceholder defaults to true, the icon column is rendered in
			// non-compact mode unless a caller turns it off. A favicon alone does not open the
			// column.
			if (IconAddress != null || Thought.WillHaveIcon() || ShowIconPlaceholder)
			{
				__builder.OpenElement(9, "div");
				__builder.AddAttribute(10, "class", "flex-shrink-0 relative text-[" + GetFontSizePercent(FontScalePercent, isNarrow: true) + "%] sm:text-[" + GetFontSizePercent(FontScalePercent, isNarrow: false) + "%]");
				// Branch order sets priority. An explicit IconAddress beats a favicon, a favicon
				// beats the image request, and the circle is used only when none applies.
				if (IconAddress != null)
				{
					__builder.OpenElement(11, "img");
					__builder.AddAttribute(12, "class", "tht-icon");
					__builder.AddAttribute(13, "loading", "lazy");
					__builder.AddAttribute(14, "src", IconAddress);
					__builder.AddAttribute(15, "style", IconImageStyle);
					__builder.CloseElement();
				}
				else if (ShowFavicon)
				{
					__builder.OpenElement(16, "img");
					__builder.AddAttribute(17, "class", "tht-icon");
					__builder.AddAttribute(18, "loading", "lazy");
					__builder.AddAttribute(19, "src", _faviconAddress);
					__builder.AddAttribute(20, "style", IconImageStyle);
					__builder.CloseElement();
				}
				else if (Thought.WillHaveIcon())
				{
					__builder.OpenElement(21, "img");
					__builder.AddAttribute(22, "class", "tht-icon");
					__builder.AddAttribute(23, "loading", "lazy");
					// Produces
					// "{ResourcePrefix}/image-request/{ImageRequestId}/{SMALL_ICON_SIZE}".
					// ImageRequestId is recomputed here on each render.
					__builder.AddAttribute(24, "src", VC.ResourcePrefix + "/image-request/" + ImageRequestId.ToString() + "/" + VulcanShared.Model.ImageRequestManager.SMALL_ICON_SIZE.ToString());
					__builder.AddAttribute(25, "style", IconImageStyle);
					__builder.CloseElement();
				}
				else
				{
					// Placeholder circle: filled, radius 10, sized through the same CSS variables
					// as the image icons.
					__builder.OpenComponent<Venus.Controls.SVGs.CircleSVG>(26);
					__builder.AddComponentParameter(27, "Class", "tht-icon");
					__builder.AddComponentParameter(28, "Style", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(IconImageStyle));
					__builder.AddComponentParameter(29, "Fill", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
					__builder.AddComponentParameter(30, "Radius", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(10));
					__builder.CloseComponent();
				}
				// The badge shows only for two or more attachments and is capped in text. For
				// example, 1 gives no badge, 7 shows "7" and 150 shows "99+".
				if (AttachmentCount > 1)
				{
					__builder.OpenElement(31, "div");
					__builder.AddAttribute(32, "class", "absolute bottom-[-2px] right-0 text-black text-2xs");
					__builder.AddAttribute(33, "style", "text-shadow: -1px -1px 0 white, 1px -1px 0 white, -1px 1px 0 white, 1px 1px 0 white;");
					__builder.AddContent(34, (AttachmentCount > 99) ? "99+" : ((object)AttachmentCount));
					__builder.CloseElement();
				}
				__builder.CloseElement();
			}
		}
		__builder.OpenElement(35, "div");
		// The narrow percentage applies below the sm breakpoint, and the sm: class overrides it on
		// wider screens. Both are derived from the same FontScalePercent.
		__builder.AddAttribute(36, "class", "narrow-text-when-narrow flex-grow text-[" + GetFontSizePercent(FontScalePercent, isNarrow: true) + "%] sm:text-[" + GetFontSizePercent(FontScalePercent, isNarrow: false) + "%]");
		__builder.AddAttribute(37, "style", TextDivStyle);
		// data-full-name always carries the cleaned-up name, even when DisplayName replaces the
		// visible text or DoNotWrap truncates it with an ellipsis.
		__builder.AddAttribute(38, "data-full-name", Thought.CleanedUpName);
		__builder.AddContent(39, (DisplayName != null) ? DisplayName : ((object)Thought.CleanedUpName));
		__builder.CloseElement();
		__builder.CloseElement();
		// The indicator container is emitted empty, with absolute positioning relative to the
		// outer div.
		__builder.AddMarkupContent(40, "\n    <div class=\"absolute indicator-icons flex items-start\" style=\"gap: 1px;\"></div>");
		__builder.CloseElement();
	}

	[Inject]
	private VulcanClientInfo ClientInfo { get; set; }

	[Inject]
	private VulcanConfiguration VC { get; set; }

	[Inject]
	private FaviconManager FaviconManager { get; set; }

	[Inject]
	private ImageRequestManager ImageRequestManager { get; set; }

	[Parameter]
	public WelreLio.Core.Model.Thought Thought { get; set; }

	[Parameter]
	public string DisplayName { get; set; }

	[Parameter]
	public string IconAddress { get; set; }

	[Parameter]
	public bool IsCompact { get; set; }

	[Parameter]
	public bool IsClickable { get; set; }

	[Parameter]
	public bool DoNotWrap { get; set; }

	[Parameter]
	public bool IsVisited { get; set; }

	[Parameter]
	public WelreLio.Core.Model.LinkRelation LinkRelation { get; set; }

	[Parameter]
	public WelreLio.Core.BrainSettings BrainSettings { get; set; }

	[Parameter]
	public bool UsePinnedAndPastThoughtsListFontSize { get; set; }

	[Parameter]
	public Guid ClientId { get; set; }

	[Parameter]
	public bool SuppressBorder { get; set; }

	[Parameter]
	public string MaxWidth { get; set; }

	[Parameter]
	public int AttachmentCount { get; set; }

	[Parameter]
	public bool ShowIconPlaceholder { get; set; } = true;

	/// <summary>
	/// Chooses the pinned/past-list scale when UsePinnedAndPastThoughtsListFontSize is set and the
	/// plex scale otherwise. It dereferences BrainSettings without a null check.
	/// </summary>
	private int FontScalePercent
	{
		get
		{
			if (!UsePinnedAndPastThoughtsListFontSize)
			{
				return BrainSettings.PlexFontScalePercent;
			}
			return BrainSettings.PinnedAndPastThoughtsListFontScalePercent;
		}
	}

	public static int GetFontSizePercent(int fontScalePercent, bool isNarrow)
	{
		return WelreLio.Core.BrainSettings.GetResponsivePlexFontPercent(fontScalePercent, isNarrow);
	}

	private bool ShowFavicon
	{
		get
		{
			return _faviconAddress != null;
		}
	}

	/// <summary>
	/// Recomputed on every read; depends on ClientId, the idea's icon request and welrelio's
	/// visibility.
	/// </summary>
	private Guid ImageRequestId => ImageRequestManager.GetImageRequestId(ClientId, Thought.IconImageRequest, BrainSettings.BrainVisibility);

	/// <summary>
	/// Always empty, so RelationshipIcon always receives "" as its ColorStyle.
	/// </summary>
	private string RelationshipColorStyle => "";

	private string ThoughtColorStyle => ColorStyle;

	/// <summary>
	/// Only Type and Tag thoughts get a visible border, drawn in the highlight outline colour at
	/// 0.5 alpha. Every other kind, or any thought when SuppressBorder is set, gets a transparent
	/// colour. The "border" class still reserves the border's width in both cases.
	/// </summary>
	private string BorderColorStyle
	{
		get
		{
			if (!SuppressBorder)
			{
				ThoughtKind kind = Thought.Kind;
				if (kind == ThoughtKind.Type || kind == ThoughtKind.Tag)
				{
					return "border-color: " + BrainSettings.Colors.ThoughtHighlightOutline.ToCssRgba(0.5) + ";";
				}
			}
			return "border-color: transparent;";
		}
	}

	/// <summary>
	/// Adds "font-size: 100%;" to the outer box only in pinned/past-list mode; otherwise it adds
	/// nothing.
	/// </summary>
	private string PinnedBaseFontStyle
	{
		get
		{
			if (!UsePinnedAndPastThoughtsListFontSize)
			{
				return "";
			}
			return "font-size: 100%;";
		}
	}

	/// <summary>
	/// Icon size is 70% of the row height, rounded to whole pixels. For example, a row height of 30
	/// gives 21px. --tht-icon-size takes the narrow-screen value and --tht-icon-size-sm the
	/// full-scale value, matching the text div's base and sm: classes.
	/// </summary>
	private string IconImageStyle
	{
		get
		{
			int rowHeightForPlexFontScalePercent = WelreLio.Core.BrainSettings.GetRowHeightForPlexFontScalePercent(FontScalePercent);
			int rowHeightForPlexFontScalePercent2 = WelreLio.Core.BrainSettings.GetRowHeightForPlexFontScalePercent(WelreLio.Core.BrainSettings.GetResponsivePlexFontPercent(FontScalePercent, isNarrow: true));
			double value = Math.Round((double)rowHeightForPlexFontScalePercent * 0.7, 0);
			double value2 = Math.Round((double)rowHeightForPlexFontScalePercent2 * 0.7, 0);
			return $"--tht-icon-size: {value2.ToCss()}px; --tht-icon-size-sm: {value.ToCss()}px;";
		}
	}

	/// <summary>
	/// MaxWidth is inserted verbatim, so it must include its own unit, for example "240px".
	/// </summary>
	private string MaxWidthStyle => "max-width: " + MaxWidth + ";";

	/// <summary>
	/// Uses the same condition as the italic rule in GetColorStyle, so this end padding appears
	/// exactly when the name is italicized.
	/// </summary>
	private string ItalicOverhangPaddingStyle
	{
		get
		{
			if (IsVisited && ClientInfo.UserSettings.ItalicizeVisitedThoughts)
			{
				return "padding-inline-end: 0.15em;";
			}
			return "";
		}
	}

	/// <summary>
	/// With DoNotWrap the name stays on one line and is cut off with an ellipsis; the italic
	/// padding is appended in either case.
	/// </summary>
	private string TextDivStyle => (DoNotWrap ? "overflow: hidden; text-overflow: ellipsis; white-space: nowrap;" : "") + ItalicOverhangPaddingStyle;

	/// <summary>
	/// Any ForgottenDateTime value, whatever the date, fades the chip to half opacity and strikes
	/// through its text.
	/// </summary>
	private string ForgottenThoughtStyle
	{
		get
		{
			if (Thought.ForgottenDateTime.HasValue)
			{
				return "opacity: 0.5; text-decoration: line-through solid 1px;";
			}
			return "";
		}
	}

	/// <summary>
	/// Tag chips are fully rounded, Type chips round only the top-left and bottom-right corners,
	/// and every other kind uses the plain "rounded" class.
	/// </summary>
	public static string GetRoundedClass(ThoughtKind kind)
	{
		return kind switch
		{
			ThoughtKind.Tag => "rounded-xl", 
			ThoughtKind.Type => "rounded-tl-xl rounded-br-xl", 
			_ => "rounded", 
		};
	}

	private string ClassString => GetRoundedClass(Thought.Kind) + (IsClickable ? " cursor-pointer" : "");

	private string ColorStyle => GetColorStyle(Thought, IsVisited, BrainSettings, ClientInfo.UserSettings.ItalicizeVisitedThoughts, DoNotWrap);

	/// <summary>
	/// Builds inline CSS from the thought's cached colours, falling back to the brain colours. Each
	/// declaration ends in "; " so the result can be concatenated with other style strings. A null
	/// thought gives "". A null brainSettings leaves only the thought's own colours and a
	/// background opacity of 0.5.
	/// </summary>
	public static string GetColorStyle(WelreLio.Core.Model.Thought thought, bool isVisited, global::WelreLio.Core.BrainSettings brainSettings, bool italicizeVisited, bool doNotWrap = false)
	{
		if (thought == null)
		{
			return "";
		}
		double num = brainSettings?.PlexFillOpacityDecimal ?? 0.5;
		StringBuilder stringBuilder = new StringBuilder();
		// The idea's own colour wins over welrelio-wide default.
		global::WelreLio.Graphics.Color? color = thought.CachedForegroundColor ?? brainSettings?.Colors.ThoughtText;
		if (color.HasValue)
		{
			// Text colour is always fully opaque; only the background uses the fill opacity.
			stringBuilder.Append($"color: {color.Value.ToCssRgba(1.0)}; ");
		}
		global::WelreLio.Graphics.Color? color2 = thought.CachedBackgroundColor ?? brainSettings?.Colors.ThoughtBackground;
		if (color2.HasValue)
		{
			stringBuilder.Append($"background-color: {color2.Value.ToCssRgba(num)}; ");
		}
		// Italics need both conditions: a visited thought alone is not italicized unless the user
		// setting is on.
		if (isVisited && italicizeVisited)
		{
			stringBuilder.Append("font-style: italic; ");
		}
		if (doNotWrap)
		{
			stringBuilder.Append("overflow: hidden; ");
		}
		return stringBuilder.ToString();
	}

	protected override async Task OnParametersSetAsync()
	{
		// Clears first so that a component reused for a different thought never keeps the previous
		// thought's favicon.
		_faviconAddress = null;
		// Only a thought's own favicon icon is resolved here; inherited icons are skipped.
		if (!Thought.UseInheritedIcon && Thought.ThoughtIconInfo.ThoughtIconType == ThoughtIconType.Favicon)
		{
			_faviconAddress = await FaviconManager.GetFaviconAsync(Thought.ThoughtIconInfo.ExtraData, useLocalCopyOnly: true);
			if (string.IsNullOrEmpty(_faviconAddress))
			{
				// Captures the id and extra data now, so the background task can later tell
				// whether the component still shows this thought.
				Guid thoughtId = Thought.Id;
				string extraData = Thought.ThoughtIconInfo.ExtraData;
				// The task is not awaited, so parameter setting finishes at once and the icon
				// falls back to the other sources until the fetch completes.
				_ = LoadFaviconInBackgroundAsync(extraData, thoughtId);
			}
		}
	}

	/// <summary>
	/// Fetches the favicon without the local-only restriction. The result is applied only if it is
	/// non-empty and Thought still has the captured id; otherwise it is dropped. The re-render goes
	/// through InvokeAsync because the continuation may run off the renderer's context. Any
	/// exception is swallowed, leaving the icon as it was.
	/// </summary>
	private async Task LoadFaviconInBackgroundAsync(string extraData, Guid thoughtId)
	{
		try
		{
			string freshFaviconAddress = await FaviconManager.GetFaviconAsync(extraData, useLocalCopyOnly: false);
			if (!string.IsNullOrEmpty(freshFaviconAddress) && Thought?.Id == thoughtId)
			{
				_faviconAddress = freshFaviconAddress;
				await InvokeAsync(StateHasChanged);
			}
		}
		catch
		{
		}
	}
}
