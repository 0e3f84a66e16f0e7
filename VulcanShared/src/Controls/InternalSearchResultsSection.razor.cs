/*
 * Renders one of two search-result lists by building the render tree by hand. If ThoughtsAndLinks
 * is non-null it shows thoughts and links; otherwise it shows NotesAndAttachments, with an icon
 * per result type and calendar-event rows. Each list shows only its first N items, and a "show
 * more" row raises N by PageSize and asks the JS utilities to rescan keyboard-selectable elements.
 * Thought rows can carry a menu that links the active thought to the result as child, parent or
 * jump, and the menu reference is captured per thought id so the handler can close it afterwards.
 * Plain clicks go to OnResultClickedCallback, ctrl/cmd clicks toggle multi-selection, and hover
 * drives the optional preview popover.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Control;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Model;

namespace VulcanShared.Controls;

public class InternalSearchResultsSection : ComponentBase
{
	/// <summary>
	/// Static and shared by all instances; only the link-menu handler writes to it, for failed link
	/// commands and for missing menu references.
	/// </summary>
	private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.InternalSearchResultsSection");

	// Cascaded and Injected
	[Inject] private NavigationManager NavigationManager { get; set; } = null!;
	[Inject] private VenusJS VenusJS { get; set; } = null!;
	[Inject] private VenusSession VenusSession { get; set; } = null!;
	[Inject] private PageContainerLocator PageContainerLocator { get; set; } = null!;
	[Inject] private ILocalizer Localizer { get; set; } = null!;
	/// <summary>
	/// Cascaded context that supplies the link colour, the CanWrite flag that gates the link menu,
	/// and the thought selection that ctrl/cmd clicks edit.
	/// </summary>
	[CascadingParameter] public IInteractionContext InteractionContext { get; set; } = null!;

	// Input parameters
	[Parameter] public List<SearchResult>? ThoughtsAndLinks { get; set; }
	[Parameter] public List<SearchResult>? NotesAndAttachments { get; set; }
	/// <summary>
	/// Dereferenced during rendering for ApplyInheritance, so it must be set whenever a thought
	/// result is shown; only the link handler checks it for null.
	/// </summary>
	[Parameter] public BrainContext BrainContext { get; set; } = null!;
	[Parameter] public EventCallback<SearchResult> OnResultClickedCallback { get; set; }
	/// <summary>
	/// When true, a completed link command also hides every drawer on the current page container.
	/// </summary>
	[Parameter] public bool IsInsideDrawer { get; set; } = false;
	[Parameter] public bool HideLinkControls { get; set; }
	[Parameter] public SearchInputControl? SearchInputControl { get; set; }
	/// <summary>
	/// Consulted only when the chosen list is non-null and empty; if both lists are null the
	/// component renders nothing.
	/// </summary>
	[Parameter] public bool ShowNoResultsSection { get; set; } = false;
	[Parameter] public EventCallback<SearchResultTypeTab> OnTabSelectedCallback { get; set; }
	[Parameter] public SearchResultTypeTab CurrentSearchResultTypeTab { get; set; }
	/// <summary>
	/// Forwarded to the hints component under the parameter name MoreResultsOnOtherTab.
	/// </summary>
	[Parameter] public bool MoreResultsInOtherTab { get; set; }
	[Parameter] public bool DisableKeyboardSelectableGroup { get; set; } = false;
	[Parameter] public SearchResultPreviewPopover? PreviewPopover { get; set; }

	// Private fields and properties
	private string DefaultLinkColorStyle => InteractionContext.BrainSettings.Colors.LinkNormal.ToCssRgba();
	/// <summary>
	/// The two visible-count windows start at one page and only ever grow by PageSize; nothing here
	/// lowers them, so a larger window stays in effect after new result lists arrive. Example: 250
	/// results show 100, then 200, then 300, at which point Take yields all 250 and the button
	/// disappears.
	/// </summary>
	private int PageSize = 100;
	private int ThoughtsAndLinksCurrentCount = 100;
	private int NotesAndAttachmentsCurrentCount = 100;
	/// <summary>
	/// Builds a new dictionary on each read; the null returned when disabled makes
	/// AddMultipleAttributes add nothing. Individual rows keep their keyboard-selectable attribute
	/// either way.
	/// </summary>
	private IReadOnlyDictionary<string, object>? KeyboardSelectableGroupAttributes => DisableKeyboardSelectableGroup ? null : new Dictionary<string, object> { { "keyboard-selectable-group", string.Empty } };

	// Menu references for LinkThought menus (keyed by target thought id)
	private Dictionary<Guid, MenuControl> _linkThoughtMenuControlRefs = new();

	#region Rendering

	/// <summary>
	/// Sequence numbers are fixed per call site, with 0 to 22 for the first list and 30 to 79 for
	/// the second, so the diffing algorithm matches frames across renders; helpers wrap their
	/// output in a region so they can number from 0.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		if (ThoughtsAndLinks != null)
		{
			if (ThoughtsAndLinks.Count > 0)
			{
				builder.OpenElement(0, "div");
				builder.AddAttribute(1, "class", "flex flex-col flex-grow gap-1 overflow-x-hidden overflow-y-auto overscroll-contain");
				builder.AddMultipleAttributes(2, KeyboardSelectableGroupAttributes);

				foreach (var result in GetPagedThoughtsAndLinks())
				{
					if (result.Source is Thought thought)
					{
						// Applies type inheritance to the thought on every render, before
						// ThoughtControl draws it.
						BrainContext.BrainGraph.ThoughtTypeTree.ApplyInheritance(thought);

						builder.OpenElement(3, "div");
						builder.AddAttribute(4, "keyboard-selectable");
						builder.AddAttribute(5, "class", "pl-2 pr-1 group flex justify-between items-center hover:bg-vapp-surface-3 rounded cursor-pointer transition ease-out duration-75");
						// Thought rows route clicks through HandleThoughtClickAsync so ctrl/cmd
						// can toggle selection instead of reporting the result.
						builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => HandleThoughtClickAsync(e, thought, result)));
						builder.AddAttribute(7, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, e => HandleResultMouseEnter(e, result)));
						builder.AddAttribute(8, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, HandleResultMouseLeave));

						builder.OpenElement(9, "div");
						builder.AddAttribute(10, "class", "mr-2 flex items-center min-w-0");
						RenderThoughtControl(builder, 11, thought);
						// The disambiguation text appears beside the thought only when the result
						// has a non-empty value.
						if (!string.IsNullOrEmpty(result.DisambiguationContext))
						{
							builder.OpenElement(12, "span");
							builder.AddAttribute(13, "class", "text-vapp-text-muted text-xs truncate ml-1");
							builder.AddContent(14, result.DisambiguationContext);
							builder.CloseElement();
						}
						builder.CloseElement();

						// The link menu appears only when link controls are not hidden and the
						// context allows writing.
						if (!HideLinkControls && InteractionContext.CanWrite)
						{
							RenderLinkThoughtMenu(builder, 15, thought);
						}

						builder.CloseElement();
					}
					else if (result.Source is Link link)
					{
						// Link rows in this list have no hover preview and no multi-select; a
						// click always reports the result.
						builder.OpenElement(16, "div");
						builder.AddAttribute(17, "keyboard-selectable");
						builder.AddAttribute(18, "class", "pl-2 pr-1 flex justify-between");
						builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnResultClickedCallback.InvokeAsync(result)));
						RenderLinkControl(builder, 20, link);
						builder.CloseElement();
					}
				}

				// Shown only while the list holds more items than the current window.
				if (ShowMoreThoughtsAndLinksAvailable())
				{
					RenderShowMoreButton(builder, 21, LoadMoreThoughtsAndLinksAsync, ThoughtsAndLinksCurrentCount, ThoughtsAndLinks.Count);
				}

				builder.CloseElement();
			}
			else if (ShowNoResultsSection)
			{
				RenderNoResultsHints(builder, 22);
			}
		}
		else if (NotesAndAttachments != null)
		{
			if (NotesAndAttachments.Count > 0)
			{
				builder.OpenElement(30, "div");
				builder.AddAttribute(31, "class", "flex flex-col flex-grow gap-1 overflow-x-hidden overflow-y-auto overscroll-contain");
				builder.AddMultipleAttributes(32, KeyboardSelectableGroupAttributes);

				foreach (var result in GetPagedNotesAndAttachments())
				{
					string iconClass;
					bool isNote = false;
					// The icon follows SearchResultType: Note gives the sticky-note icon and
					// suppresses the name line, CalendarEvent gives the calendar icon, and every
					// other type gets a paperclip.
					switch (result.SearchResultType)
					{
						case SearchResultType.Note:
							iconClass = "fas fa-note-sticky text-xs";
							isNote = true;
							break;
						case SearchResultType.CalendarEvent:
							iconClass = "fas fa-calendar-day text-xs";
							break;
						default:
							iconClass = "fas fa-paperclip text-xs";
							break;
					}

					// Row layout is chosen by the runtime type of Source, independently of the
					// icon choice above; a result whose Source is none of the three handled types
					// renders no row.
					if (result.Source is Thought thought)
					{
						BrainContext.BrainGraph.ThoughtTypeTree.ApplyInheritance(thought);

						builder.OpenElement(33, "div");
						builder.AddAttribute(34, "keyboard-selectable");
						builder.AddAttribute(35, "class", "flex justify-between items-center pl-2 pr-1 group hover:bg-vapp-surface-3 rounded cursor-pointer transition ease-out duration-75");
						builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => HandleThoughtClickAsync(e, thought, result)));
						builder.AddAttribute(37, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, e => HandleResultMouseEnter(e, result)));
						builder.AddAttribute(38, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, HandleResultMouseLeave));

						builder.OpenElement(39, "div");
						builder.AddAttribute(40, "class", "flex mr-2 text-vapp-text-secondary");
						RenderResultIcon(builder, 41, iconClass);
						builder.OpenElement(42, "div");
						builder.AddAttribute(43, "class", "px-1 flex justify-between");
						RenderThoughtControl(builder, 44, thought);
						builder.CloseElement();
						// Non-note results add result.Name after the thought control; notes show
						// the thought alone.
						if (!isNote)
						{
							RenderResultName(builder, 45, result);
						}
						builder.CloseElement();

						if (!HideLinkControls && InteractionContext.CanWrite && thought != null)
						{
							RenderLinkThoughtMenu(builder, 46, thought);
						}

						builder.CloseElement();
					}
					else if (result.Source is Link link)
					{
						builder.OpenElement(47, "div");
						builder.AddAttribute(48, "keyboard-selectable");
						builder.AddAttribute(49, "class", "flex justify-between items-center pl-2 pr-1 group hover:bg-vapp-surface-3 rounded cursor-pointer transition ease-out duration-75");
						builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnResultClickedCallback.InvokeAsync(result)));
						builder.AddAttribute(51, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, e => HandleResultMouseEnter(e, result)));
						builder.AddAttribute(52, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, HandleResultMouseLeave));

						builder.OpenElement(53, "div");
						builder.AddAttribute(54, "class", "flex mr-2 text-vapp-text-primary");
						RenderResultIcon(builder, 55, iconClass);
						builder.OpenElement(56, "div");
						builder.AddAttribute(57, "class", "px-1");
						RenderLinkControl(builder, 58, link);
						builder.CloseElement();
						if (!isNote)
						{
							RenderResultName(builder, 59, result);
						}
						builder.CloseElement();

						builder.CloseElement();
					}
					else if (result.Source is CalendarEvent calendarEvent)
					{
						builder.OpenElement(60, "div");
						builder.AddAttribute(61, "keyboard-selectable");
						builder.AddAttribute(62, "class", "flex justify-between items-center pl-2 pr-1 group hover:bg-vapp-surface-3 rounded cursor-pointer transition ease-out duration-75");
						builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnResultClickedCallback.InvokeAsync(result)));

						builder.OpenElement(64, "div");
						builder.AddAttribute(65, "class", "flex mr-2 text-vapp-text-primary");
						RenderResultIcon(builder, 66, iconClass);
						builder.OpenElement(67, "div");
						builder.AddAttribute(68, "class", "px-1 flex flex-col");

						builder.OpenElement(69, "div");
						builder.AddAttribute(70, "class", "font-medium");
						builder.AddContent(71, calendarEvent.Summary);
						builder.CloseElement();

						if (!string.IsNullOrEmpty(calendarEvent.Location))
						{
							builder.OpenElement(72, "div");
							builder.AddAttribute(73, "class", "text-xs text-vapp-text-muted");
							builder.AddContent(74, calendarEvent.Location);
							builder.CloseElement();
						}

						builder.OpenElement(75, "div");
						builder.AddAttribute(76, "class", "text-xs text-vapp-text-muted");
						builder.AddContent(77, CoreUtilities.GetRelativeDateTimeString(calendarEvent.LocalStartDateTime, true));
						builder.CloseElement();

						builder.CloseElement();
						builder.CloseElement();

						builder.CloseElement();
					}
				}

				if (ShowMoreNotesAndAttachmentsAvailable())
				{
					RenderShowMoreButton(builder, 78, LoadMoreNotesAndAttachmentsAsync, NotesAndAttachmentsCurrentCount, NotesAndAttachments.Count);
				}

				builder.CloseElement();
			}
			else if (ShowNoResultsSection)
			{
				RenderNoResultsHints(builder, 79);
			}
		}
	}

	/// <summary>
	/// The control is non-clickable with multi-select off because the surrounding row handles plain
	/// and ctrl/cmd clicks itself.
	/// </summary>
	private void RenderThoughtControl(RenderTreeBuilder builder, int sequence, Thought thought)
	{
		builder.OpenRegion(sequence);
		builder.OpenComponent<ThoughtControl>(0);
		builder.AddComponentParameter(1, "IsClickable", false);
		builder.AddComponentParameter(2, "Thought", thought);
		builder.AddComponentParameter(3, "AddPadding", true);
		builder.AddComponentParameter(4, "DisableMultiSelect", true);
		builder.CloseComponent();
		builder.CloseRegion();
	}

	private void RenderLinkControl(RenderTreeBuilder builder, int sequence, Link link)
	{
		builder.OpenRegion(sequence);
		builder.OpenComponent<LinkControl>(0);
		builder.AddComponentParameter(1, "Link", link);
		builder.AddComponentParameter(2, "DefaultLinkColorStyle", DefaultLinkColorStyle);
		builder.CloseComponent();
		builder.CloseRegion();
	}

	private void RenderResultIcon(RenderTreeBuilder builder, int sequence, string iconClass)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "flex-shrink-0 w-4");
		builder.OpenElement(2, "i");
		builder.AddAttribute(3, "class", iconClass);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseRegion();
	}

	private void RenderResultName(RenderTreeBuilder builder, int sequence, SearchResult result)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "pl-1");
		builder.AddContent(2, result.Name);
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// The menu button is transparent until its row is hovered, which relies on the row's "group"
	/// class; on touch devices it is always visible. Menu items are built with the target thought
	/// id captured in their handlers.
	/// </summary>
	private void RenderLinkThoughtMenu(RenderTreeBuilder builder, int sequence, Thought thought)
	{
		builder.OpenRegion(sequence);
		builder.OpenComponent<MenuControl>(0);
		builder.AddComponentParameter(1, "ButtonAnchorPoint", AnchorPoint.BottomRight);
		builder.AddComponentParameter(2, "MenuAnchorPoint", AnchorPoint.TopRight);
		builder.AddAttribute(3, "ButtonFragment", (RenderFragment)(buttonBuilder =>
		{
			buttonBuilder.OpenElement(0, "div");
			buttonBuilder.AddAttribute(1, "class", !VenusSession.IsTouchDevice ? "opacity-0 group-hover:opacity-100" : "");
			buttonBuilder.OpenComponent<CompactButton>(2);
			buttonBuilder.AddComponentParameter(3, "FAIcon", "link");
			buttonBuilder.AddComponentParameter(4, "Label", Localizer["SearchOutput.CreateLink"]);
			buttonBuilder.AddComponentParameter(5, "IsMenuButton", true);
			buttonBuilder.AddComponentParameter(6, "ShowOutline", false);
			buttonBuilder.AddComponentParameter(7, "XPadding", 0.25);
			buttonBuilder.AddComponentParameter(8, "YPadding", 0.25);
			buttonBuilder.AddComponentParameter(9, "SelectedXPadding", 0.25);
			buttonBuilder.AddComponentParameter(10, "SelectedYPadding", 0.25);
			buttonBuilder.AddComponentParameter(11, "BgColorClasses", "bg-vapp-elevated-1");
			buttonBuilder.AddComponentParameter(12, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
			buttonBuilder.CloseComponent();
			buttonBuilder.CloseElement();
		}));
		builder.AddAttribute(4, "MenuFragment", (RenderFragment)(menuBuilder =>
		{
			menuBuilder.OpenComponent<MenuListControl>(0);
			menuBuilder.AddComponentParameter(1, "MenuItems", CreateLinkThoughtMenuItems(thought.Id));
			menuBuilder.AddComponentParameter(2, "Width", "9rem");
			menuBuilder.CloseComponent();
		}));
		// Stores the rendered MenuControl under the target thought id so
		// LinkThoughtMenuItemClickedAsync can call HideMenu after the command.
		builder.AddComponentReferenceCapture(5, value => _linkThoughtMenuControlRefs[thought.Id] = (MenuControl)value);
		builder.CloseComponent();
		builder.CloseRegion();
	}

	/// <summary>
	/// shownCount is the window size, not the number of rendered rows; because the button only
	/// appears while total exceeds the window, the text reads correctly, for example "(100 of 250
	/// shown)".
	/// </summary>
	private void RenderShowMoreButton(RenderTreeBuilder builder, int sequence, Func<Task> onClick, int shownCount, int totalCount)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "keyboard-selectable");
		builder.AddAttribute(2, "class", "flex gap-2 justify-center items-center w-fit mt-2 mx-auto px-3 py-0.5 cursor-pointer text-vapp-text-primary hover:bg-vapp-btn-hover rounded transition ease-out duration-75");
		builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
		builder.AddMarkupContent(4, "<i class=\"fa-solid fa-plus\"></i>");
		builder.OpenElement(5, "div");
		builder.AddAttribute(6, "class", "flex items-center justify-center gap-1");
		builder.OpenElement(7, "span");
		builder.AddContent(8, Localizer["SearchOutput.ShowMore"]);
		builder.CloseElement();
		builder.OpenElement(9, "span");
		builder.AddAttribute(10, "class", "text-vapp-text-secondary text-[80%]");
		builder.AddContent(11, "(");
		builder.AddContent(12, shownCount);
		builder.AddContent(13, " of ");
		builder.AddContent(14, totalCount);
		builder.AddContent(15, " shown)");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// The hints component's tab selection is forwarded to the parent through SelectResultTypeTab.
	/// </summary>
	private void RenderNoResultsHints(RenderTreeBuilder builder, int sequence)
	{
		builder.OpenRegion(sequence);
		builder.OpenComponent<NoSearchResultsHints>(0);
		builder.AddComponentParameter(1, "SearchInputControl", SearchInputControl);
		builder.AddComponentParameter(2, "CurrentSearchResultTypeTab", CurrentSearchResultTypeTab);
		builder.AddComponentParameter(3, "OnTabSelectedCallback", EventCallback.Factory.Create<SearchResultTypeTab>(this, SelectResultTypeTab));
		builder.AddComponentParameter(4, "MoreResultsOnOtherTab", MoreResultsInOtherTab);
		builder.CloseComponent();
		builder.CloseRegion();
	}

	#endregion

	/// <summary>
	/// Runs after every render, first or not, so rows added by paging or new results become
	/// reachable by keyboard navigation.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements");
	}

	/// <summary>
	/// Caps the list at the current window; a null list yields an empty sequence.
	/// </summary>
	private IEnumerable<SearchResult> GetPagedThoughtsAndLinks()
	{
		return ThoughtsAndLinks?.Take(ThoughtsAndLinksCurrentCount) ?? Enumerable.Empty<SearchResult>();
	}

	private IEnumerable<SearchResult> GetPagedNotesAndAttachments()
	{
		return NotesAndAttachments?.Take(NotesAndAttachmentsCurrentCount) ?? Enumerable.Empty<SearchResult>();
	}

	private bool ShowMoreThoughtsAndLinksAvailable()
	{
		return ThoughtsAndLinks != null && ThoughtsAndLinks.Count > ThoughtsAndLinksCurrentCount;
	}

	private bool ShowMoreNotesAndAttachmentsAvailable()
	{
		return NotesAndAttachments != null && NotesAndAttachments.Count > NotesAndAttachmentsCurrentCount;
	}

	/// <summary>
	/// Because the handler is an EventCallback bound to this component, the component re-renders
	/// around this call; the second JS call then restores the current keyboard selection among the
	/// refreshed elements.
	/// </summary>
	private async Task LoadMoreThoughtsAndLinksAsync()
	{
		ThoughtsAndLinksCurrentCount += PageSize;

		await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements");
		await VenusJS.VenusUtilsInvokeVoidAsync("reselectCurrentKeyboardSelectableElement", false);
	}

	private async Task LoadMoreNotesAndAttachmentsAsync()
	{
		NotesAndAttachmentsCurrentCount += PageSize;

		await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements");
		await VenusJS.VenusUtilsInvokeVoidAsync("reselectCurrentKeyboardSelectableElement", false);
	}

	/// <summary>
	/// The callback's task is not awaited, so this method returns as soon as the parent's handler
	/// reaches its first await.
	/// </summary>
	private void SelectResultTypeTab(SearchResultTypeTab tab)
	{
		OnTabSelectedCallback.InvokeAsync(tab);
	}

	#region LinkThought Context Menu

	/// <summary>
	/// Creates menu items for linking a thought as child, parent, or jump.
	/// </summary>
	private List<MenuItem> CreateLinkThoughtMenuItems(Guid targetThoughtId)
	{
		// All three items share one handler, which tells them apart by comparing the received
		// command id with the same localized labels used here.
		List<MenuItem> items = new List<MenuItem>()
		{
			new MenuItem(Localizer["SearchOutput.LinkAsChild"], "square-down", async (commandId) => await LinkThoughtMenuItemClickedAsync(commandId, targetThoughtId)),
			new MenuItem(Localizer["SearchOutput.LinkAsParent"], "square-up", async (commandId) => await LinkThoughtMenuItemClickedAsync(commandId, targetThoughtId)),
			new MenuItem(Localizer["SearchOutput.LinkAsJump"], "square-left", async (commandId) => await LinkThoughtMenuItemClickedAsync(commandId, targetThoughtId)),
		};

		return items;
	}

	/// <summary>
	/// Handles a menu item click for linking a thought (Child / Parent / Jump).
	/// </summary>
	/// <param name="commandId">The clicked command (from display name)</param>
	/// <param name="targetThoughtId">The thought being linked to</param>
	private async Task LinkThoughtMenuItemClickedAsync(String commandId, Guid targetThoughtId)
	{
		// Any failure is caught: the upgrade notice shows the pro-required message, other
		// exceptions are only logged, and in every case the menu, drawer and search-input cleanup
		// below still runs.
		try
		{
			// With no BrainContext no link is created, but the cleanup steps still execute.
			if (BrainContext != null)
			{
				if (commandId == Localizer["SearchOutput.LinkAsChild"])
				{
					// The active thought is the source and the clicked result the target; the
					// relation matches the chosen label, and the same call is used whether the
					// link is new or modified.
					await BrainContext.CreateOrModifyLinkAsync(BrainContext.ActiveThought.Id, targetThoughtId, LinkRelation.Child);
				}
				else if (commandId == Localizer["SearchOutput.LinkAsParent"])
				{
					await BrainContext.CreateOrModifyLinkAsync(BrainContext.ActiveThought.Id, targetThoughtId, LinkRelation.Parent);
				}
				else if (commandId == Localizer["SearchOutput.LinkAsJump"])
				{
					await BrainContext.CreateOrModifyLinkAsync(BrainContext.ActiveThought.Id, targetThoughtId, LinkRelation.Jump);
				}
			}
		}
		catch (ProUpgradeNoticeException)
		{
			PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.AddLinkBrainLimitReached);
		}
		catch (Exception ex)
		{
			logger.Error(LogMessage.Create("Exception occurred while linking thought: " + ex.Message));
		}

		// Hide the menu and refresh
		if (_linkThoughtMenuControlRefs.TryGetValue(targetThoughtId, out var menuRef) && menuRef != null)
		{
			menuRef.HideMenu();
		}
		else
		{
			logger.Warn(LogMessage.Create($"Menu control not found for thought id {targetThoughtId}"));
		}

		// Close the drawer
		if (IsInsideDrawer)
		{
			PageContainerLocator.Current.HideDrawers();
		}

		// Send a reset to the SearchInputControl, to autofocus
		if (SearchInputControl != null)
		{
			await SearchInputControl.ResetAsync(true);
		}

		// Requests a re-render so the list reflects the changed brain state and the closed menu.
		StateHasChanged();
	}

	#endregion

	#region Keyboard Selectable Group Events

	/// <summary>
	/// ClientY minus OffsetY gives the viewport top of the hovered row, since mouseenter targets
	/// the row itself; for example a pointer at ClientY 320 and OffsetY 12 places the preview at
	/// 308.
	/// </summary>
	private async Task HandleResultMouseEnter(MouseEventArgs e, SearchResult result)
	{
		if (PreviewPopover != null)
		{
			await PreviewPopover.ShowPreviewForResultAsync(result, e.ClientY - e.OffsetY);
		}
	}

	/// <summary>
	/// Hides the preview when the pointer leaves a row; nothing happens without a popover.
	/// </summary>
	private void HandleResultMouseLeave()
	{
		PreviewPopover?.HidePreview();
	}

	/// <summary>
	/// Handles clicks on thought results. When ctrl/cmd is held, toggles multi-select selection
	/// instead of navigating to the thought.
	/// </summary>
	private async Task HandleThoughtClickAsync(MouseEventArgs e, Thought thought, SearchResult result)
	{
		// Ctrl or cmd rebuilds the full selection from the current one and toggles this thought.
		// Example: with A and B selected, ctrl-clicking B leaves A, while ctrl-clicking C gives A,
		// B and C.
		if (e.CtrlKey || e.MetaKey)
		{
			var selectedIds = InteractionContext.GetSelectedThoughts().Select(t => t.Id).ToList();

			if (selectedIds.Contains(thought.Id))
			{
				selectedIds.Remove(thought.Id);
			}
			else
			{
				selectedIds.Add(thought.Id);
			}

			await InteractionContext.SetSelectedThoughtIdsAsync(selectedIds);
		}
		else
		{
			await OnResultClickedCallback.InvokeAsync(result);
		}
	}

	#endregion
}
