/*
 * Renders a dialog for choosing a font family, with a live preview, search, sort, a recent-only
 * filter and a paged list of fonts. ShowAsync sets the starting font and preview text, opens the
 * captured BaseDialog and loads the first page. Every search, sort, filter or pager change updates
 * the shared query fields (_searchQuery, _selectedSort, _onlyRecentFonts, _skipCount) and calls
 * UpdateFontList. UpdateFontList fetches a FontSelectionInfo from Keza.Type.FontSelectionHelper
 * and re-renders. Hovering a row only changes the preview; clicking a row closes the dialog and
 * passes the family to OnFontSelectedCallback.
 */
using Venus;
using Venus.Controls.Dialogs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace VulcanShared.Controls.Dialogs.Settings;

public class FontPickerDialog : VenusComponentBase
{
	/// <summary>
	/// Shared by both pager buttons; the disabled: variants take effect through the disabled
	/// attribute set in BuildDialogContent.
	/// </summary>
	private const string PagerButtonClass = "px-3 py-1 text-xs font-medium rounded border border-vapp-border hover:bg-vapp-btn-hover disabled:opacity-50 disabled:cursor-not-allowed";

	/// <summary>
	/// Set by the reference capture in BuildRenderTree, so it is null until the first render; every
	/// Show and Hide call uses ?. and does nothing before then.
	/// </summary>
	private BaseDialog? _dialog;
	private string _searchQuery = "";
	private Keza.FontFamilySort _selectedSort = Keza.FontFamilySort.Popularity;
	/// <summary>
	/// Written by hover as well as by click, so it drives the preview, the highlighted row and the
	/// extra stylesheet family.
	/// </summary>
	private string? _selectedFontFamily;
	private bool _onlyRecentFonts = false;
	/// <summary>
	/// Paging offset into the match list; pages step by 25, and search, sort and filter changes
	/// reset it to 0.
	/// </summary>
	private int _skipCount = 0;
	/// <summary>
	/// Starts true so the list shows the loading message until the first fetch finishes.
	/// </summary>
	private bool _isLoading = true;
	private string _previewText = "The quick brown fox jumps over a lazy dog.";
	/// <summary>
	/// Null until the first fetch completes; replaced by an empty result if a fetch throws.
	/// </summary>
	private Keza.Type.FontSelectionHelper.FontSelectionInfo? _fontSelectionInfo;
	/// <summary>
	/// Acts as a token: OnSearchChangedAsync compares it after its delay to drop all but the newest
	/// keystroke.
	/// </summary>
	private DateTime _lastSearchChange = DateTime.UtcNow;

	[Inject] private WelreLio.Sys.ILocalizer Localizer { get; set; } = null!;

	/// <summary>
	/// The initially selected font family
	/// </summary>
	[Parameter]
	public string? InitialFontFamily { get; set; }

	/// <summary>
	/// Optional preview text to use for the font loader (extracted from content being edited)
	/// </summary>
	[Parameter]
	public string? PreviewText { get; set; }

	/// <summary>
	/// Callback when a font is selected
	/// </summary>
	[Parameter]
	public EventCallback<string?> OnFontSelectedCallback { get; set; }

