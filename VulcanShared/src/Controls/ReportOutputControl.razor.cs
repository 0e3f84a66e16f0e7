/*
 * Renders the results of a report search as a Blazor component, with a header, a sort menu and two
 * virtualized lists. It subscribes to the DisplaySearchResults event of whichever
 * ReportSearchInput it is given, copies each event's state into fields, and rebuilds the lists
 * only when something differs. Thoughts and links render directly from each result's Source. Notes
 * and attachments first resolve their owning thought or link through BrainContext, and those
 * lookups are cached per result until the next rebuild. Choosing a sort order re-sorts both lists
 * and reports the choice to the parent, and Dispose detaches the event handler.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls;
using Venus.Model;

namespace VulcanShared.Controls;

public class ReportOutputControl : VenusComponentBase, IDisposable
{
	private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.ReportOutputControl");

	[CascadingParameter]
	public IInteractionContext InteractionContext { get; set; }

	[Parameter]
	public ReportSearchInput? ReportSearchInput { get; set; }

	[Parameter]
	public bool HideQueryText { get; set; }

	[Parameter]
	public EventCallback OnLoadMore { get; set; }

	[Parameter]
	public EventCallback<ReportSortOrder> OnSortOrderChanged { get; set; }

	/// <summary>
	/// Holds the input instance the handler is currently attached to, so OnParametersSet can detect
	/// a new instance and Dispose can detach from the right one.
	/// </summary>
	private ReportSearchInput? _previousReportSearchInput;
	private string? _displayQueryText;
	private string? _searchQueryText;
	private List<WelreLio.Core.SearchResult>? _searchResults; // null if no search has been done yet
	private bool _canLoadMore;
	private int _currentSearchResultNavIndex;
	private bool _isSearchingCurrentBrain;
	private bool _isGettingAllInBrain;
	private Thought? homeThought;
	private ReportSortOrder _sortOrder = ReportSortOrder.Name;
	/// <summary>
	/// Derived from _searchResults by RebuildDisplayLists and never edited in place, so they stay
	/// in step with the last stored result set.
	/// </summary>
	private List<WelreLio.Core.SearchResult> _thoughtsAndLinks = new();
	private List<WelreLio.Core.SearchResult> _notesAndAttachments = new();
	/// <summary>
	/// One lookup task per note or attachment result, started the first time its row renders. The
	/// whole map is replaced on every rebuild, so tasks from an earlier result set are dropped.
	/// </summary>
	private Dictionary<WelreLio.Core.SearchResult, Task<IAttachmentSource?>> _sourceLookups = new();
	/// <summary>
	/// Passed to Virtualize as the estimated row height in pixels; the overscan count sets how many
	/// extra rows render beyond the visible area.
	/// </summary>
	private static readonly int VirtualizeItemSize = 50;
	private static readonly int VirtualizeOverScanCount = 10;

	/// <summary>
	/// Built anew on each read, so IsSelected always reflects the current _sortOrder when the
	/// dropdown renders.
	/// </summary>
	private IEnumerable<SelectDropDownControl.SelectOption<object>> SortOptions => new[]
	{
		new SelectDropDownControl.SelectOption<object>(
			SortOrderLabel(ReportSortOrder.Name), ReportSortOrder.Name)
			{ IsSelected = _sortOrder == ReportSortOrder.Name },
		new SelectDropDownControl.SelectOption<object>(
			SortOrderLabel(ReportSortOrder.ModificationDate), ReportSortOrder.ModificationDate)
			{ IsSelected = _sortOrder == ReportSortOrder.ModificationDate },
	};

	public List<WelreLio.Core.SearchResult>? SearchResults => _searchResults;

	[Inject]
	private ILocalizer Localizer { get; set; }

	private BrainContext BrainContext => InteractionContext.BrainContext;

	private bool IsSearching => _isSearchingCurrentBrain || _isGettingAllInBrain;

	private string DefaultLinkColorStyle => InteractionContext.BrainSettings.Colors.LinkNormal.ToCssRgba(1);

	/// <summary>
	/// The results block and the spinner are independent. During a first search, while
	/// _searchResults is still null, only the spinner shows; during later searches both appear. The
	/// sequence numbers are fixed per source position and are what Blazor's diffing matches on.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		if (_searchResults != null)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "p-2 flex items-center gap-2");
			builder.OpenElement(2, "span");
			builder.AddContent(3, ResultsTitle);
			builder.CloseElement();
			// Load More is offered only once no search is running and the last event reported that
			// more results exist.
			if (!IsSearching && _canLoadMore)
			{
				builder.OpenComponent<CompactButton>(4);
				builder.AddComponentParameter(5, "Label", Localizer["Report.LoadMore"]);
				builder.AddComponentParameter(6, "ShowLabel", true);
				builder.AddComponentParameter(7, "FAIcon", "circle-plus");
				builder.AddComponentParameter(8, "ShowOutline", true);
				builder.AddComponentParameter(9, "XPadding", 2.0);
				builder.AddComponentParameter(10, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
				builder.AddComponentParameter(11, "OnClickCallback", EventCallback.Factory.Create(this, OnLoadMore));
				builder.CloseComponent();
			}
			builder.AddMarkupContent(12, "<div class=\"flex-1\"></div>");
			// The sort menu is hidden when the search returned nothing at all.
			if (_searchResults.Count > 0)
			{
				builder.OpenComponent<SelectDropDownControl>(13);
				builder.AddComponentParameter(14, "UseCompactButton", true);
				builder.AddComponentParameter(15, "FAIcon", "arrow-down-short-wide");
				builder.AddComponentParameter(16, "Label", SortOrderLabel(_sortOrder));
				builder.AddComponentParameter(17, "MinWidth", "10rem");
				builder.AddComponentParameter(18, "ButtonAnchorPoint", AnchorPoint.Right);
				builder.AddComponentParameter(19, "MenuAnchorPoint", AnchorPoint.BottomLeft);
				builder.AddComponentParameter(20, "Options", SortOptions);
				builder.AddComponentParameter(21, "OnValueSelectedAsync", new Func<object, Task>(HandleSortOrderSelectedAsync));
				builder.CloseComponent();
			}
			builder.CloseElement();
			builder.OpenElement(22, "div");
			builder.AddAttribute(23, "class", "flex-1 min-h-0 flex flex-col");
			if (_searchResults.Count > 0)
			{
				builder.OpenElement(24, "div");
				builder.AddAttribute(25, "id", "this-brain-results");
				builder.AddAttribute(26, "class", "h-full overflow-y-auto bg-vapp-surface-3 text-vapp-text-primary border border-vapp-border rounded-lg mb-2 p-2");
				// Reached when there are results but all of them were filtered out, for example
				// because every one came from another brain.
				if (_notesAndAttachments.Count == 0 && _thoughtsAndLinks.Count == 0)
				{
					builder.OpenElement(27, "div");
					builder.AddAttribute(28, "class", "h3 mt-2");
					builder.AddContent(29, Localizer["SearchOutput.NoResultsFound"]);
					builder.CloseElement();
				}
				if (_thoughtsAndLinks.Count > 0)
				{
					builder.OpenElement(30, "div");
					builder.AddAttribute(31, "class", "h3 text-base md:text-lg text-vapp-text-primary flex flex-grow place-items-center py-1 md:py-2");
					builder.AddContent(32, Localizer["SearchOutput.ThoughtsAndLinks"]);
					builder.CloseElement();
					builder.OpenComponent<Virtualize<WelreLio.Core.SearchResult>>(33);
					builder.AddComponentParameter(34, "Items", _thoughtsAndLinks);
					builder.AddComponentParameter(35, "ItemSize", (float)VirtualizeItemSize);
					builder.AddComponentParameter(36, "OverscanCount", VirtualizeOverScanCount);
					builder.AddComponentParameter(37, "ChildContent", new RenderFragment<WelreLio.Core.SearchResult>(result => itemBuilder =>
					{
						// A result whose Source is neither a Thought nor a Link renders an empty
						// row. Inheritance is applied to the thought on every render of the row.
						if (result.Source is Thought thought)
						{
							BrainContext.BrainGraph.ThoughtTypeTree.ApplyInheritance(thought);
							itemBuilder.OpenElement(38, "div");
							itemBuilder.AddAttribute(39, "keyboard-selectable");
							itemBuilder.AddAttribute(40, "class", "px-1 flex-grow");
							itemBuilder.OpenComponent<ThoughtControl>(41);
							itemBuilder.AddComponentParameter(42, "Thought", thought);
							itemBuilder.AddComponentParameter(43, "AddPadding", true);
							itemBuilder.AddComponentParameter(44, "OnClickCallback", EventCallback.Factory.Create<Thought>(this, new Func<Thought, Task>(HandleThoughtClickedAsync)));
							itemBuilder.CloseComponent();
							itemBuilder.CloseElement();
						}
						else if (result.Source is Link link)
						{
							itemBuilder.OpenElement(45, "div");
							itemBuilder.AddAttribute(46, "keyboard-selectable");
							itemBuilder.AddAttribute(47, "class", "px-1 flex-grow");
							itemBuilder.OpenComponent<LinkControl>(48);
							itemBuilder.AddComponentParameter(49, "Link", link);
							itemBuilder.AddComponentParameter(50, "DefaultLinkColorStyle", DefaultLinkColorStyle);
							itemBuilder.AddComponentParameter(51, "ShowThoughtNames", true);
							itemBuilder.AddComponentParameter(52, "OnLinkClickedCallback", EventCallback.Factory.Create<LinkControl.LinkClickedEventArgs>(this, new Func<LinkControl.LinkClickedEventArgs, Task>(HandleLinkClickedAsync)));
							itemBuilder.CloseComponent();
							itemBuilder.CloseElement();
						}
					}));
					builder.CloseComponent();
				}
				if (_notesAndAttachments.Count > 0)
				{
					builder.OpenElement(53, "div");
					builder.AddAttribute(54, "class", "h3 text-base md:text-lg text-vapp-text-primary flex flex-grow place-items-center py-1 md:py-2");
					builder.AddContent(55, Localizer["SearchOutput.NotesAndAttachments"]);
					builder.CloseElement();
					builder.AddMarkupContent(56, "\n\t\t\t\t\t");
					builder.OpenComponent<Virtualize<WelreLio.Core.SearchResult>>(57);
					builder.AddComponentParameter(58, "Items", _notesAndAttachments);
					builder.AddComponentParameter(59, "ItemSize", (float)VirtualizeItemSize);
					builder.AddComponentParameter(60, "OverscanCount", VirtualizeOverScanCount);
					builder.AddComponentParameter(61, "ChildContent", new RenderFragment<WelreLio.Core.SearchResult>(result => itemBuilder =>
					{
						Thought? sourceThought = null;
						Link? sourceLink = null;
						// Caching the task means re-renders reuse the same lookup instead of
						// starting a new fetch each time the row is drawn.
						if (!_sourceLookups.TryGetValue(result, out var lookup))
						{
							lookup = ResolveSourceAsync(result);
							_sourceLookups[result] = lookup;
						}
						// Until the lookup finishes, the row renders empty. ResolveSourceAsync
						// queues a re-render when it completes, and that pass reads the result. A
						// faulted lookup stays cached, so its row stays empty.
						if (!lookup.IsCompletedSuccessfully)
						{
							return;
						}
						sourceThought = lookup.Result as Thought;
						sourceLink = lookup.Result as Link;

						// A null result means the source type was neither Thought nor Link, or the
						// fetch found nothing. The warning is logged again on every re-render of
						// that row.
						if (sourceThought == null && sourceLink == null)
						{
							logger.Warn(LogMessage.Create($"Attachment with no source found in search results. Skipping result {result.Name} with Source Id: {result.SourceId}"), 70);
							return;
						}

						// Notes show a sticky-note icon and only their source. Attachments show a
						// paperclip and also their own name after the source.
						var isNote = result.SearchResultType == SearchResultType.Note;
						var iconClass = isNote ? "fas fa-note-sticky text-xs" : "fas fa-paperclip text-xs";
						itemBuilder.OpenElement(62, "div");
						itemBuilder.AddAttribute(63, "class", "flex place-items-center");
						itemBuilder.OpenElement(64, "div");
						itemBuilder.AddAttribute(65, "class", "flex-shrink-0 w-4");
						itemBuilder.OpenElement(66, "i");
						itemBuilder.AddAttribute(67, "class", iconClass);
						itemBuilder.CloseElement();
						itemBuilder.CloseElement();
						if (sourceThought != null)
						{
							BrainContext.BrainGraph.ThoughtTypeTree.ApplyInheritance(sourceThought);
							itemBuilder.OpenElement(68, "div");
							itemBuilder.AddAttribute(69, "keyboard-selectable");
							itemBuilder.AddAttribute(70, "class", "px-1 flex-grow");
							itemBuilder.OpenComponent<ThoughtControl>(71);
							itemBuilder.AddComponentParameter(72, "Thought", sourceThought);
							itemBuilder.AddComponentParameter(73, "AddPadding", true);
							itemBuilder.AddComponentParameter(74, "OnClickCallback", EventCallback.Factory.Create<Thought>(this, new Func<Thought, Task>(HandleThoughtClickedAsync)));
							itemBuilder.CloseComponent();
							itemBuilder.CloseElement();
						}
						else
						{
							itemBuilder.OpenElement(75, "div");
							itemBuilder.AddAttribute(76, "keyboard-selectable");
							itemBuilder.AddAttribute(77, "class", "px-1 flex-grow");
							itemBuilder.OpenComponent<LinkControl>(78);
							itemBuilder.AddComponentParameter(79, "Link", sourceLink);
							itemBuilder.AddComponentParameter(80, "DefaultLinkColorStyle", DefaultLinkColorStyle);
							itemBuilder.AddComponentParameter(81, "ShowThoughtNames", true);
							itemBuilder.AddComponentParameter(82, "OnLinkClickedCallback", EventCallback.Factory.Create<LinkControl.LinkClickedEventArgs>(this, new Func<LinkControl.LinkClickedEventArgs, Task>(HandleLinkClickedAsync)));
							itemBuilder.CloseComponent();
							itemBuilder.CloseElement();
						}
						if (!isNote)
						{
							itemBuilder.OpenElement(83, "div");
							itemBuilder.AddAttribute(84, "class", "pl-1");
							itemBuilder.AddContent(85, result.Name);
							itemBuilder.CloseElement();
						}
						itemBuilder.CloseElement();
					}));
					builder.CloseComponent();
				}
				builder.CloseElement();
			}
			builder.CloseElement();
		}
		if (IsSearching)
		{
			// When both flags are set, the message for getting everything in the brain takes
			// precedence over the generic searching message.
			var spinnerText = _isGettingAllInBrain ? Localizer["SearchOutput.GettingAllInBrain"] : Localizer["SearchOutput.Searching"];
			builder.OpenElement(86, "div");
			builder.AddAttribute(87, "class", "pl-5 flex flex-row items-center gap-2");
			builder.OpenComponent<Spinner>(88);
			builder.CloseComponent();
			builder.AddMarkupContent(89, "\n\t\t");
			builder.OpenElement(90, "div");
			builder.AddAttribute(91, "class", "animate-pulse");
			builder.AddContent(92, spinnerText);
			builder.CloseElement();
			builder.CloseElement();
		}
	}

	/// <summary>
	/// The comparison is by reference, so passing the same input again does not attach a second
	/// handler.
	/// </summary>
	protected override void OnParametersSet()
	{
		base.OnParametersSet();

		// Unsubscribe from old ReportSearchInput and subscribe to new one
		if (ReportSearchInput != _previousReportSearchInput)
		{
			if (_previousReportSearchInput != null)
			{
				_previousReportSearchInput.DisplaySearchResults -= HandleDisplaySearchResults;
			}

			if (ReportSearchInput != null)
			{
				ReportSearchInput.DisplaySearchResults += HandleDisplaySearchResults;
			}

			_previousReportSearchInput = ReportSearchInput;
		}
	}

	/// <summary>
	/// The resource key is built from parts. For example, 1 result while searching with no query
	/// shown gives "SearchOutput.ResultFoundSoFar", and 0 results after searching with a query
	/// gives "SearchOutput.ResultFoundWithQueryPlural". It is only read from BuildRenderTree inside
	/// the non-null check, which is why the null-forgiving operator is used.
	/// </summary>
	private string ResultsTitle
	{
		get
		{
			if (!string.IsNullOrEmpty(_displayQueryText) && !HideQueryText)
			{
				// The count is formatted with "N0", so 1234 shows group separators for the current
				// culture.
				return Localizer.Format("SearchOutput.ResultFoundWithQuery" + (IsSearching ? "SoFar" : "") + (_searchResults!.Count == 1 ? "" : "Plural"), _searchResults.Count.ToString("N0"), _displayQueryText);
			}
			else
			{
				return Localizer.Format("SearchOutput.ResultFound" + (IsSearching ? "SoFar" : "") + (_searchResults!.Count == 1 ? "" : "Plural"), _searchResults.Count.ToString("N0"));
			}
		}
	}

	private void Update()
	{
		StateHasChanged();
	}

	/// <summary>
	/// Calls StateHasChanged directly rather than through InvokeAsync, unlike the event handler.
	/// </summary>
	public void UpdateDisplayQueryText(string displayQueryText)
	{
		_displayQueryText = displayQueryText;
		Update();
	}

	/// <summary>
	/// The thought is wrapped in a one-item list because SearchResultClickedAsync takes a list of
	/// attachment sources.
	/// </summary>
	private async Task HandleThoughtClickedAsync(Thought thought)
	{
		// Always let ReportSearchInput handle navigation and history.
		if (ReportSearchInput != null)
		{
			await ReportSearchInput.SearchResultClickedAsync(new List<IAttachmentSource> { thought }, false, false);
		}
	}

	/// <summary>
	/// Fetches the link by id from BrainContext before handing it over; this fetch runs even when
	/// no ReportSearchInput is set.
	/// </summary>
	private async Task HandleLinkClickedAsync(LinkControl.LinkClickedEventArgs args)
	{
		var linkId = args.LinkId;
		var linkResponse = await BrainContext.GetLinkAsync(linkId, true);
		var link = linkResponse.Link;

		// Always let ReportSearchInput handle navigation and history.
		if (ReportSearchInput != null)
		{
			await ReportSearchInput.SearchResultClickedAsync(new List<IAttachmentSource> { link! }, false, false);
		}
	}

	/// <summary>
	/// Public so it can be attached to the input's event. It may run off the renderer's context,
	/// which is why re-rendering goes through InvokeAsync. Changes are checked in tiers: modified
	/// ids or removals first, then the scalar fields, then the result list itself.
	/// </summary>
	public void HandleDisplaySearchResults(object? sender, DisplaySearchResultsEventArgs e)
	{
		// A null ModifiedSourceIds makes the lifted comparison false, so it counts as no
		// modification.
		var hasDataChanged = e.ModifiedSourceIds?.Count > 0 || e.ItemsRemoved;
		var displayQueryText = e.DisplayQueryText;
		var searchQueryText = e.SearchQueryText;
		var searchResults = e.SearchResults;
		var isSearchingCurrentBrain = e.IsSearchingCurrentBrain;
		var isGettingAllInBrain = e.IsGettingAllInBrain;

		// A change in the searching flags counts as a change. That is how the final event of a
		// search triggers a rebuild that sorts the results.
		if (!hasDataChanged)
		{
			if (_displayQueryText != displayQueryText ||
				_searchQueryText != searchQueryText ||
				_isSearchingCurrentBrain != isSearchingCurrentBrain ||
				_isGettingAllInBrain != isGettingAllInBrain ||
				_canLoadMore != e.CanLoadMore)
			{
				hasDataChanged = true;
			}
		}

		if (!hasDataChanged)
		{
			// Check for searchResults changes.
			if (!(_searchResults == null && searchResults == null))
			{
				if (_searchResults != null && searchResults != null)
				{
					if (!System.Linq.Enumerable.SequenceEqual(_searchResults, searchResults))
					{
						hasDataChanged = true;
					}
				}
				else
				{
					hasDataChanged = true;
				}
			}
		}

		// Store values
		_displayQueryText = displayQueryText;
		_searchQueryText = searchQueryText;
		_searchResults = searchResults;
		_isSearchingCurrentBrain = isSearchingCurrentBrain;
		_isGettingAllInBrain = isGettingAllInBrain;
		_canLoadMore = e.CanLoadMore;

		if (hasDataChanged)
		{
			// Rebuilding before the render is queued means the render sees lists that match the
			// stored results; the InvokeAsync task is not awaited.
			RebuildDisplayLists();
			// Re-render
			_ = InvokeAsync(Update);
		}
	}

	/// <summary>
	/// Thoughts are fetched with false and links with true as the second argument; any other source
	/// type yields null. A re-render is queued so the waiting row can draw its resolved source.
	/// </summary>
	private async Task<IAttachmentSource?> ResolveSourceAsync(WelreLio.Core.SearchResult result)
	{
		IAttachmentSource? source = null;
		if (result.SourceType == WelreLio.Core.Model.Attachment.EntityType.Thought)
		{
			source = (await BrainContext.GetThoughtAsync(result.SourceId, false)).Thought;
		}
		else if (result.SourceType == WelreLio.Core.Model.Attachment.EntityType.Link)
		{
			source = (await BrainContext.GetLinkAsync(result.SourceId, true)).Link;
		}
		_ = InvokeAsync(StateHasChanged);
		return source;
	}

	/// <summary>
	/// Results from other brains go into neither list. Thoughts and links are selected by
	/// EntityType, and notes and attachments by SearchResultType.
	/// </summary>
	private void RebuildDisplayLists()
	{
		_sourceLookups = new();
		if (_searchResults == null)
		{
			_thoughtsAndLinks = new();
			_notesAndAttachments = new();
			return;
		}
		var tl = _searchResults.FindAll(r => !r.IsFromOtherBrain && (r.EntityType == EntityType.Thought || r.EntityType == EntityType.Link));
		var na = _searchResults.FindAll(r => (r.SearchResultType == SearchResultType.Attachment || r.SearchResultType == SearchResultType.Note) && !r.IsFromOtherBrain);
		// Sorting is skipped while a search is running, so partial results keep their arrival
		// order until an event arrives with searching finished.
		if (!IsSearching)
		{
			SortResults(tl);
			SortResults(na);
		}
		_thoughtsAndLinks = tl;
		_notesAndAttachments = na;
	}

	/// <summary>
	/// Modification date sorts newest first, because b is compared to a. Name order is ascending
	/// using NumberCompareString on GetSortName.
	/// </summary>
	private void SortResults(List<WelreLio.Core.SearchResult> results)
	{
		if (_sortOrder == ReportSortOrder.ModificationDate)
		{
			results.Sort((a, b) => GetModificationDateTime(b).CompareTo(GetModificationDateTime(a)));
		}
		else
		{
			results.Sort((a, b) => WelreLio.Sys.Utils.NumberCompareString(GetSortName(a), GetSortName(b)));
		}
	}

	/// <summary>
	/// Thoughts and links use their cleaned-up name. Otherwise the source's search-sort name is
	/// used, then the result name, then an empty string, so the comparer never receives null.
	/// </summary>
	private static string GetSortName(WelreLio.Core.SearchResult result)
	{
		var source = result.Source;
		return source switch
		{
			Thought t => t.CleanedUpName,
			Link l => l.CleanedUpName,
			_ => result.Source?.NameForSearchSort ?? result.Name ?? ""
		};
	}

	/// <summary>
	/// Thoughts prefer DisplayModificationDateTime when it is set. Results with any other source
	/// get DateTime.MinValue, which puts them last in newest-first order.
	/// </summary>
	private static DateTime GetModificationDateTime(WelreLio.Core.SearchResult result)
	{
		var source = result.Source;
		return source switch
		{
			Thought t => t.DisplayModificationDateTime ?? t.ModificationDateTime,
			Link l => l.ModificationDateTime,
			_ => DateTime.MinValue
		};
	}

	private string SortOrderLabel(ReportSortOrder order) =>
		order == ReportSortOrder.ModificationDate ? Localizer["Report.SortByModified"] : Localizer["Report.SortByName"];

	/// <summary>
	/// Values that are not a ReportSortOrder are ignored, as is re-selecting the current order. The
	/// lists are re-sorted and a render is requested before the parent is notified.
	/// </summary>
	private async Task HandleSortOrderSelectedAsync(object value)
	{
		if (value is not ReportSortOrder newOrder || newOrder == _sortOrder)
			return;

		_sortOrder = newOrder;
		RebuildDisplayLists();
		StateHasChanged();
		await OnSortOrderChanged.InvokeAsync(_sortOrder);
	}

	/// <summary>
	/// Detaches from the last input that was subscribed, so that input no longer holds a reference
	/// to this component through the handler.
	/// </summary>
	public void Dispose()
	{
		// Unsubscribe from events to prevent memory leaks
		if (_previousReportSearchInput != null)
		{
			_previousReportSearchInput.DisplaySearchResults -= HandleDisplaySearchResults;
		}
	}
}
