using WelreLio.Client;
using Venus;
using Venus.Controls;
using Venus.Model;
using VulcanShared.Pages.BrainView;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
namespace VulcanShared.Controls;

public partial class PropertiesDisplay : VenusComponentBase
{
	#region [Properties]

	private SetLinkTypeWidget? _setLinkTypeWidget;
	private SetThoughtTypeWidget? _setThoughtTypeWidget;
	private ThoughtListMenuControl? _setThoughtTagsWidget;
	private ContextPopover? _contextPopover;
	private DotNetObjectReference<PropertiesDisplay>? _objRef;
	private ItemTree<Thought>? _tags;
	private Link? _link;
	private List<Link>? _links;
	/// <summary>
	/// Set by HeroImageSection. "white" darkens the blurred backdrop with brightness-75, and any
	/// other value brightens it with brightness-125.
	/// </summary>
	private string _heroTextColor = "white";

	/// <summary>
	/// Unique instance identifier to prevent SwapControl ElementId collisions between parent and child.
	/// </summary>
	private readonly string _instanceId = Guid.NewGuid().ToString("N");

	[CascadingParameter]
	public IInteractionContext? InteractionContext { get; set; }

	/// <summary>
	/// Indicates whether this properties display is inside the content area (below the nav SwapControl),
	/// rather than in the header SwapControl at the top.
	/// </summary>
	[CascadingParameter(Name = "IsInContentArea")]
	public bool IsInContentArea { get; set; }

	[Parameter]
	public ContentEntityContext? EntityContext { get; set; }

	public EntityIconNameAndLabel? EntityIconNameAndLabel;

	/// <summary>
	/// Callback invoked when the properties display background is double-clicked.
	/// </summary>
	[Parameter]
	public EventCallback OnBackgroundDoubleClick { get; set; }

	/// <summary>
	/// Callback invoked when the user submits (presses Enter in the thought name field).
	/// </summary>
	[Parameter]
	public Action? OnSubmit { get; set; }

	/// <summary>
	/// Callback invoked when the user presses ArrowDown in the thought name/label text field.
	/// The first parameter is the name caret X position, the second indicates descent priority.
	/// </summary>
	[Parameter]
	public Func<double?, bool, Task>? OnNavigateDownToNote { get; set; }

	[Parameter]
	public bool ShowEditControlsOnHover { get; set; }

	/// <summary>
	/// Callback invoked when the focused field changes (e.g., "name", "label", or null for no left controls).
	/// </summary>
	[Parameter]
	public Func<string, Task>? OnFieldFocusChanged { get; set; }

	/// <summary>
	/// When true, suppresses standalone hero image rendering. Used when a wrapper
	/// is already providing the hero image.
	/// </summary>
	[Parameter]
	public bool DisableHeroImage { get; set; }

	[Parameter]
	public string? Class { get; set; }

	private bool CanWrite => InteractionContext.CanWrite;

	private BrainContext BrainContext => InteractionContext.BrainContext;

	private bool AllowPro => InteractionContext.AllowPro;

	[Inject]
	private IServiceProvider ServiceProvider { get; set; }

	private IEnumerable<Guid> SelectedTagIds => EntityContext?.Thought?.TagIds?.ToArray() ?? [];

	private string DefaultLinkTypeLinkColorStyle => _link?.Color != null // Whether the link has an explicit color set.
		? _link.Color.Value.ToCssRgba(0.5) // If the link has an explicit color set, use it with 50% opacity.
		: InteractionContext.BrainSettings.Colors.LinkNormal.ToCssRgba(1);

	/// <summary>
	/// True when a hero image is shown in the content area.
	/// Returns false when <see cref="DisableHeroImage"/> is set, since the wrapper provides the hero elsewhere.
	/// </summary>
	private bool HasHeroImage => EntityContext != null
		&& IsInContentArea
		&& EntityContext.HasHeroQualifyingImage
		&& !DisableHeroImage;

	/// <summary>
	/// Dynamically generated ElementId for the SwapControl containing the properties display.
	/// </summary>
	private string SwapControlContainerId => $"swap-control-container-{_instanceId}";

