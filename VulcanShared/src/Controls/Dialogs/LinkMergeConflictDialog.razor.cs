/*
 * Lets the user pick one link type for each linked thought listed in ConflictLinksTypeIds, then
 * runs a caller-supplied submit action. ShowAsync awaits InitializeAsync, which clears earlier
 * state, caches each linked thought and its candidate link-type links, and makes the first linked
 * thought active. Clicking a row changes the active thought, and picking a link type records it in
 * ResolvedLinkTypes under that thought. Submit is enabled only once every conflicting thought has
 * an entry. SetLinkIdsAsync separately loads a set of links to derive a color and type shared by
 * all of them for display.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Graphics;
using WelreLio.Sys;
using Venus.Controls;
using Venus.Controls.Dialogs;
using VulcanShared.Services;

namespace VulcanShared.Controls.Dialogs;

public partial class LinkMergeConflictDialog
{
	private BaseDialog _baseDialog = new BaseDialog();
	private MenuControl _linkTypesMenuControl;
	/// <summary>
	/// Both caches are keyed by linked thought id and filled only by InitializeAsync. A thought
	/// that fails to load is absent, so its row shows the raw id.
	/// </summary>
	private Dictionary<Guid, Thought> _thoughtsCache = [];
	private Dictionary<Guid, List<Link>> _linkTypesCache = [];
	private List<Link> _links;
	private Guid? _activeLinkedThoughtId;
	/// <summary>
	/// Non-null only when every loaded link shares the same type id or color; null means the values
	/// differ or no links were loaded.
	/// </summary>
	private Guid? _typeId;
	private Color? _color;

	// Outputs - track what user selected for each linked thought
	public Dictionary<Guid, Guid> ResolvedLinkTypes { get; private set; } = [];
	/// <summary>
	/// Holds the full link for the most recent pick of any thought and is overwritten on each pick,
	/// not kept per thought.
	/// </summary>
	public Link PrimaryLinkType;

	[CascadingParameter]
	public IInteractionContext InteractionContext { get; set; }

	[Inject]
	private ILocalizer Localizer { get; set; }

	[Inject]
	private IJSRuntime JS { get; set; }

	// This should be set with an async action.
	// This action gets called when the user clicks on the OK button
	public Func<Task> OnSubmitButtonClicked { get; set; }

	// ConflictLinksTypeIds: key = linked thought id, value = list of link type ids
	public Dictionary<Guid, List<Guid>> ConflictLinksTypeIds { get; set; }

	private BrainContext BrainContext => InteractionContext?.BrainContext;
	private Color? DefaultLinkColor => InteractionContext?.BrainSettings.Colors.LinkNormal;

	/// <summary>
	/// A shared color is drawn at half alpha. Otherwise the brain's normal link color is used, or
	/// an empty style when there is no interaction context.
	/// </summary>
	private string DefaultLinkTypeLinkColorStyle => _color.HasValue
		? _color.Value.ToCssRgba(0.5)
		: DefaultLinkColor?.ToCssRgba() ?? "";

	/// <summary>
	/// With keys {A, B} and only A resolved, this is false. A null dictionary also gives false.
	/// </summary>
	private bool IsSubmitEnabled => ConflictLinksTypeIds != null && ConflictLinksTypeIds.Keys.All(id => ResolvedLinkTypes.ContainsKey(id));

	public async Task SetLinkIdsAsync(HashSet<Guid> linksIds)
	{
		// Cleared first so that null ids or a missing context leave no links from an earlier call.
		_links = null;

		if (linksIds != null && BrainContext != null)
		{
			_links = (await BrainContext.GetLinksAsync(linksIds)).Links;
		}

		SetDefaultValues();
	}

	private void Reset()
	{
		_thoughtsCache.Clear();
		_linkTypesCache.Clear();
		_activeLinkedThoughtId = null;
		ResolvedLinkTypes.Clear();

		_links = null;
		_typeId = null;
		_color = null;

		PrimaryLinkType = null;
	}

	private async Task InitializeAsync()
	{
		if (ConflictLinksTypeIds == null || BrainContext == null)
		{
			return;
		}

		// Drops selections, caches, _links and the derived color, type and primary link left from
		// an earlier showing.
		Reset();

		SetDefaultValues();

		foreach (var linkedThoughtId in ConflictLinksTypeIds.Keys)
		{
			// Thoughts are fetched one at a time, and any response without a thought is skipped.
			var response = await BrainContext.GetThoughtAsync(linkedThoughtId);
			if (response.Thought != null)
			{
				_thoughtsCache[linkedThoughtId] = response.Thought;
			}
		}

		foreach (var kvp in ConflictLinksTypeIds)
		{
			var linkedThoughtId = kvp.Key;
			var linkTypeIds = kvp.Value;

			var linkTypesList = new List<Link>();
			foreach (var linkTypeId in linkTypeIds)
			{
				// Link types that fail to load are dropped, so a thought's list can be shorter
				// than its id list or even empty.
				var linkTypeResponse = await BrainContext.GetLinkAsync(linkTypeId, true);
				if (linkTypeResponse.Link != null)
				{
					linkTypesList.Add(linkTypeResponse.Link);
				}
			}
			_linkTypesCache[linkedThoughtId] = linkTypesList;
		}

		if (ConflictLinksTypeIds.Keys.Any())
		{
			// The first key in the dictionary's enumeration order becomes the active row.
			_activeLinkedThoughtId = ConflictLinksTypeIds.Keys.First();
		}
	}

	private void SetDefaultValues()
	{
		if (_links == null || _links.Count == 0)
		{
			return;
		}

		// set display values based on links;
		_color = _links[0].Color;

		// The color survives only if all links match the first one; red, red, blue gives null.
		foreach (var link in _links)
		{
			if (link.Color != _color)
			{
				_color = null;
				break;
			}
		}

		_typeId = _links[0].TypeId;
		foreach (var link in _links)
		{
			if (link.TypeId != _typeId)
			{
				_typeId = null;
				return;// if one of the link types is different, there is no value to set
			}
		}
	}

	private async Task SetLinkTypeAsync(LinkControl.LinkClickedEventArgs args)
	{
		if (!_activeLinkedThoughtId.HasValue)
		{
			return;
		}

		var selectedLinkId = args.LinkId;  // This is a LINK ID (link type link ID), not thought ID
		var linkResponse = await BrainContext.GetLinkAsync(selectedLinkId, true);
		PrimaryLinkType = linkResponse.Link;

		// Replaces any earlier choice for the same thought, so each thought keeps just its latest
		// pick.
		ResolvedLinkTypes[_activeLinkedThoughtId.Value] = selectedLinkId;

		_linkTypesMenuControl?.HideMenu();
		StateHasChanged();
	}

	private async Task<bool> SubmitAsync()
	{
		_baseDialog.Hide();

		if (OnSubmitButtonClicked != null)
		{
			await OnSubmitButtonClicked();
		}

		return false;
	}

	private void Cancel()
	{
		_baseDialog.Hide();
	}

	public async Task ShowAsync()
	{
		await InitializeAsync();
		// Initialization finishes before the dialog is shown, so the first render already sees
		// filled caches and an active row.
		_baseDialog.Show();
	}

	// UI Helper methods
	private void SetActiveLinkedThoughtId(Guid linkedThoughtId)
	{
		_activeLinkedThoughtId = linkedThoughtId;
		StateHasChanged();
	}

	private string GetLinkedThoughtRowClass(Guid linkedThoughtId)
	{
		var classes = "cursor-pointer border-b border-vapp-border hover:bg-vapp-btn-hover";

		if (_activeLinkedThoughtId == linkedThoughtId)
		{
			classes += " bg-vapp-btn-selected";
		}

		return classes;
	}

	private string GetThoughtDisplayName(Guid linkedThoughtId)
	{
		return _thoughtsCache.TryGetValue(linkedThoughtId, out var thought)
			? thought.CleanedUpName
			: linkedThoughtId.ToString();
	}

	private string GetCompletionIndicator(Guid linkedThoughtId)
	{
		return ResolvedLinkTypes.ContainsKey(linkedThoughtId) ? "✓" : "○";
	}

	private string GetCompletionIndicatorClass(Guid linkedThoughtId)
	{
		return ResolvedLinkTypes.ContainsKey(linkedThoughtId)
			? "text-vapp-accent-success"
			: "text-vapp-text-muted";
	}

	private List<Link> GetCurrentLinkTypesList()
	{
		if (!_activeLinkedThoughtId.HasValue)
		{
			return null;
		}

		return _linkTypesCache.TryGetValue(_activeLinkedThoughtId.Value, out var linkTypes) ? linkTypes : null;
	}

	/// <summary>
	/// Guid.Empty stands for "nothing chosen yet" for the active thought.
	/// </summary>
	private Guid GetCurrentSelectedLinkTypeId()
	{
		if (!_activeLinkedThoughtId.HasValue)
		{
			return Guid.Empty;
		}

		return ResolvedLinkTypes.TryGetValue(_activeLinkedThoughtId.Value, out var selectedId) ? selectedId : Guid.Empty;
	}

	private string GetCurrentLinkTypeName()
	{
		if (!_activeLinkedThoughtId.HasValue)
		{
			return Localizer["LinkMergeConflictDialog.SelectLinkType"];
		}

		// Get the resolved link ID for this thought
		if (ResolvedLinkTypes.TryGetValue(_activeLinkedThoughtId.Value, out var selectedLinkId))
		{
			// Find the link in the merged list to get the actual link type name
			var linkTypesList = GetCurrentLinkTypesList();
			// The name comes from the active thought's cached list. If the chosen id is not in
			// that list, the localized prompt is returned instead.
			var selectedLink = linkTypesList?.FirstOrDefault(lt => lt.Id == selectedLinkId);
			if (selectedLink != null)
			{
				return selectedLink.CleanedUpName;
			}
		}

		return Localizer["LinkMergeConflictDialog.SelectLinkType"];
	}
}
