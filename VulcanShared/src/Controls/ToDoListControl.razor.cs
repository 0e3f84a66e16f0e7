/*
 * Shows the to-do items found in the current brain's notes as a filterable list and writes
 * checkbox changes back into the note markdown. The state object for the current brain context
 * supplies the list HTML and per-line data. Each time it raises ListUpdated, or a filter or expand
 * state changes, that HTML is reworked with collapse arrows and hidden sublists and cached for
 * both rendering and printing. Browser script, set up after each render through a .NET object
 * reference, calls back to toggle a checkbox or collapse a section. Filter choices run a search
 * whose thought ids narrow the list, and a newer search cancels an older one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using WelreLio.Client.ToDoList;
using Keza.View;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Model;
using VulcanShared.Control;
using VulcanShared.Controls.Menus;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using MenuItem = Venus.Controls.Menu.MenuItem;
using VulcanShared.Services;
using VulcanShared.Model;
using Ixlerio.View;
using static WelreLio.Core.Model.Attachment;
using EntityType = WelreLio.Core.Model.Attachment.EntityType;

namespace VulcanShared.Controls;

/// <summary>
/// Blazor component built by hand in BuildRenderTree; it subscribes to state and session events in
/// Initialize and must be disposed to release them.
/// </summary>
public class ToDoListControl : VenusComponentBase, IDisposable
{
	private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.Dialogs.ToDoListControl");
	/// <summary>
	/// Obtained once in Initialize for the interaction's brain context; every list, sort and expand
	/// operation goes through it.
	/// </summary>
	private WelreLio.Client.ToDoList.ToDoListState ToDoListState;
	/// <summary>
	/// Latest snapshot from the state, already narrowed by _filteredThoughtIds; LineIdsSnapshot and
	/// LineInfos are indexed alike, so a position found in one is read from the other.
	/// </summary>
	private WelreLio.Client.ToDoList.ToDoListInteractionData InteractionData;
	/// <summary>
	/// Latches to true the first time any pending or done item arrives and is never reset, which
	/// switches the loading display from the centred spinner to the inline "loading more" text.
	/// </summary>
	private bool _hasInitialContent = false;
	private string _cssHeader;
	private Theme _theme;
	/// <summary>
	/// Remembers the last theme applied so OnParametersSet rebuilds the CSS only when a different
	/// theme object is passed in.
	/// </summary>
	private Theme _lastContentAreaTheme;
	/// <summary>
	/// Handed to the script on every render so it can call the JSInvokable methods; disposed in
	/// Dispose.
	/// </summary>
	private DotNetObjectReference<ToDoListControl> _objRef;
	/// <summary>
	/// Set by Dispose so a render that finishes afterwards does not re-initialise the script.
	/// </summary>
	private bool _isDisposed;

	// Toolbar filtering controls
	private ActiveFilterControl _activeFilterControl;
	private SearchFilterPrefixMenu _searchFilterPrefixMenu;

	// Filtering search
	private static readonly HashSet<SearchFilterPrefix> _allowedFilters = new HashSet<SearchFilterPrefix>
	{
		SearchFilterPrefix.Type,
		SearchFilterPrefix.Link,
		SearchFilterPrefix.Tag,
		SearchFilterPrefix.Created,
		SearchFilterPrefix.Modified,
		SearchFilterPrefix.ForgottenDate
	};
	/// <summary>
	/// Created lazily on the first filter search, because its callbacks read from
	/// _activeFilterControl, which only exists after the first render.
	/// </summary>
	private SearchQueryConverter _queryConverter;
	private HashSet<Guid> _filteredThoughtIds; // null = no filter active, show all
	/// <summary>
	/// Belongs to the newest filter search; starting another search or clearing the filters cancels
	/// it, so the older search discards its results.
	/// </summary>
	private CancellationTokenSource _filterSearchCts;
	private bool _isFilterSearching = false;

	// Actions menu
	private MenuControl _actionsMenuControl;
	private List<MenuItem> _actionsMenuItems = new List<MenuItem>();

	// Cached rendered HTML for printing (includes toggle buttons and render states)
	private string _toDoListHtml = "";

	[CascadingParameter]
	public IInteractionContext InteractionContext { get; set; }

	[Inject]
	private BackendPlatformInfo BackendPlatformInfo { get; set; }
	[Inject]
	private IDekuBridge DekuBridge { get; set; }
	[Inject]
	private ISearcher Searcher { get; set; }
	[Inject]
	private ToDoListStateManager ToDoListStateManager { get; set; }
	[Inject]
	private VulcanJS VulcanJS { get; set; }
	[Inject]
	private VenusSession VenusSession { get; set; }
	[Inject]
	private ILocalizer Localizer { get; set; }

	[Parameter]
	public Theme ContentAreaTheme { get; set; }

	[Parameter]
	public bool IsInsideDialog { get; set; }

	private string MaxHeightClasses => "";

	/// <summary>
	/// Inside a dialog the dialog frame already gives the edges, so the left and top borders are
	/// drawn only when standalone.
	/// </summary>
	private string BorderClasses => IsInsideDialog ? "" : "border-l border-t border-vusr-border";

	private string PaddingStyle => VenusSession.IsMobileUser ? "padding: 0.5rem 0.5rem 0.5rem 1.5rem;" : "padding: 0.5rem 0.5rem 0.5rem 0.5rem;"; // use ltr direction padding because we don't want the indentations on the right

	/// <summary>
	/// Sequence numbers are fixed per call site so Blazor can diff renders; the disabled branch
	/// reuses 1 to 8 and then returns, so its numbers never mix with the full layout's.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// The theme style block goes first, so its rules apply to the list below and to the
		// disabled message.
		builder.AddContent(0, new MarkupString(_cssHeader));

		// When notes-based to-do lists are turned off in welrelio settings, only this message is
		// shown. No filter control, toolbar or list is built, and nothing below runs in this
		// render.
		if (InteractionContext.BrainSettings.DisableToDoList)
		{
			builder.OpenElement(1, "div");
			builder.AddAttribute(2, "id", "todo-list-container");
			builder.AddAttribute(3, "class", $"todo-list relative h-full min-h-[200px] select-text {MaxHeightClasses} {BorderClasses} focus-visible:outline-none break-words overflow-y-auto overscroll-contain");
			builder.AddAttribute(4, "spellcheck", "false");
			builder.AddAttribute(5, "style", PaddingStyle);
			builder.OpenElement(6, "div");
			builder.AddAttribute(7, "class", "pt-8 text-vapp-text-warning");
			builder.AddContent(8, Localizer["ToDoList.Disabled"]);
			builder.CloseElement();
			builder.CloseElement();
			return;
		}

		// The filter control is built even before any list data exists; its reference capture is
		// what later renders read to show active filters and run searches.
		builder.OpenComponent<ActiveFilterControl>(9);
		builder.AddComponentParameter(10, "OnQueryModelChanged", EventCallback.Factory.Create<(string, string)?>(this, HandleFilterModelChanged));
		builder.AddComponentParameter(11, "AllowedFilters", _allowedFilters);
		builder.AddComponentReferenceCapture(12, value => _activeFilterControl = (ActiveFilterControl)value);
		builder.CloseComponent();

		// The large spinner only appears while nothing has loaded yet; after that, progress shows
		// as the smaller toolbar text.
		if (ToDoListState.IsToDoListQueryInProgress && !_hasInitialContent)
		{
			builder.AddMarkupContent(13, "<div class=\"spin-pulse absolute top-[50%] left-[calc(50%-40px)] border-4 rounded-[50%] w-[80px] h-[80px] mx-auto border-vapp-border border-t-vapp-accent-primary pointer-events-none z-10\"></div>");
		}

		// InteractionData is filled by HandleListUpdated in Initialize, so this guards only
		// against an early render before that.
		if (InteractionData is null)
			return;

		builder.OpenElement(14, "div");
		builder.AddAttribute(15, "class", $"flex flex-col h-full overflow-hidden {MaxHeightClasses} {BorderClasses}");

		if (ToDoListState.IsIndexing)
		{
			builder.OpenElement(16, "div");
			builder.AddAttribute(17, "class", "py-2 text-center text-[80%] text-balance text-vapp-accent-warning");
			builder.AddContent(18, Localizer["ToDoList.IndexingInProgress"]);
			builder.CloseElement();
		}

		// Toolbar
		builder.OpenElement(19, "div");
		builder.AddAttribute(20, "class", $"w-full p-2 {(IsInsideDialog ? "pt-0" : "")} border-b border-vusr-border");
		builder.AddAttribute(21, "style", IsInsideDialog ? "margin-top: -8px;" : "");

		builder.OpenElement(22, "div");
		builder.AddAttribute(23, "class", "flex items-center gap-2");

		builder.OpenElement(24, "span");
		builder.AddAttribute(25, "class", $"text-sm {(IsInsideDialog ? "font-bold" : "")}");
		// While filtered, the total shown is the state's overall pending count. Without a filter
		// it is pending plus done, e.g. 3 pending and 5 done reads as 3 of 8.
		if (InteractionData.IsFiltered)
		{
			builder.AddContent(26, Localizer.Format("ToDoList.FilteredPendingOfTotal", (object)InteractionData.PendingCount, InteractionData.TotalPendingCount));
		}
		else
		{
			builder.AddContent(27, Localizer.Format("ToDoList.PendingOfTotal", (object)InteractionData.PendingCount, InteractionData.PendingCount + InteractionData.DoneCount));
		}
		builder.CloseElement();

		if (ToDoListState.IsToDoListQueryInProgress && _hasInitialContent)
		{
			builder.AddMarkupContent(28, "<span class=\"text-sm opacity-70\">(loading more...)</span>");
		}

		builder.AddMarkupContent(29, "<div class=\"flex-1\"></div>");

		// Both fragments are built on each render, so the menu list always picks up the current
		// _actionsMenuItems after BuildActionsMenu replaces it.
		RenderFragment actionsButtonFragment = buttonBuilder =>
		{
			buttonBuilder.OpenComponent<CompactButton>(34);
			buttonBuilder.AddComponentParameter(35, "FAIcon", "bars");
			buttonBuilder.AddComponentParameter(36, "IsMenuButton", true);
			buttonBuilder.AddComponentParameter(37, "ShowOutline", false);
			buttonBuilder.AddComponentParameter(38, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
			buttonBuilder.AddComponentParameter(39, "Class", "inherit-text-color");
			buttonBuilder.CloseComponent();
		};

		RenderFragment actionsMenuFragment = menuBuilder =>
		{
			menuBuilder.OpenComponent<MenuListControl>(41);
			menuBuilder.AddComponentParameter(42, "MenuItems", _actionsMenuItems);
			menuBuilder.AddComponentParameter(43, "Width", "10rem");
			menuBuilder.CloseComponent();
		};

		builder.OpenComponent<MenuControl>(30);
		builder.AddComponentParameter(31, "ButtonAnchorPoint", AnchorPoint.BottomRight);
		builder.AddComponentParameter(32, "MenuAnchorPoint", AnchorPoint.TopRight);
		builder.AddComponentParameter(33, "ButtonFragment", actionsButtonFragment);
		builder.AddComponentParameter(40, "MenuFragment", actionsMenuFragment);
		builder.AddComponentReferenceCapture(44, value => _actionsMenuControl = (MenuControl)value);
		builder.CloseComponent();

		builder.CloseElement();

		// Filter row
		builder.OpenElement(46, "div");
		builder.AddAttribute(47, "class", "pt-2 flex items-center gap-4");

		builder.OpenElement(48, "div");
		builder.AddAttribute(49, "class", "flex-1 min-w-0");
		builder.OpenComponent<SearchFilterPrefixMenu>(50);
		builder.AddComponentParameter(51, "HandleFilterPrefixClickedCallback", EventCallback.Factory.Create<string>(this, HandleFilterPrefixClickedAsync));
		builder.AddComponentParameter(52, "ShowIconsOnly", false);
		builder.AddComponentParameter(53, "IsCompactView", true);
		builder.AddComponentParameter(54, "AllowedFilters", _allowedFilters);
		builder.AddComponentParameter(55, "TransparentBackground", true);
		builder.AddComponentReferenceCapture(56, value => _searchFilterPrefixMenu = (SearchFilterPrefixMenu)value);
		builder.CloseComponent();
		builder.CloseElement();

		builder.OpenComponent<CompactButton>(58);
		builder.AddComponentParameter(59, "FAIcon", "rotate");
		builder.AddComponentParameter(60, "ShowOutline", false);
		builder.AddComponentParameter(61, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
		builder.AddComponentParameter(62, "Class", "inherit-text-color");
		builder.AddComponentParameter(63, "OnClickCallback", EventCallback.Factory.Create(this, HandleRefreshClicked));
		builder.CloseComponent();

		builder.CloseElement();

		// On the first render _activeFilterControl is still null because reference capture happens
		// after rendering, so the chips row appears only from a later render once filters exist.
		if (_activeFilterControl?.SearchQueryModel is not null && _activeFilterControl.SearchQueryModel.Any())
		{
			builder.OpenComponent<ActiveFiltersDisplay>(64);
			builder.AddComponentParameter(65, "SearchQueryModel", _activeFilterControl.SearchQueryModel);
			builder.AddComponentParameter(66, "GetFilterRenderFragmentForPrefix", new Func<SearchFilterPrefix, string, RenderFragment>(_activeFilterControl.GetFilterRenderFragmentForPrefix));
			builder.AddComponentParameter(67, "OnSetCurrentFilterPrefix", new Action<string>(prefix => _activeFilterControl.SetCurrentFilterPrefix(prefix)));
			builder.AddComponentParameter(68, "OnRemoveFilter", new Action<string>(prefix => _activeFilterControl.RemoveFilterFromModel(prefix)));
			builder.AddComponentParameter(69, "OnClearAll", new Action(() => _activeFilterControl.ClearSearchQueryModel()));
			builder.AddComponentParameter(70, "OnQueryModelChanged", new Action(() => _activeFilterControl.HandleQueryModelChanged()));
			builder.CloseComponent();
		}

		builder.CloseElement();

		// List
		builder.OpenElement(72, "div");
		// This id is shared with the disabled-message branch so the script finds the container in
		// both layouts.
		builder.AddAttribute(73, "id", "todo-list-container");
		builder.AddAttribute(74, "class", "todo-list relative min-h-0 flex-1 select-text focus-visible:outline-none break-words overflow-y-auto overscroll-contain");
		builder.AddAttribute(75, "spellcheck", "false");
		builder.AddAttribute(76, "style", PaddingStyle);
		builder.OpenElement(77, "div");
		builder.AddAttribute(78, "class", "pt-2");
		// Raw markup: the cached HTML already carries the toggle arrows and hidden lists, so
		// Blazor never diffs the list contents node by node.
		builder.AddContent(79, new MarkupString(_toDoListHtml));
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
	}

	/// <summary>
	/// Order matters: the handler is attached before the query starts so no update is missed, and
	/// the direct HandleListUpdated call fills InteractionData from whatever the state already
	/// holds.
	/// </summary>
	protected override void Initialize()
	{
		ToDoListState = ToDoListStateManager.GetToDoListState(InteractionContext.BrainContext);
		ToDoListState.ListUpdated += HandleListUpdated;
		ToDoListState.EnsureQueryStarted();
		VenusSession.IsDarkChanged += UpdateThemeAsync;
		HandleListUpdated(this, EventArgs.Empty);
		// Created before the first render so the first OnAfterRenderAsync has a reference to pass.
		_objRef = DotNetObjectReference.Create(this);

		// Initialize actions menu
		BuildActionsMenu();

		// Builds _cssHeader from ContentAreaTheme, so that parameter must already be set when
		// Initialize runs.
		SetThemeMode();
	}

	protected override void OnParametersSet()
	{
		// A null theme is ignored here, keeping the CSS from the last non-null theme.
		if (ContentAreaTheme != null && ContentAreaTheme != _lastContentAreaTheme)
		{
			_lastContentAreaTheme = ContentAreaTheme;
			SetThemeMode();
		}
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (_isDisposed)
			return;

		// Runs after every render, not only the first, because the list markup is replaced as raw
		// HTML and the script is re-initialised against the new content.
		await VulcanJS.ToDoListHelperJSInvokeVoidAsync("init", _objRef);
	}

	/// <summary>
	/// Used both as the ListUpdated handler and as a direct refresh after expand, collapse or
	/// filter changes; it recomputes the data with the current filter and rebuilds the cached HTML.
	/// </summary>
	private void HandleListUpdated(object sender, EventArgs e)
	{
		InteractionData = ToDoListState.GetInteractionData(_filteredThoughtIds);
		_toDoListHtml = AddToggleButtonsAndRenderCollapseStates(InteractionData.Html);

		if (InteractionData.PendingCount > 0 || InteractionData.DoneCount > 0)
		{
			_hasInitialContent = true;
		}

		// InvokeAsync moves the re-render onto the renderer's context, since ListUpdated may be
		// raised from elsewhere.
		InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Each h3 heading stands for one source thought. Its following ul lists are shown or hidden
	/// from that thought's stored expanded state, and a heading with such a list gets an arrow icon
	/// beside it.
	/// </summary>
	private string AddToggleButtonsAndRenderCollapseStates(string html)
	{
		var newHtml = html;

		var htmlDoc = new HtmlDocument();
		htmlDoc.LoadHtml(newHtml);

		// HtmlAgilityPack returns null rather than an empty collection when nothing matches, hence
		// both checks below.
		var nodes = htmlDoc.DocumentNode.SelectNodes("//h3");

		if (nodes is null || nodes.Count is 0)
			return newHtml;

		foreach (var node in nodes)
		{
			// Heading ids end in a line id; the line id maps to its thought through the line
			// snapshot, and a missing marker gives Guid.Empty.
			var lineId = GetLineIdFromElementId(node.GetAttributeValue("id", ""));
			var thoughtId = GetThoughtIdFromLineId(lineId);
			// When no source is known for the thought, the section counts as expanded.
			var isExpanded = ToDoListState.GetToDoSource(thoughtId)?.IsExpanded ?? true;
			node.SetAttributeValue("class", "grow");

			var ulNode = node.NextSibling;

			// Skips text and any other siblings until the first ul; without one the heading gets
			// no arrow and no list is hidden.
			while (ulNode is not null && ulNode.Name != "ul")
				ulNode = ulNode.NextSibling;

			HtmlNode? parent = null;
			if (ulNode?.Name == "ul")
			{
				// we need a parent to make the arrow appear at the left of the line
				parent = htmlDoc.CreateElement("div");
				parent.SetAttributeValue("class", "flex flex-row items-center");
				var arrow = htmlDoc.CreateElement("i");
				var classes = new List<string>
				{
					"fas",
					"fa-angle-down",
					"toggle-button",
					"text-sm",
					"text-vapp-text-muted"
				};
				// The rotated class marks the arrow of a collapsed section; collapsed and expanded
				// sections share the same icon.
				if (!isExpanded)
				{
					classes.Add("rotated");
				}
				arrow.SetAttributeValue("class", string.Join(" ", classes));
				parent.AppendChild(arrow);
				// A deep clone goes into the wrapper because the original node is then swapped out
				// of the tree by ReplaceChild.
				parent.AppendChild(node.CloneNode(true));
				node.ParentNode.ReplaceChild(parent, node);
			}

			// Without a wrapper, parent is null, so no list is hidden for that heading.
			ulNode = parent?.NextSibling;

			// Hides every consecutive ul after the heading, stepping over whitespace text; e.g.
			// h3, text, ul, text, ul, p hides both lists and stops at the p.
			while (ulNode is not null && ulNode.Name is "ul" or "#text")
			{
				if (ulNode is not null && ulNode.Name == "#text")
					ulNode = ulNode.NextSibling;
				else if (ulNode is not null)
				{
					if (ulNode.Name == "ul")
					{
						ulNode.SetAttributeValue("style", isExpanded ? "" : "display: none;");
						ulNode = ulNode.NextSibling;
					}
				}
			}
		}

		// The whole document is serialised back, so any markup outside the headings passes through
		// as parsed.
		return htmlDoc.DocumentNode.OuterHtml;
	}

	/// <summary>
	/// 13 and 10 are the lengths of the two markers; the short-form marker is tried first, and the
	/// remainder after whichever is found must parse as a Guid or Guid.Parse throws.
	/// </summary>
	private Guid GetLineIdFromElementId(string id)
	{
		int lineIdx = id.LastIndexOf("-line-num-sm-");
		var constLength = 13;

		if (lineIdx == -1)
		{
			lineIdx = id.LastIndexOf("-line-num-");
			constLength = 10;
		}

		if (lineIdx == -1)
			return Guid.Empty;

		var guidStr = id.Substring(lineIdx + constLength);
		return Guid.Parse(guidStr);
	}

	/// <summary>
	/// Called from script when a checkbox is clicked; an unknown line id, or a line whose LineNum
	/// is -1, changes nothing.
	/// </summary>
	[JSInvokable]
	[Obfuscation(Exclude = true)]
	public async Task ToggledLineId(Guid lineId, bool isSet)
	{
		var lineNum = GetLineNumForLineId(lineId);

		if (lineNum >= 0)
		{
			var lineInfo = InteractionData.LineInfos[lineNum];
			if (lineInfo.LineNum != -1 /* Not -1 means it's not part of the md text to modify */)
			{
				var sourceId = lineInfo.ThoughtId;
				var lineInNote = lineInfo.LineNum - 1;
				logger.Info(LogMessage.Create($"Toggled line {lineInNote} in thought {sourceId}"));
				// Passing the current time means the write is skipped only if the note reports a
				// modification time later than this click.
				await UpdateLineInNoteAsync(sourceId, EntityType.Thought, lineInNote, DateTime.UtcNow, line => ReplaceCheckbox(line, isSet));
			}
		}
	}

	/// <summary>
	/// Called from script when a section arrow is clicked; the state keeps the flag, and the whole
	/// list HTML is rebuilt so the hidden lists follow it.
	/// </summary>
	[JSInvokable]
	[Obfuscation(Exclude = true)]
	public void SetExpandedState(Guid lineId, bool shouldBeExpanded)
	{
		var thoughtId = GetThoughtIdFromLineId(lineId);
		ToDoListState.SetExpanded(thoughtId, shouldBeExpanded);
		// re update the ui for this thought
		HandleListUpdated(this, EventArgs.Empty);
	}

	/// <summary>
	/// Returns Guid.Empty when the line id is not in the current snapshot.
	/// </summary>
	private Guid GetThoughtIdFromLineId(Guid lineId)
	{
		var lineNum = GetLineNumForLineId(lineId);

		if (lineNum >= 0)
			return InteractionData.LineInfos[lineNum].ThoughtId;
		else
			return Guid.Empty;
	}

	/// <summary>
	/// Linear scan over the snapshot; the returned index is valid for LineInfos because both lists
	/// are indexed alike.
	/// </summary>
	private int GetLineNumForLineId(Guid lineId)
	{
		for (var idx = 0; idx < InteractionData.LineIdsSnapshot.Count; idx++)
		{
			if (InteractionData.LineIdsSnapshot[idx] == lineId)
			{ 
				return idx;
			}
		}

		return -1; // never found
	}

	/// <summary>
	/// Reads the note, replaces a single line through getModifiedLine and saves it. It returns
	/// false without saving when the note changed after failIfModifiedAfter.
	/// </summary>
	private async Task<bool> UpdateLineInNoteAsync(Guid sourceId, EntityType sourceType, int lineNum, DateTime failIfModifiedAfter, Func<string, string> getModifiedLine)
	{
		var tuple = await InteractionContext.BrainContext.GetMarkdownForNotesAsync(sourceId, sourceType);
		var markdown = tuple.Item1;
		var lastModified = tuple.Item3;

		// If modified after the date something changed and failed.
		if (lastModified > failIfModifiedAfter)
			return false;

		// Splitting on '\n' alone keeps any '\r' on each line, and the join below restores the
		// same separators.
		var lines = markdown.Split('\n');
		// lineNum must fall inside the note's line count, or the array index throws.
		lines[lineNum] = getModifiedLine(lines[lineNum]);
		markdown = string.Join("\n", lines);

		await InteractionContext.BrainContext.SaveNotesAsync(sourceId, sourceType, markdown, false, NoteType.MarkdownText);

		return true;
	}

	private string ReplaceCheckbox(string line, bool isSet)
	{
		if (isSet)
		{
			// Within each regex match every '-' becomes '+', marking the item done; text outside
			// the matches stays untouched. Unsetting does the reverse with the done pattern.
			return ToDoSource.ToDoItemRegex.Replace(line, match =>
			{
				return match.Value.Replace("-", "+");
			});
		}
		else
		{
			return ToDoSource.DoneItemRegex.Replace(line, match =>
			{
				return match.Value.Replace("+", "-");
			});
		}
	}

	/// <summary>
	/// The colour is spliced into a data URI, so it must already be URL-encoded; callers pass '%23'
	/// followed by hex digits.
	/// </summary>
	private static string GetTodoCheckboxSvg(string color)
		=> $"url(\"data:image/svg+xml;utf8,<svg width='100%25' height='100%25' viewBox='0 0 40 40' xmlns='http://www.w3.org/2000/svg' style='fill-rule:evenodd;clip-rule:evenodd;stroke-linecap:round;stroke-linejoin:round;stroke-miterlimit:1.5;'><g transform='matrix(0.792994,0,0,0.792994,5.79678,4.68187)'><path d='M31.901,9.524C31.901,7.207 30.02,5.327 27.704,5.327L8.118,5.327C5.801,5.327 3.921,7.207 3.921,9.524L3.921,29.11C3.921,31.426 5.801,33.307 8.118,33.307L27.704,33.307C30.02,33.307 31.901,31.426 31.901,29.11L31.901,9.524Z' style='fill:none;stroke:{color};stroke-width:2.52px;'/></g></svg>\")";

	private static string GetDoneCheckboxSvg(string strokeColor, string checkColor)
		=> $"url(\"data:image/svg+xml;utf8,<svg width='100%25' height='100%25' viewBox='0 0 40 40' xmlns='http://www.w3.org/2000/svg' style='fill-rule:evenodd;clip-rule:evenodd;stroke-linecap:round;stroke-linejoin:round;stroke-miterlimit:1.5;'><g transform='matrix(0.792994,0,0,0.792994,5.79678,4.68187)'><path d='M31.901,9.524C31.901,7.207 30.02,5.327 27.704,5.327L8.118,5.327C5.801,5.327 3.921,7.207 3.921,9.524L3.921,29.11C3.921,31.426 5.801,33.307 8.118,33.307L27.704,33.307C30.02,33.307 31.901,31.426 31.901,29.11L31.901,9.524Z' style='fill:{strokeColor};stroke:{strokeColor};stroke-width:2.52px;'/></g><g transform='matrix(1.23646,0,0,1.23646,-2.65782,-4.57184)'><g><path d='M12.681,21.576L17.275,25.417L23.968,14.328' style='fill:none;stroke:{checkColor};stroke-width:2.94px;'/></g></g></svg>\")";

	private void SetThemeMode()
	{
		_theme = Theme.FromJson(ContentAreaTheme.GetJson());
		var css = _theme.GetCSS
			(
				".todo-list",
				out var _,
				lineHeightOverride: InteractionContext.BrainSettings.NotesLineHeight
			);
		// Takes the first six characters of the colour string, e.g. "1A2B3C..." gives "%231A2B3C";
		// the string must have at least six characters.
		var todoSvg = GetTodoCheckboxSvg("%23" + _theme.TextColorString[0..6]);
		var doneSvg = GetDoneCheckboxSvg("%23" + _theme.TextColorString[0..6], "%23" + _theme.BackgroundColorString[0..6]);
		// The .dark rules repeat the same images so the theme colours still win when the page is
		// in dark mode.
		var extra = $@"
.todo-list span.todo {{ background-image: {todoSvg} !important; }}
.todo-list span.done {{ background-image: {doneSvg} !important; }}
.dark .todo-list span.todo {{ background-image: {todoSvg} !important; }}
.dark .todo-list span.done {{ background-image: {doneSvg} !important; }}";
		_cssHeader = $@"<style>
{css}
{extra}
</style>";
	}

	/// <summary>
	/// Handler for the session's dark-mode change; it rebuilds the CSS from the same
	/// ContentAreaTheme and re-renders on the renderer's context.
	/// </summary>
	private async Task UpdateThemeAsync(object sender, EventArgs eventArgs)
	{
		SetThemeMode();
		await InvokeAsync(StateHasChanged);
	}

	// Actions menu methods
	private void BuildActionsMenu()
	{
		// Sort submenu
		var sortByNameItem = new MenuItem(Localizer["ToDoList.SortByName"], null, HandleSortMenuItemClicked)
		{
			IsChecked = ToDoListState.CurrentSort == WelreLio.Client.ToDoList.ToDoListState.Sort.Name
		};
		var sortByDateItem = new MenuItem(Localizer["ToDoList.SortByDateModified"], null, HandleSortMenuItemClicked)
		{
			IsChecked = ToDoListState.CurrentSort == WelreLio.Client.ToDoList.ToDoListState.Sort.DateModified
		};
		// The checkmarks are fixed when the items are built, so the menu is rebuilt whenever the
		// sort may have changed.
		var sortSubmenu = new MenuItem(Localizer["ToDoList.SortBy"], "sort", new List<MenuItem> { sortByNameItem, sortByDateItem }, true);

		_actionsMenuItems = new List<MenuItem>
		{
			sortSubmenu,
			MenuItem.Separator,
			new MenuItem(Localizer["ToDoList.ExpandAll"], "angles-down", HandleActionMenuItemClicked),
			new MenuItem(Localizer["ToDoList.CollapseAll"], "angles-up", HandleActionMenuItemClicked),
			MenuItem.Separator,
			new MenuItem(Localizer["ToDoList.AddToSelection"], "plus", HandleActionMenuItemClicked),
			new MenuItem(Localizer["ToDoList.RemoveFromSelection"], "minus", HandleActionMenuItemClicked)
		};

		// Print is offered only to users who are not on mobile.
		if (!VenusSession.IsMobileUser)
		{
			_actionsMenuItems.Add(MenuItem.Separator);
			_actionsMenuItems.Add(new MenuItem(Localizer["ToDoList.Print"], "print", HandleActionMenuItemClicked));
		}
	}

	/// <summary>
	/// Items are told apart by comparing the passed string with the same localized labels used to
	/// build them, so the two sides stay in step through shared keys.
	/// </summary>
	private async Task HandleActionMenuItemClicked(string action)
	{
		_actionsMenuControl?.HideMenu();

		if (action == Localizer["ToDoList.ExpandAll"])
		{
			ToDoListState.SetAllExpanded(true);
			HandleListUpdated(this, EventArgs.Empty);
		}
		else if (action == Localizer["ToDoList.CollapseAll"])
		{
			ToDoListState.SetAllExpanded(false);
			HandleListUpdated(this, EventArgs.Empty);
		}
		else if (action == Localizer["ToDoList.AddToSelection"])
		{
			await AddToSelectionAsync();
		}
		else if (action == Localizer["ToDoList.RemoveFromSelection"])
		{
			await RemoveFromSelectionAsync();
		}
		else if (action == Localizer["ToDoList.Print"])
		{
			await PrintToDoListAsync();
		}
	}

	/// <summary>
	/// Only sets the sort on the state; any reordering of the list arrives through the state's own
	/// updates.
	/// </summary>
	private Task HandleSortMenuItemClicked(string sortOption)
	{
		if (sortOption == Localizer["ToDoList.SortByName"])
		{
			ToDoListState.CurrentSort = WelreLio.Client.ToDoList.ToDoListState.Sort.Name;
		}
		else if (sortOption == Localizer["ToDoList.SortByDateModified"])
		{
			ToDoListState.CurrentSort = WelreLio.Client.ToDoList.ToDoListState.Sort.DateModified;
		}

		BuildActionsMenu(); // rebuild to update checkmarks
		_actionsMenuControl?.HideMenu();
		return Task.CompletedTask;
	}

	/// <summary>
	/// Distinct thought ids behind the lines currently shown, after filtering; an empty sequence
	/// when there is no data yet.
	/// </summary>
	private IEnumerable<Guid> GetVisibleThoughtIds()
	{
		if (InteractionData?.LineInfos is null)
			return Enumerable.Empty<Guid>();

		return InteractionData.LineInfos
			.Where(li => li is not null)
			.Select(li => li.ThoughtId)
			.Distinct();
	}

	/// <summary>
	/// Keeps the existing order and appends visible thoughts not yet selected, e.g. selection [A,
	/// B] with visible [B, C] becomes [A, B, C].
	/// </summary>
	private async Task AddToSelectionAsync()
	{
		// 1. Make sure all of them are in the selection.
		// 2. Don't clear selection (keep previous).

		var currentSelection = InteractionContext.GetSelectedThoughts()
			.Select(t => t.Id)
			.ToList();

		var existingIds = new HashSet<Guid>(currentSelection);

		// The ids are already distinct, so checking only against the original selection cannot add
		// duplicates.
		foreach (var id in GetVisibleThoughtIds())
		{
			if (!existingIds.Contains(id))
			{
				currentSelection.Add(id);
			}
		}

		await InteractionContext.SetSelectedThoughtIdsAsync(currentSelection);
		BuildActionsMenu();
	}

	private async Task RemoveFromSelectionAsync()
	{
		// 1. Remove all of them from selection.
		// 2. Don't clear selection (keep previous).

		var currentSelection = InteractionContext.GetSelectedThoughts()
			.Select(t => t.Id)
			.ToList();

		// Removes only the visible thoughts, e.g. selection [A, B, C] with visible [B] becomes [A,
		// C]; others stay selected.
		var toRemove = new HashSet<Guid>(GetVisibleThoughtIds());

		currentSelection.RemoveAll(id => toRemove.Contains(id));

		await InteractionContext.SetSelectedThoughtIdsAsync(currentSelection);
		BuildActionsMenu();
	}

	private async Task PrintToDoListAsync()
	{
		// Nothing is printed before any list HTML has been built.
		if (string.IsNullOrEmpty(_toDoListHtml))
			return;

		var title = Localizer["ToDoList.Title"];
		// Uses the cached HTML with the same style block, so collapsed sections stay hidden on
		// paper as they are on screen.
		var htmlContent = $@"<!DOCTYPE html><html><head><title>{title}</title>{_cssHeader}</head><body class=""todo-list"">{_toDoListHtml}</body></html>";

		// The app's web views print nothing of their own (Android's ignores window.print), so
		// every app build hands the list to its bridge, which goes to the platform's print service.
		if (BackendPlatformInfo.IsDeku)
		{
			await DekuBridge.PrintNotesAsync(htmlContent, new NotePrintOptions());
		}
		else
		{
			await VulcanJS.VulcanUtilsInvokeVoidAsync("printHtmlContent", htmlContent, title);
		}
	}

	/// <summary>
	/// Results come back through ListUpdated; nothing is updated here directly.
	/// </summary>
	private Task HandleRefreshClicked()
	{
		ToDoListState.RestartQuery();
		return Task.CompletedTask;
	}

	/// <summary>
	/// Clicks before the filter control exists are dropped.
	/// </summary>
	private async Task HandleFilterPrefixClickedAsync(string filterPrefix)
	{
		if (_activeFilterControl is not null)
		{
			await _activeFilterControl.HandleFilterPrefixClicked(filterPrefix);
		}
	}

	/// <summary>
	/// Called by the filter control whenever its query model changes; the selection argument itself
	/// is not used.
	/// </summary>
	private void HandleFilterModelChanged((string type, string value)? filterSelection = null)
	{
		// A model whose keys all have empty value lists counts as no filter, so the list returns
		// to showing every thought.
		if (_activeFilterControl?.SearchQueryModel is null || !_activeFilterControl.SearchQueryModel.Any(kvp => kvp.Value.Count > 0))
		{
			// Cancel any in-progress search and go back to unfiltered state
			_filterSearchCts?.Cancel();
			_filteredThoughtIds = null;
			_isFilterSearching = false;
			HandleListUpdated(this, EventArgs.Empty);
			return;
		}

		// Runs without being awaited; errors are logged rather than thrown to the caller.
		PerformFilterSearchAsync().EnableExceptionLogging("ToDoListControl.PerformFilterSearchAsync");
	}

	private async Task PerformFilterSearchAsync()
	{
		EnsureQueryConverterInitialized();

		// Builds the query from the selected filters only, with no free text.
		var displayQuery = _activeFilterControl.BuildAdvancedQueryFromSimpleDisplayQuery("");
		var query = _queryConverter.ConvertDisplayQueryToInternalQuery(displayQuery);

		// A filter set that converts to no query shows the unfiltered list.
		if (string.IsNullOrWhiteSpace(query))
		{
			_filteredThoughtIds = null;
			HandleListUpdated(this, EventArgs.Empty);
			return;
		}

		// Cancel any previous filter search
		_filterSearchCts?.Cancel();
		// Stored before the await so a later call can cancel this search.
		var cts = new CancellationTokenSource();
		_filterSearchCts = cts;
		_isFilterSearching = true;

		try
		{
			// Thoughts only. Keep it minimal.
			bool? includeForgotten = query.Contains("forgottendate:") ? true : null;
			// When the query filters on private thoughts, hiding private thoughts is overridden to false.
			// Otherwise it stays null.
			bool? includeLink = query.Contains($"actype:[{(int)ACType.Private} TO {(int)ACType.Private}]") ? false : null;
			// At most 1000 results, so a filter matching more thoughts shows only the returned
			// ones.
			var searchInfo = await Searcher.PerformSearchInCurrentBrainAsync(
				query,
				1000,
				InteractionContext.BrainContext,
				_ => { },
				cts,
				includeForgottenThoughtsSettingOverride: includeForgotten,
				hidePrivateThoughtsSettingOverride: includeLink);

			// A newer search or a clear has taken over; applying these results would overwrite its
			// state.
			if (cts.IsCancellationRequested)
				return;

			// Results are keyed by source id, and GetInteractionData narrows the list to those
			// thoughts.
			_filteredThoughtIds = searchInfo.SearchResults.Select(r => r.SourceId).ToHashSet();
			HandleListUpdated(this, EventArgs.Empty);
		}
		catch (Exception ex)
		{
			// Errors from a cancelled search are expected and not logged.
			if (!cts.IsCancellationRequested)
			{
				logger.Error(LogMessage.Create($"Error during ToDoList filter search: {ex}"));
			}
		}
		finally
		{
			// When cancelled, the newer search owns the flag, so it is left as that search set it.
			if (!cts.IsCancellationRequested)
			{
				_isFilterSearching = false;
			}
		}
	}

	private void EnsureQueryConverterInitialized()
	{
		if (_queryConverter is not null)
			return;

		// The callbacks read _activeFilterControl each time they run, so lists loaded after
		// creation are still seen; while it is null they return empty lists or null.
		_queryConverter = new SearchQueryConverter(
			getTypesTree: () => _activeFilterControl?.GetTypesListTree(),
			getLinkTypesList: () => _activeFilterControl?.GetLinkTypesTree()?.GetItems() ?? new List<Link>(),
			getTagsList: () => _activeFilterControl?.TagsList?.GetItems() ?? new List<Thought>(),
			localizer: Localizer,
			getCurrentLocalDate: () => VenusSession.CurrentLocalDateTime.Date
		);
	}

	/// <summary>
	/// Detaches from the state and session events so the long-lived objects stop calling into this
	/// component.
	/// </summary>
	public void Dispose()
	{
		_isDisposed = true;
		// Makes any running filter search discard its results instead of updating a disposed
		// component.
		_filterSearchCts?.Cancel();
		ToDoListState.ListUpdated -= HandleListUpdated;
		VenusSession.IsDarkChanged -= UpdateThemeAsync;
		// Not awaited, because Dispose is synchronous; the reference is released right after.
		_ = VulcanJS.ToDoListHelperJSInvokeVoidAsync("unInitialize");
		_objRef?.Dispose();
	}
}