	/// <summary>
	/// Never pinned on phones. It also unpins while the soft keyboard is visible, and
	/// OnSoftKeyboardVisibilityChangedAsync re-renders when that changes.
	/// </summary>
	private bool IsPinnedHeader =>
		IsInContentArea &&
		ClientInfo.UserSettings.PinnedThoughtPropertiesDisplay &&
		!VenusSession.IsPhoneUser &&
		!VenusSession.IsSoftKeyboardVisible;

	private string ContainerClasses
	{
		get
		{
			var headerClasses = IsPinnedHeader
				? "border-b border-vusr-border"
				: "";

			return $"group/tpd flex flex-col {headerClasses} flex-shrink-0 w-full transition duration-300 ease-out";
		}
	}

	/// <summary>
	/// When true, edit controls are always visible instead of being hidden until hover or focus.
	/// </summary>
	private bool AlwaysShowEditControls =>
		ClientInfo.UserSettings.AlwaysShowEditControls ||
		VenusSession.IsPhoneUser ||
		!IsInContentArea ||
		!CanWrite;

	/// <summary>
	/// True on phone when the mobile-specific collapse button visibility setting is OnHoverOrSelect.
	/// </summary>
	private bool _collapseButtonsHiddenOnPhone =>
		VenusSession.IsPhoneUser && ClientInfo.UserSettings.TouchCollapseButtonVisibility == OutlineCollapseButtonVisibility.OnHoverOfText;

	/// <summary>
	/// Hover reveal applies when the parent asks for it or after a menu or focus event has turned
	/// it on for this instance.
	/// </summary>
	private bool EffectiveShowEditControlsOnHover => ShowEditControlsOnHover || _enableHoverTemporarily;

	private string CollapsibleControlsClass
	{
		get
		{
			// Precedence: always-show, an open menu or a focused name or label keep the controls
			// fully shown. Otherwise hover can reveal them, capped at max-h-20. Otherwise they
			// stay collapsed to zero height and ignore pointer events.
			if (AlwaysShowEditControls || _isAnyMenuOpen || _isNameOrLabelFocused)
				return "";

			if (EffectiveShowEditControlsOnHover)
				return "overflow-hidden max-h-0 opacity-0 pointer-events-none group-hover/tpd:overflow-visible group-hover/tpd:max-h-20 group-hover/tpd:opacity-100 group-hover/tpd:pointer-events-auto";

			return "overflow-hidden max-h-0 opacity-0 pointer-events-none";
		}
	}

	private string EditControlVisibilityClasses
	{
		get
		{
			// Same precedence as CollapsibleControlsClass, but only opacity and pointer events
			// change, so the layout space is kept.
			if (AlwaysShowEditControls || _isAnyMenuOpen || _isNameOrLabelFocused)
				return "";

			if (EffectiveShowEditControlsOnHover)
				return "transition-opacity duration-150 ease-out opacity-0 pointer-events-none group-hover/tpd:opacity-100 group-hover/tpd:pointer-events-auto";

			return "transition-opacity duration-150 ease-out opacity-0 pointer-events-none";
		}
	}

	private string ControlsGapClass
	{
		get
		{
			// The gap collapses together with the controls, so hidden rows leave no empty 1.5
			// spacing.
			if (AlwaysShowEditControls || _isAnyMenuOpen || _isNameOrLabelFocused)
				return "gap-1.5";

			if (EffectiveShowEditControlsOnHover)
				return "gap-0 group-hover/tpd:gap-1.5";

			return "gap-0";
		}
	}

	private string PrivacyButtonTitle
	{
		get
		{
			if (EntityContext?.Thought?.ACType == (int)ACType.Private)
				return Localizer["BrainPage.Private"];

			if (EntityContext?.Thought?.ACType == (int)ACType.Public)
				return Localizer["BrainPage.Public"];

			return string.Empty;
		}
	}

	private string PrivacyButtonFAIcon
	{
		get
		{
			if (EntityContext?.Thought?.ACType == (int)ACType.Private)
				return "fas fa-lock";

			if (EntityContext?.Thought?.ACType == (int)ACType.Public)
				return "fas fa-lock-open";

			return "";
		}
	}

	private string PrivacyButtonColorClass
	{
		get
		{
			if (EntityContext?.Thought?.ACType == (int)ACType.Private)
				return "text-vapp-warning";

			return "";
		}
	}

