/*
 * Renders two paged lists of search results, thoughts and links first and then notes and
 * attachments. Each list appears only when it is non-null and non-empty, and clicking a row raises
 * HandleResultClickedCallback with that row's result. Each list shows at most its own current
 * count of items, starting at 100, and a "show more" row raises that count by PageSize while more
 * items remain. Row labels take their colors from the cascaded InteractionContext's brain settings
 * and get an id built from the result's entity type and source id. Rows and show-more buttons
 * carry a keyboard-selectable attribute, and a JavaScript helper is asked to refresh those
 * elements after every render and after each page load.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Core.Model;
using Venus;

namespace VulcanShared.Controls;

public class ExternalSearchResultsControl : ComponentBase
{
	[Parameter] public List<WelreLio.Core.SearchResult> ThoughtsAndLinks { get; set; }
	[Parameter] public List<WelreLio.Core.SearchResult> NotesAndAttachments { get; set; }
	[Parameter] public EventCallback<WelreLio.Core.SearchResult> HandleResultClickedCallback { get; set; }
	[Parameter] public string InsertKeyControlAfter { get; set; }
	[CascadingParameter] public IInteractionContext InteractionContext { get; set; }
	WelreLio.Client.BrainContext BrainContext => InteractionContext.BrainContext;
	[Inject] VenusJS VenusJS { get; set; }
	[Inject] WelreLio.Sys.ILocalizer Localizer { get; set; }
	/// <summary>
	/// Step by which each list's visible count grows; both counts start at this same value, so the
	/// first render shows up to 100 items of each list.
	/// </summary>
	int PageSize = 100;
	/// <summary>
	/// Number of thoughts and links currently shown; it only grows through clicks and is never
	/// reduced here, so it keeps its value when new parameter values arrive.
	/// </summary>
	int ThoughtsAndLinksCurrentCount = 100;
	int NotesAndAttachmentsCurrentCount = 100;

	const string ShowMoreButtonClass = "flex gap-2 justify-center items-center w-fit mt-2 mx-auto px-3 py-0.5 cursor-pointer text-vapp-text-primary hover:bg-vapp-btn-hover rounded transition ease-out duration-75";
	const string ResultLabelClass = "thought-control w-fit place-items-center center rounded px-1";

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		// Null and empty both skip the whole section, including its wrapper div.
		if (ThoughtsAndLinks != null && ThoughtsAndLinks.Count > 0)
		{
			// The integer arguments are fixed render-tree sequence numbers that Blazor uses to
			// diff renders; each must stay constant for its call site, so every loop iteration
			// reuses the same numbers 2 to 14.
			__builder.OpenElement(0, "div");
			__builder.AddAttribute(1, "class", "thoughts-and-links-results flex flex-col pl-1 overflow-x-hidden gap-1");
			foreach (var result in GetPagedThoughtsAndLinks())
			{
				// Links get a localized suffix in parentheses after their display text, while
				// thoughts and other types show the text alone.
				var linkSuffix = result.EntityType == EntityType.Link
					? " (" + Localizer["SearchOutput.Link", 0] + ")"
					: "";

				__builder.OpenElement(2, "div");
				__builder.AddAttribute(3, "keyboard-selectable");
				__builder.AddAttribute(4, "class", "w-full pl-2 pr-1 py-1 leading-tight rounded cursor-pointer hover:bg-vapp-surface-3 transition ease-out duration-75");
				// A foreach loop gives each iteration its own result variable, so each row's click
				// passes that row's own result to the parent callback.
				__builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleResultClickedCallback.InvokeAsync(result)));
				// Suppresses the browser's context menu when the row is right-clicked.
				__builder.AddEventPreventDefaultAttribute(6, "oncontextmenu", true);
				__builder.OpenElement(7, "div");
				__builder.AddAttribute(8, "class", "flex place-items-center relative h-full");
				__builder.OpenElement(9, "div");
				__builder.AddAttribute(10, "id", GetIdStringForResult(result));
				__builder.AddAttribute(11, "class", ResultLabelClass);
				__builder.AddAttribute(12, "style", GetResultStyle());
				__builder.OpenElement(13, "div");
				__builder.AddContent(14, result.DisplayString + linkSuffix);
				__builder.CloseElement();
				__builder.CloseElement();
				__builder.CloseElement();
				__builder.CloseElement();
			}

			// With 250 results, the first render shows 100 items and "(100 of 250 shown)". One
			// click shows 200 of 250. A second click raises the count to 300, so Take yields all
			// 250 items and this check turns false, which hides the button.
			if (ShowMoreThoughtsAndLinksAvailable())
			{
				__builder.OpenElement(15, "div");
				__builder.AddAttribute(16, "keyboard-selectable");
				__builder.AddAttribute(17, "class", ShowMoreButtonClass);
				__builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMoreThoughtsAndLinksAsync));
				__builder.AddMarkupContent(19, "<i class=\"fa-solid fa-plus\"></i>\n\t\t\t\t");
				__builder.OpenElement(20, "div");
				__builder.AddAttribute(21, "class", "flex items-center justify-center gap-1");
				__builder.OpenElement(22, "span");
				__builder.AddContent(23, Localizer["SearchOutput.ShowMore", 0]);
				__builder.CloseElement();
				__builder.AddMarkupContent(24, "\n\t\t\t\t\t");
				__builder.OpenElement(25, "span");
				__builder.AddAttribute(26, "class", "text-vapp-text-secondary text-[80%]");
				__builder.AddContent(27, "(");
				__builder.AddContent(28, ThoughtsAndLinksCurrentCount);
				__builder.AddContent(29, " of ");
				__builder.AddContent(30, ThoughtsAndLinks.Count);
				__builder.AddContent(31, " shown)");
				__builder.CloseElement();
				__builder.CloseElement();
				__builder.CloseElement();
			}
			__builder.CloseElement();
		}

		if (NotesAndAttachments != null && NotesAndAttachments.Count > 0)
		{
			__builder.OpenElement(32, "div");
			__builder.AddAttribute(33, "class", "notes-and-attachments-results flex flex-col pl-1 overflow-x-hidden gap-1");
			foreach (var result in GetPagedNotesAndAttachments())
			{
				// Notes get a sticky-note icon, and any other result type in this list gets the
				// paperclip.
				var iconClass = result.SearchResultType == SearchResultType.Note
					? "fas fa-note-sticky text-xs"
					: "fas fa-paperclip text-xs";

				__builder.OpenElement(34, "div");
				__builder.AddAttribute(35, "keyboard-selectable");
				__builder.AddAttribute(36, "class", "flex place-items-center pl-2");
				// Unlike the thought rows, the click handler sits on the outer row, which holds
				// both the icon and the label.
				__builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleResultClickedCallback.InvokeAsync(result)));
				__builder.AddEventPreventDefaultAttribute(38, "oncontextmenu", true);
				__builder.OpenElement(39, "div");
				__builder.AddAttribute(40, "class", "flex-shrink-0 w-4 text-vapp-text-secondary");
				__builder.OpenElement(41, "i");
				__builder.AddAttribute(42, "class", iconClass);
				__builder.CloseElement();
				__builder.CloseElement();
				__builder.AddMarkupContent(43, "\n\t\t\t\t");
				__builder.OpenElement(44, "div");
				__builder.AddAttribute(45, "class", "search-result w-full px-1 py-1 leading-tight rounded cursor-pointer hover:bg-vapp-surface-3 transition ease-out duration-75");
				__builder.OpenElement(46, "div");
				__builder.AddAttribute(47, "class", "flex place-items-center relative h-full");
				__builder.OpenElement(48, "div");
				__builder.AddAttribute(49, "id", GetIdStringForResult(result));
				__builder.AddAttribute(50, "class", ResultLabelClass);
				__builder.AddAttribute(51, "style", GetResultStyle());
				__builder.OpenElement(52, "div");
				__builder.AddContent(53, result.DisplayString);
				__builder.CloseElement();
				__builder.CloseElement();
				__builder.CloseElement();
				__builder.CloseElement();
				__builder.CloseElement();
			}

			if (ShowMoreNotesAndAttachmentsAvailable())
			{
				__builder.OpenElement(54, "div");
				__builder.AddAttribute(55, "keyboard-selectable");
				__builder.AddAttribute(56, "class", ShowMoreButtonClass);
				__builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMoreNotesAndAttachmentsAsync));
				__builder.AddMarkupContent(58, "<i class=\"fa-solid fa-plus\"></i>\n\t\t\t\t");
				__builder.OpenElement(59, "div");
				__builder.AddAttribute(60, "class", "flex items-center justify-center gap-1");
				__builder.OpenElement(61, "span");
				__builder.AddContent(62, Localizer["SearchOutput.ShowMore", 0]);
				__builder.CloseElement();
				__builder.AddMarkupContent(63, "\n\t\t\t\t\t");
				__builder.OpenElement(64, "span");
				__builder.AddAttribute(65, "class", "text-vapp-text-secondary text-[80%]");
				__builder.AddContent(66, "(");
				__builder.AddContent(67, NotesAndAttachmentsCurrentCount);
				__builder.AddContent(68, " of ");
				__builder.AddContent(69, NotesAndAttachments.Count);
				__builder.AddContent(70, " shown)");
				__builder.CloseElement();
				__builder.CloseElement();
				__builder.CloseElement();
			}
			__builder.CloseElement();
		}
	}

	string GetResultStyle()
	{
		// Text is fully opaque, while the background uses welrelio's fill opacity so labels match
		// thought styling on the map.
		var settings = InteractionContext.BrainSettings;
		// Reads InteractionContext during rendering, so the cascading value must be present
		// whenever either list has results.
		return "color: " + settings.Colors.ThoughtText.ToCssRgba(1d)
			+ "; background-color: " + settings.Colors.ThoughtBackground.ToCssRgba(settings.PlexFillOpacityDecimal) + ";";
	}

	/// <summary>
	/// Runs after every render, not only the first, so rows added by a page load or by new
	/// parameters are passed to the keyboard-selection helper.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements");
	}

	IEnumerable<WelreLio.Core.SearchResult> GetPagedThoughtsAndLinks()
	{
		// Take stops at the end of the list, so a count above the list size returns the whole
		// list.
		return ThoughtsAndLinks?.Take(ThoughtsAndLinksCurrentCount) ?? Enumerable.Empty<WelreLio.Core.SearchResult>();
	}

	IEnumerable<WelreLio.Core.SearchResult> GetPagedNotesAndAttachments()
	{
		return NotesAndAttachments?.Take(NotesAndAttachmentsCurrentCount) ?? Enumerable.Empty<WelreLio.Core.SearchResult>();
	}

	bool ShowMoreThoughtsAndLinksAvailable()
	{
		// The comparison is strictly greater, so the button disappears once the count reaches or
		// passes the list size.
		return ThoughtsAndLinks != null && ThoughtsAndLinks.Count > ThoughtsAndLinksCurrentCount;
	}

	bool ShowMoreNotesAndAttachmentsAvailable()
	{
		return NotesAndAttachments != null && NotesAndAttachments.Count > NotesAndAttachmentsCurrentCount;
	}

	/// <summary>
	/// The handler is wrapped in an EventCallback whose receiver is this component, so
	/// ComponentBase re-renders after the event and the larger page appears. The helper is then
	/// asked to refresh the selectable elements and to reselect the current one, with false as its
	/// argument.
	/// </summary>
	async Task LoadMoreThoughtsAndLinksAsync()
	{
		ThoughtsAndLinksCurrentCount += PageSize;
		await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements");
		await VenusJS.VenusUtilsInvokeVoidAsync("reselectCurrentKeyboardSelectableElement", false);
	}

	/// <summary>
	/// Follows the same sequence as the thoughts-and-links loader but changes only the
	/// notes-and-attachments count.
	/// </summary>
	async Task LoadMoreNotesAndAttachmentsAsync()
	{
		NotesAndAttachmentsCurrentCount += PageSize;
		await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements");
		await VenusJS.VenusUtilsInvokeVoidAsync("reselectCurrentKeyboardSelectableElement", false);
	}

	/// <summary>
	/// Only Thought results get the "tht-" prefix; every other entity type, including those in the
	/// notes-and-attachments list, gets "lnk-".
	/// </summary>
	private string GetIdStringForResult(WelreLio.Core.SearchResult result)
	{
		if (result.EntityType == EntityType.Thought)
		{
			return $"tht-{result.SourceId}";
		}
		
		return $"lnk-{result.SourceId}";
	}
}