	/// <summary>
	/// Dynamically generated URL for loading Google Fonts based on current preview selection
	/// </summary>
	private string? FontsUrl
	{
		get
		{
			// No stylesheet link is rendered without listed families, even when a font is
			// selected.
			if (_fontSelectionInfo?.fontFamilies == null || _fontSelectionInfo.fontFamilies.Count == 0)
				return null;

			// Each family becomes one URL segment, e.g. "Open Sans" becomes
			// "Open+Sans:400,b,i,bi", and segments are joined with "|".
			var fonts = _fontSelectionInfo.fontFamilies
				.Select(family => family.Replace(" ", "+") + ":400,b,i,bi")
				.ToList();

			// Also ensure the currently selected font family is loaded
			if (!string.IsNullOrEmpty(_selectedFontFamily) && !_fontSelectionInfo.fontFamilies.Contains(_selectedFontFamily))
			{
				// Put first so the selected font still loads when the current page or filter no
				// longer lists it.
				fonts.Insert(0, _selectedFontFamily.Replace(" ", "+") + ":400,b,i,bi");
			}

			return "https://fonts.googleapis.com/css?family=" + string.Join("|", fonts);
		}
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// The FontsUrl getter rebuilds the string on every access, so it runs twice per render
		// here.
		if (!string.IsNullOrEmpty(FontsUrl))
		{
			builder.OpenElement(0, "link");
			builder.AddAttribute(1, "rel", "stylesheet");
			builder.AddAttribute(2, "href", FontsUrl);
			builder.CloseElement();
		}

		// Fixed sequence numbers from 10 up keep the dialog matched across renders whether or not
		// the link element at 0–2 was emitted.
		builder.OpenComponent<BaseDialog>(10);
		builder.AddComponentParameter(11, "Title", Localizer["ThemeEditor.SelectFont"]);
		builder.AddComponentParameter(12, "ShowCancelButton", true);
		builder.AddComponentParameter(13, "ShowSubmitButton", false);
		builder.AddComponentParameter(14, "Settings", new BaseDialog.DialogSettings
		{
			IsDraggable = true,
			BlurBackground = true,
			IsFullPageWidthWhenNarrow = true
		});
		builder.AddComponentParameter(15, "OnCancel", new Action(OnCancel));
		// The body comes from BuildDialogContent, so it is rebuilt whenever this component
		// re-renders.
		builder.AddAttribute(16, "ChildContent", (RenderFragment)BuildDialogContent);
		// Gives ShowAsync, OnCancel and OnFontSelected the dialog instance to show or hide.
		builder.AddComponentReferenceCapture(17, component => _dialog = (BaseDialog)component);
		builder.CloseComponent();
	}

	private void BuildDialogContent(RenderTreeBuilder builder)
	{
		// Shared by the three preview blocks; a null selection yields an empty quoted family name.
		var selectedFontStyle = "font-family: '" + _selectedFontFamily + "'";

		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "flex flex-col gap-4 p-4 bg-vapp-elevated-1 border border-vapp-border-strong rounded-xl max-h-[700px] max-w-[500px]");