	/// <summary>
	/// The home thought, Task thoughts and TopicReceptacle thoughts keep the privacy button
	/// disabled while they are public.
	/// </summary>
	private bool MustRemainPublic => BrainContext.Brain.HomeThoughtId == EntityContext?.Thought?.Id
		|| EntityContext?.Thought?.Kind is ThoughtKind.System or ThoughtKind.Tag;

	private string OpacityStyle
	{
		get
		{
			// Safari macOS: scaleX/scaleY animation on child elements can paint outside the overflow-hidden parent
			// due to GPU compositing layer bleed. opacity:0.999 forces the parent to composite at higher precision,
			// eliminating crop without changing perceived transparency. Not needed on Windows/iOS.
			if (VenusSession.IsMacOsUser)
				return "opacity: 0.999;";

			return "";
		}
	}

	#endregion

	#region [Initialization]

	protected override async Task InitializeAsync()
	{
		if (InteractionContext != null)
		{
			// The flag records that these handlers were attached, so Dispose removes them only
			// when InteractionContext was present at startup.
			InteractionContext.CascadingStateChange += CascadingStateChangeHandler;
			InteractionContext.DataEvicted += DataEvictedHandlerAsync;
			_isSubscribedToCascadingState = true;
		}

		FocusManager.OnFocusChanged += OnFocusManagerChanged;
		VenusSession.SoftKeyboardVisibilityChangedAsync += OnSoftKeyboardVisibilityChangedAsync;

		if (EntityContext?.IsThought ?? false)
		{
			_tags = await BrainContext.GetThoughtTagTreeAsync();
		}
		else if ((EntityContext?.IsLink ?? false) && EntityContext.EntityId != Guid.Empty)
		{
			await LoadLinkDataAsync();
		}
	}

	protected override Task OnParametersSetAsync()
	{
		// Runs on every parameter set, so switching EntityContext to another link reloads its
		// data.
		if (EntityContext?.IsLink == true && EntityContext.EntityId != Guid.Empty)
		{
			return LoadLinkDataAsync();
		}

		return Task.CompletedTask;
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (firstRender)
		{
			// Created once on the first render and handed to script, so background double-clicks
			// on "thought-properties-display" can call OnToolbarBackgroundDoubleClick. Dispose
			// releases it only after the handler is unregistered.
			_objRef = DotNetObjectReference.Create(this);
			await VenusJS.VenusUtilsInvokeVoidAsync("registerToolbarBackgroundDoubleClick", "thought-properties-display", _objRef);

			// In non-content mode (header mode), auto-focus the entity name/label field
			// so the user can immediately start typing without clicking first.
			if (!IsInContentArea)
			{
				// Header mode always takes the non-hero branch because HasHeroImage requires
				// IsInContentArea. This reference therefore comes from that branch's
				// EntityIconNameAndLabel.
				await EntityIconNameAndLabel!.FocusEntityNameAsync();
			}
		}
	}

	private void CascadingStateChangeHandler(object? sender, EventArgs e) => StateHasChanged();

	/// <summary>
	/// Triggers a re-render when the soft keyboard visibility changes, so that
	/// <see cref="IsPinnedHeader"/> reflects the current keyboard state.
	/// </summary>
	private Task OnSoftKeyboardVisibilityChangedAsync(object? sender, EventArgs e) =>
		InvokeAsync(StateHasChanged);

	private Task OnFocusManagerChanged(FocusedArea focusedArea, bool autoFocusEditor, bool scrollIntoView)
	{
		// The hover reveal turned on by an open menu or a focused name field stays on after the
		// menu closes. It is cleared only when focus moves to the entity bar, outline or
		// navigation.
		if (_enableHoverTemporarily && focusedArea is FocusedArea.ContentAreaProperties or FocusedArea.Plex)
		{
			_enableHoverTemporarily = false;
			// Focus events can arrive off the render context, so the re-render is marshalled
			// through InvokeAsync.
			InvokeAsync(StateHasChanged);
		}

		return Task.CompletedTask;
	}

	private async Task DataEvictedHandlerAsync(object? sender, DataChangedEventArgs e)
	{
		// Only handle link evictions. When a link's data is evicted (e.g., from a sync
		// triggered by the other device changing the link's type), reload from cache
		// so the UI updates with the new type.
		if (EntityContext.IsLink && e.Evictor is not null && e.Evictor.Links is not null &&
			e.Evictor.Links.Any(link => link.Id == EntityContext.EntityId))
		{
			await LoadLinkDataAsync();
			await InvokeAsync(StateHasChanged);
		}
	}

	private void HandleSubmit() => OnSubmit?.Invoke();

	private Task HandleHeroTextColorChanged(string color)
	{
		_heroTextColor = color;
		StateHasChanged();
		return Task.CompletedTask;
	}

	private async Task LoadLinkDataAsync()
	{
		var linkResponse = await BrainContext.GetLinkAsync(EntityContext.EntityId, true);

		// When the response has no link, the previous _link and _links stay in place.
		if (linkResponse.Link != null)
		{
			_link = linkResponse.Link;
			// Wrapped in a one-item list because the link widgets take a list of links.
			_links = [_link];
		}
	}

	private async Task HandleLinkTypeChanged() => await HandleLinkPropertiesChanged();

	/// <summary>
	/// Runs without awaiting on the thread pool. HandleLinkPropertiesChanged re-renders through
	/// InvokeAsync, so the state change still reaches the render context.
	/// </summary>
	private void HandleLinkColorSet(string colorString) => _ = Task.Run(async () => await HandleLinkPropertiesChanged());

	private async Task HandleLinkPropertiesChanged()
	{
		// Reload link data from server
		await LoadLinkDataAsync();

		// Trigger a page re-render to show the updated color/type
		await InvokeAsync(StateHasChanged);
	}

	private Task HandleContextMenuCommandClickedAsync(string commandId)
	{
		// Context menu commands are handled by the menu itself; this only closes the popover.
		_contextPopover?.HidePopover();
		return Task.CompletedTask;
	}

	private async Task ToggleThoughtDetailsVisibilityAsync()
	{
		// RerenderAsync lets every control that reads ShowThoughtDetailsSection pick up the new
		// value, not only this one.
		var newValue = !InteractionContext.ClientInfo.UserSettings.ShowThoughtDetailsSection;
		ClientInfo.SetUserSettingAndSave(UserSettingType.ShowThoughtDetailsSection, newValue);

		await InteractionContext.RerenderAsync(true);
	}

	private async Task ToggleThoughtPrivacyAsync()
	{
		if (EntityContext?.Thought == null)
			return;

		// Only the Public to Private direction is blocked. A Private thought that must remain
		// public can still be switched back to Public.
		if (MustRemainPublic && EntityContext.Thought.ACType == (int)ACType.Public)
			return;

		// ACType values other than Public and Private have no case, so the click leaves them
		// unchanged.
		switch (EntityContext.Thought.ACType)
		{
			case (int)ACType.Public:
				await BrainContext.SetThoughtAcTypeAsync([EntityContext.Thought.Id], (int)ACType.Private);
				break;

			case (int)ACType.Private:
				await BrainContext.SetThoughtAcTypeAsync([EntityContext.Thought.Id], (int)ACType.Public);
				break;
		}
	}

	private Task ToggleThoughtTag(Guid tagId)
	{
		if (EntityContext?.Thought == null)
			return Task.CompletedTask;

		// The local TagIds change comes first so the next render shows it at once. The server
		// change is only queued and is applied when the tag menu closes. Removing a tag never
		// needs AllowPro; adding one does.
		if (EntityContext.Thought.TagIds.Contains(tagId))
		{
			EntityContext.Thought.TagIds.Remove(tagId);
			BrainContext.QueueTagRemoval(EntityContext.Thought.Id, tagId);
		}
		else
		{
			if (!AllowPro)
			{
				PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.TypesAndTags);
				return Task.CompletedTask;
			}

			EntityContext.Thought.TagIds.Add(tagId);
			BrainContext.QueueTagAddition(EntityContext.Thought.Id, tagId);
		}