		// Preview of the selected font
		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "flex flex-col gap-2 pb-4 border-b border-vapp-border h-[525px] overflow-hidden");

		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "text-2xl font-semibold");
		builder.AddAttribute(6, "style", selectedFontStyle);
		builder.AddContent(7, _selectedFontFamily);
		builder.CloseElement();

		builder.OpenElement(8, "div");
		builder.AddAttribute(9, "class", "text-sm text-vapp-text-muted");
		builder.AddAttribute(10, "style", selectedFontStyle);
		builder.AddContent(11, _previewText);
		builder.CloseElement();

		builder.OpenElement(12, "div");
		builder.AddAttribute(13, "class", "text-xs text-vapp-text-muted italic");
		builder.AddAttribute(14, "style", selectedFontStyle);
		builder.AddContent(15, "Lorem ipsum dolor sit amet, consectetur adipiscing elit, sed do eiusmod tempor incididunt ut labore et dolore magna aliqua. Dolor sed viverra ipsum nunc aliquet bibendum enim. In massa tempor nec feugiat. Nunc aliquet bibendum enim facilisis gravida. Nisl nunc mi ipsum faucibus vitae aliquet nec ullamcorper.");
		builder.CloseElement();

		builder.CloseElement();

		// Search, sort and filter
		builder.OpenElement(20, "div");
		builder.AddAttribute(21, "class", "flex flex-col gap-2");

		builder.OpenElement(22, "div");
		builder.AddAttribute(23, "class", "flex items-center gap-2");

		builder.OpenElement(24, "div");
		builder.AddAttribute(25, "class", "flex-1");
		builder.OpenElement(26, "input");
		builder.AddAttribute(27, "type", "text");
		builder.AddAttribute(28, "placeholder", Localizer["Dialog.FontSelector.SearchFonts"]);
		builder.AddAttribute(29, "class", "w-full px-3 py-2 text-sm border border-vapp-border rounded bg-vapp-surface-2 text-vapp-text-primary focus:outline-none focus:ring-2 focus:ring-vapp-accent-primary placeholder:text-vapp-text-dim");
		builder.AddAttribute(30, "value", BindConverter.FormatValue(_searchQuery));
		// The binder stores the typed text, then runs the debounced search;
		// SetUpdatesAttributeName marks value as updated by the element itself.
		builder.AddAttribute(31, "oninput", EventCallback.Factory.CreateBinder<string>(this, async value =>
		{
			_searchQuery = value;
			await OnSearchChangedAsync();
		}, _searchQuery));
		builder.SetUpdatesAttributeName("value");
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(32, "label");
		builder.AddAttribute(33, "class", "text-xs text-vapp-text-primary whitespace-nowrap");
		builder.AddContent(34, Localizer["Dialog.FontSelector.Sort"]);
		builder.AddContent(35, ":");
		builder.CloseElement();

		builder.OpenElement(36, "select");
		builder.AddAttribute(37, "class", "px-2 py-2 text-sm border border-vapp-border rounded bg-vapp-surface-2 text-vapp-text-primary focus:outline-none");
		builder.AddAttribute(38, "value", BindConverter.FormatValue(_selectedSort));
		// The binder converts the selected option's string value back to the enum before the
		// reload.
		builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder<Keza.FontFamilySort>(this, async value =>
		{
			_selectedSort = value;
			await OnSortChangedAsync();
		}, _selectedSort));
		builder.SetUpdatesAttributeName("value");
		AddSortOption(builder, 40, Keza.FontFamilySort.Popularity, "Dialog.FontSelector.Popularity");
		AddSortOption(builder, 41, Keza.FontFamilySort.Alpha, "Dialog.FontSelector.Alphabetically");
		AddSortOption(builder, 42, Keza.FontFamilySort.Date, "Dialog.FontSelector.NewestFirst");
		AddSortOption(builder, 43, Keza.FontFamilySort.Style, "Dialog.FontSelector.NumberOfStyles");
		AddSortOption(builder, 44, Keza.FontFamilySort.Trending, "Dialog.FontSelector.Trending");
		builder.CloseElement();

		builder.CloseElement();

		builder.OpenElement(45, "div");
		builder.AddAttribute(46, "class", "flex items-center gap-2");
		builder.OpenElement(47, "label");
		builder.AddAttribute(48, "class", "flex items-center gap-2 text-xs text-vapp-text-primary cursor-pointer");
		builder.OpenElement(49, "input");
		builder.AddAttribute(50, "type", "checkbox");
		builder.AddAttribute(51, "class", "rounded border-vapp-border");
		builder.AddAttribute(52, "checked", BindConverter.FormatValue(_onlyRecentFonts));
		// Same pattern for the checkbox, bound through its checked attribute.
		builder.AddAttribute(53, "onchange", EventCallback.Factory.CreateBinder<bool>(this, async value =>
		{
			_onlyRecentFonts = value;
			await OnOnlyRecentFontsChangedAsync();
		}, _onlyRecentFonts));
		builder.SetUpdatesAttributeName("checked");
		builder.CloseElement();
		builder.AddContent(54, Localizer["Dialog.FontSelector.OnlyRecentFonts"]);
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();

		// Font list
		builder.OpenElement(60, "div");
		builder.AddAttribute(61, "class", "flex-1 overflow-y-auto bg-vapp-surface-3 border border-vapp-border rounded-xl");
		// Loading takes precedence, so old results are replaced by the message during every fetch.
		if (_isLoading)
		{
			AddCenteredMessage(builder, 62, Localizer["ThemeEditor.LoadingFonts"]);
		}
		else if (_fontSelectionInfo != null && _fontSelectionInfo.fontFamilies.Count > 0)
		{
			builder.OpenElement(63, "div");
			builder.AddAttribute(64, "class", "flex flex-col");
			// Rows reuse the same sequence numbers per iteration without keys, so they are diffed
			// by position.
			foreach (var fontFamily in _fontSelectionInfo.fontFamilies)
			{
				builder.OpenElement(65, "div");
				builder.AddAttribute(66, "class", "px-3 py-3 border-b border-vapp-border cursor-pointer " + (_selectedFontFamily == fontFamily ? "bg-vapp-elevated-1" : ""));
				// Click commits the choice; hover below only updates the preview.
				builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnFontSelected(fontFamily)));
				builder.AddAttribute(68, "onmouseover", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnFontHover(fontFamily)));

				builder.OpenElement(69, "div");
				builder.AddAttribute(70, "class", "text-xs text-vapp-text-muted mb-1");
				builder.AddContent(71, fontFamily);
				builder.CloseElement();

				builder.OpenElement(72, "div");
				builder.AddAttribute(73, "class", "text-sm text-vapp-text-primary");
				builder.AddAttribute(74, "style", "font-family: '" + fontFamily + "'");
				builder.AddContent(75, "The quick brown fox jumps over a lazy dog.");
				builder.CloseElement();

				builder.CloseElement();
			}
			builder.CloseElement();
		}
		else
		{
			AddCenteredMessage(builder, 76, Localizer["ThemeEditor.NoFontsFound"]);
		}
		builder.CloseElement();

		// Paging
		builder.OpenElement(80, "div");
		builder.AddAttribute(81, "class", "flex items-center justify-between pt-2 border-t border-vapp-border");

		builder.OpenElement(82, "div");
		builder.AddAttribute(83, "class", "text-xs text-vapp-text-muted");
		if (_fontSelectionInfo != null)
		{
			// Range text from the offset, e.g. skip 25, displayCount 25, matchCount 60 gives "26",
			// "50", "60".
			builder.AddContent(84, Localizer.Format("Dialog.FontSelector.MatchesShown",
				(1 + _skipCount).ToString(),
				(_fontSelectionInfo.displayCount + _skipCount).ToString(),
				_fontSelectionInfo.matchCount.ToString()));
		}
		builder.CloseElement();

		builder.OpenElement(85, "div");
		builder.AddAttribute(86, "class", "flex gap-2");

		builder.OpenElement(87, "button");
		builder.AddAttribute(88, "class", PagerButtonClass);
		builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnPrevPage));
		// Prev is disabled on the first page.
		builder.AddAttribute(90, "disabled", _skipCount <= 0);
		builder.AddContent(91, Localizer["Dialog.FontSelector.Prev"]);
		builder.CloseElement();

		builder.OpenElement(92, "button");
		builder.AddAttribute(93, "class", PagerButtonClass);
		builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnNextPage));
		// Next is disabled once the shown range reaches matchCount, e.g. skip 50, display 10,
		// match 60 gives 60 <= 60.
		builder.AddAttribute(95, "disabled", _fontSelectionInfo == null || _fontSelectionInfo.matchCount <= _skipCount + _fontSelectionInfo.displayCount);
		builder.AddContent(96, Localizer["Dialog.FontSelector.Next"]);
		builder.CloseElement();

		builder.CloseElement();

		builder.CloseElement();

		builder.CloseElement();
	}

	private void AddSortOption(RenderTreeBuilder builder, int sequence, Keza.FontFamilySort sort, string labelKey)
	{
		// The region gives the option its own sequence space, so the inner 0–2 do not clash with
		// the caller's numbers.
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "option");
		builder.AddAttribute(1, "value", sort);
		builder.AddContent(2, Localizer[labelKey]);
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Uses the same region technique as AddSortOption; it is static because it reads no instance
	/// state.
	/// </summary>
	private static void AddCenteredMessage(RenderTreeBuilder builder, int sequence, string message)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "flex items-center justify-center py-12");
		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "text-vapp-text-muted");
		builder.AddContent(4, message);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseRegion();
	}

	protected override async Task InitializeAsync()
	{
		// Awaited during component initialization so the helper is ready before ShowAsync requests
		// font lists.
		await Keza.Type.FontSelectionHelper.Init();
	}

	/// <summary>
	/// Meant to run after the first render; before that _dialog is null, so the dialog stays hidden
	/// while the list still loads. Preview text over 500 characters falls back to the default
	/// sentence.
	/// </summary>
	public async Task ShowAsync()
	{
		// Set the initially selected font
		_selectedFontFamily = InitialFontFamily ?? "Roboto";

		// Use passed in preview text (from content being edited), fallback to default if too long or not provided
		_previewText = !string.IsNullOrEmpty(PreviewText) && PreviewText.Length <= 500 
			? PreviewText 
			: "The quick brown fox jumps over a lazy dog.";

		// Shown before the fetch so the loading message is visible while fonts load.
		_dialog?.Show();
		await UpdateFontList();
	}

	private void OnCancel()
	{
		_dialog?.Hide();
	}

	/// <summary>
	/// Hides the dialog first, then notifies the parent only if a handler is bound.
	/// </summary>
	private async Task OnFontSelected(string? fontFamily)
	{
		_selectedFontFamily = fontFamily;
		_dialog?.Hide();

		if (OnFontSelectedCallback.HasDelegate)
		{
			await OnFontSelectedCallback.InvokeAsync(fontFamily);
		}
	}

	/// <summary>
	/// The re-render refreshes the preview, the row highlight and FontsUrl for the hovered font.
	/// </summary>
	private void OnFontHover(string fontFamily)
	{
		_selectedFontFamily = fontFamily;
		StateHasChanged();
	}

	private async Task OnSearchChangedAsync()
	{
		// E.g. keystrokes at 0 ms and 200 ms: the first wakes at 500 ms, sees a newer timestamp
		// and stops; the second searches at 700 ms.
		_lastSearchChange = DateTime.UtcNow;
		var thisSearchTime = _lastSearchChange;

		// Debounce: wait 500ms before searching
		await Task.Delay(500);

		// Only execute search if this is still the most recent change
		if (_lastSearchChange == thisSearchTime)
		{
			// A new query always starts from the first page.
			_skipCount = 0;
			await UpdateFontList();
		}
	}

	private async Task OnSortChangedAsync()
	{
		_skipCount = 0;
		await UpdateFontList();
	}

	private async Task OnOnlyRecentFontsChangedAsync()
	{
		_skipCount = 0;
		await UpdateFontList();
	}

	private async Task OnPrevPage()
	{
		// Clamped at zero, e.g. an offset of 10 becomes 0 rather than -15.
		_skipCount = Math.Max(0, _skipCount - 25);
		await UpdateFontList();
	}

	private async Task OnNextPage()
	{
		// No upper bound here; the Next button's disabled state keeps it within matchCount.
		_skipCount += 25;
		await UpdateFontList();
	}

	private async Task UpdateFontList()
	{
		try
		{
			// Rendering before the await shows the loading message during the fetch.
			_isLoading = true;
			StateHasChanged();

			// Passed to the helper as hex digits without a leading #.
			var color = "000000"; // Black color (without # prefix)

			// Passes the current query state; the result replaces the previous page entirely.
			_fontSelectionInfo = await Keza.Type.FontSelectionHelper.GetFontSelectionInfoAsync(
				_selectedSort,
				_searchQuery,
				_onlyRecentFonts,
				_previewText,
				color,
				_skipCount
			);

			_isLoading = false;
			StateHasChanged();
		}
		catch (Exception)
		{
			// If anything goes wrong, just show empty list
			_isLoading = false;
			// On failure the list shows the no-fonts message and counts drop to 0, which disables
			// Next.
			_fontSelectionInfo = new Keza.Type.FontSelectionHelper.FontSelectionInfo
			{
				fontFamilies = new List<string>(),
				matchCount = 0,
				displayCount = 0
			};
			StateHasChanged();
		}
	}
}