		StateHasChanged();
		return Task.CompletedTask;
	}

	private async Task CreateNewTagAndAssignToActiveThoughtAsync(string thoughtName)
	{
		if (!AllowPro)
		{
			PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.TypesAndTags);
			return;
		}

		if (EntityContext?.Thought == null)
			return;

		// The new tag is created as a Tag child of the current thought. That kind
		// makes MustRemainPublic true for it. Every thought in the response is assigned as a tag.
		var response = await BrainContext.CreateThoughtAsync(EntityContext.Thought.Id,
			LinkRelation.Child,
			thoughtName,
			ThoughtKind.Tag,
			null,
			ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation,
			true,
			activate: false);
		if (response.IsSuccess())
		{
			foreach (var thought in response.Thoughts)
			{
				EntityContext.Thought.TagIds.Add(thought.Id);
				BrainContext.QueueTagAddition(EntityContext.Thought.Id, thought.Id);
			}
			StateHasChanged();
		}
	}

	/// <summary>
	/// Wraps OnMenuToggled for the tags menu to apply pending tag changes when the menu closes.
	/// This ensures the UI picks up the new tags immediately without waiting for the background batch queue.
	/// </summary>
	private async Task OnTagsMenuToggled(bool isOpen)
	{
		// Menu state is updated before the await so the controls stay visible, or collapse,
		// without waiting for the tag changes to be applied.
		await OnMenuToggled(isOpen);
		if (!isOpen && EntityContext?.Thought != null)
		{
			await BrainContext.ApplyPendingTagChangesAsync();
		}
	}

	private Task OnMenuToggled(bool isOpen)
	{
		_isAnyMenuOpen = isOpen;
		if (isOpen)
			_enableHoverTemporarily = true;
		StateHasChanged();
		return Task.CompletedTask;
	}

	private bool _isAnyMenuOpen;
	private bool _isNameOrLabelFocused;
	private bool _enableHoverTemporarily;
	private ShareMenuButton? _shareMenuButton;
	private bool _isShareHighlighted;
	private bool _isSubscribedToCascadingState;

	private void HandleShareStatusChanged(bool isShared)
	{
		_isShareHighlighted = isShared;
		StateHasChanged();
	}

	private Task HandleNameOrLabelFocusChanged(bool isFocused)
	{
		_isNameOrLabelFocused = isFocused;
		if (isFocused)
			_enableHoverTemporarily = true;
		StateHasChanged();
		return Task.CompletedTask;
	}

	private Task HandleFieldFocusChanged(string fieldName)
	{
		// With no callback set this completes immediately.
		return OnFieldFocusChanged?.Invoke(fieldName) ?? Task.CompletedTask;
	}

	/// <summary>
	/// Called when the user double-clicked the background of the properties display,
	/// outside of any inner controls (name field, buttons, icons, etc.).
	/// </summary>
	[JSInvokable]
	[System.Reflection.Obfuscation(Exclude = true)]
	public async Task OnToolbarBackgroundDoubleClick()
	{
		if (OnBackgroundDoubleClick.HasDelegate)
		{
			await OnBackgroundDoubleClick.InvokeAsync();
		}
	}

	public void Dispose()
	{
		if (_isSubscribedToCascadingState && InteractionContext != null)
		{
			InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;
			InteractionContext.DataEvicted -= DataEvictedHandlerAsync;
			_isSubscribedToCascadingState = false;
		}
		FocusManager.OnFocusChanged -= OnFocusManagerChanged;
		VenusSession.SoftKeyboardVisibilityChangedAsync -= OnSoftKeyboardVisibilityChangedAsync;

		// Unregister and clean up the DotNetObjectReference for the double-click callback on the next render.
		VenusJS.QueueActionOnNextRender(async () =>
		{
			await VenusJS.VenusUtilsInvokeVoidAsync("unregisterToolbarBackgroundDoubleClick", "thought-properties-display");
			_objRef?.Dispose();
		});
	}

	/// <summary>
	/// Opens the link type selector if a link is displayed, or the thought type selector if a thought is displayed.
	/// This method can be invoked from outside the component.
	/// </summary>
	public void ActivateTypeMenu()
	{
		// Closes the tag menu first so only one of the type and tag menus is open.
		_setThoughtTagsWidget?.Close();

		if (EntityContext.IsLink)
		{
			_setLinkTypeWidget?.OpenTypeMenu();
		}
		else
		{
			_setThoughtTypeWidget?.OpenTypeMenu();
		}
	}

	/// <summary>
	/// Opens the tag widget, which can be invoked from outside the component.
	/// </summary>
	public void ActivateTagMenu()
	{
		// Closes whichever type menu matches the entity kind before opening tags.
		if (EntityContext.IsLink)
		{
			_setLinkTypeWidget?.HideMenu();
		}
		else
		{
			_setThoughtTypeWidget?.CloseTypeMenu();
		}

		_setThoughtTagsWidget?.Open();
	}

	#endregion
}
