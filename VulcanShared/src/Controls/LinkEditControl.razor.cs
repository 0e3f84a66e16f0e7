/*
 * Renders an editor for one or more links: a type picker, colour and actions buttons, a label
 * input and a thickness and direction widget, all given the same loaded link list. After the first
 * render the ids in LinkIds are loaded through BrainContext, and SetDialogValues reduces the links
 * to shared values, using a blank or neutral value where they differ. Child widget callbacks and
 * the DataEvicted event both lead to UpdateAsync, which closes open menus, reloads the same links
 * and re-renders. Initialize subscribes to DataEvicted and Dispose unsubscribes, so the two calls
 * belong together.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Graphics;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using VulcanShared.Control;

namespace VulcanShared.Controls;

public class LinkEditControl : VenusComponentBase, IDisposable
{
	[Inject]
	PageContainerLocator PageContainerLocator { get; set; } = null!;

	[Inject]
	ILocalizer Localizer { get; set; } = null!;

	[Inject]
	IJSRuntime JS { get; set; } = null!;

	#region Parameters
	[Parameter]
	public Action? OnDeleteCallback { get; set; }

	[Parameter]
	public bool DisableLinkTypesControls { get; set; }

	/// <summary>
	/// The <see cref="LinkColorButton"/>, <see cref="SetLinkTypeWidget"/>, and <see
	/// cref="LinkActionsButton"/> widgets need to access Links individually, and because these 
	/// widget classes are BrainControlBase, setting the Links parameter of each causes 
	/// the control to fetch the links again, multiple times.
	/// </summary>
	[Parameter]
	public HashSet<Guid>? LinkIds
	{
		set; get;
	}

	[CascadingParameter]
	public required IInteractionContext InteractionContext { set; get; }
	#endregion

	#region Protected properties
	BrainContext BrainContext => InteractionContext.BrainContext;

	Color ThoughtTextCol => InteractionContext.BrainSettings.Colors.ThoughtText;

	string TextColorStyle =>
		$"color: {ThoughtTextCol.ToCssRgba()}; ";

	Color DefaultLinkColor => InteractionContext.BrainSettings.Colors.LinkNormal;
	/// <summary>
	/// When the links have no common colour, the settings' normal link colour is used; otherwise
	/// the shared colour is passed to ToCssRgba with 0.5.
	/// </summary>
	string DefaultLinkTypeLinkColorStyle => _color is null
		? DefaultLinkColor.ToCssRgba()
		: _color.Value.ToCssRgba(0.5);
	#endregion

	/* Links */
	List<Link>? _links = null;
	/// <summary>
	/// These fields hold the values shared by all loaded links, as computed by SetDialogValues, and
	/// are passed to the child widgets on each render.
	/// </summary>
	string? _label = null;
	Color? _color = null;
	/// <summary>
	/// Stored in hundredths-converted form, with -1 meaning the links differ or the value is -1 on
	/// every link.
	/// </summary>
	double _thickness;
	LinkThicknessAndDirectionWidget.DirectionBtnStatus _directionBtn;
	bool _isOneWayLink;
	Guid? _typeId;

	LinkColorButton? _linkColorButton = null;
	SetLinkTypeWidget? _setLinkTypeWidget = null;

	LinkActionsButton? _linkActionsButton = null;

	/// <summary>
	/// Starts true so that the first OnAfterRenderAsync focuses the label input; it is cleared
	/// afterwards, so focus is set only once.
	/// </summary>
	bool _isFocusPending = true;

	ElementReference _autofocusInputText;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "flex flex-col gap-2 p-2");

		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "flex");
		// With the type controls disabled the widget is not rendered, so _setLinkTypeWidget stays
		// null and UpdateAsync skips it through the null-conditional call.
		if (!DisableLinkTypesControls)
		{
			builder.OpenComponent<SetLinkTypeWidget>(4);
			builder.AddComponentParameter(5, "Links", _links);
			builder.AddComponentParameter(6, "TypeId", _typeId);
			builder.AddComponentParameter(7, "DefaultLinkTypeLinkColorStyle", DefaultLinkTypeLinkColorStyle);
			builder.AddComponentParameter(8, "OnLinkTypeChanged", EventCallback.Factory.Create(this, HandleLinkTypeChanged));
			builder.AddComponentReferenceCapture(9, value => _setLinkTypeWidget = (SetLinkTypeWidget)value);
			builder.CloseComponent();
		}
		builder.AddMarkupContent(10, "<div class=\"flex-grow\"></div>\n\t\t\n\t\t");

		builder.OpenComponent<ButtonGroup>(11);
		// The reference captures here fill _linkColorButton and _linkActionsButton, which
		// UpdateAsync uses to hide their menus.
		builder.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
		{
			content.OpenComponent<LinkColorButton>(13);
			content.AddComponentParameter(14, "Links", _links);
			content.AddComponentParameter(15, "OnColorSet", new Action<string>(HandleColorSet));
			content.AddComponentReferenceCapture(16, value => _linkColorButton = (LinkColorButton)value);
			content.CloseComponent();
			content.AddMarkupContent(17, "\n\t\t\t");
			content.OpenComponent<LinkActionsButton>(18);
			content.AddComponentParameter(19, "Links", _links);
			content.AddComponentParameter(20, "DisableLinkTypesControls", DisableLinkTypesControls);
			content.AddComponentReferenceCapture(21, value => _linkActionsButton = (LinkActionsButton)value);
			content.CloseComponent();
		}));
		builder.CloseComponent();
		builder.CloseElement();
		builder.AddMarkupContent(22, "\n\n\t");

		builder.OpenElement(23, "input");
		builder.AddAttribute(24, "spellcheck", "false");
		builder.AddAttribute(25, "class", "text-input");
		builder.AddAttribute(26, "type", "url");
		builder.AddAttribute(27, "value", _label);
		builder.AddAttribute(28, "placeholder", Localizer["LinkEditDialog.Label"]);
		// The DOM change event fires when the edit is committed, not on each keystroke, so one
		// name update is sent per edit.
		builder.AddAttribute(29, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
			async input => await HandleOnLabelInputAsync(input.Value!.ToString()!)));
		builder.AddElementReferenceCapture(30, value => _autofocusInputText = value);
		builder.CloseElement();
		builder.AddMarkupContent(31, "\n\n\t");

		builder.OpenComponent<LinkThicknessAndDirectionWidget>(32);
		builder.AddComponentParameter(33, "Links", _links);
		builder.AddComponentParameter(34, "Thickness", _thickness);
		builder.AddComponentParameter(35, "Direction", _directionBtn);
		builder.AddComponentParameter(36, "IsOneWayLink", _isOneWayLink);
		builder.AddComponentParameter(37, "OnPropertiesChanged", EventCallback.Factory.Create(this, HandleLinkPropertiesChanged));
		builder.CloseComponent();

		builder.CloseElement();
	}

	protected override void Initialize()
	{
		// Subscribe to the DataEvicted event so that we know when to refresh
		// data in case certain keys are pressed
		InteractionContext.DataEvicted += DataEvictedHandlerAsync;
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// LinkIds is read only on the first render; later reloads come from SetLinkIdsAsync or
		// UpdateAsync.
		if (firstRender)
		{
			await SetLinkIdsAsync(LinkIds);
		}

		// This runs after the links have loaded, because SetLinkIdsAsync is awaited first on the
		// first render.
		if (_isFocusPending)
		{
			// The input must have been rendered before can set focus on it. 
			// Focus on input for typing name immediately after opening this dialog.
			await _autofocusInputText.FocusAsync();

			_isFocusPending = false;
		}
	}

	async Task DataEvictedHandlerAsync(object sender, DataChangedEventArgs e)
	{
		await UpdateAsync();
	}

	public async Task SetLinkIdsAsync(HashSet<Guid>? linksIds)
	{
		// A null id set gives a null list, and SetDialogValues then returns early, leaving the
		// previous field values in place.
		_links = linksIds is not null
			? (await BrainContext.GetLinksAsync(linksIds)).Links
			: null;

		SetDialogValues();
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Reports 0 both before the links load and when the id set was null.
	/// </summary>
	public int LinkCount => _links?.Count ?? 0;

	async Task UpdateAsync()
	{
		// Before the links have loaded there is nothing to refresh; the load reads current values.
		if (_links is null) return;

		_linkColorButton?.HideMenu();
		_setLinkTypeWidget?.HideMenu();
		_linkActionsButton?.HideMenu();

		// Reloads by the ids of the links already held, not by the LinkIds parameter.
		var ids = _links!.Select(l => l.Id).ToList();
		var response = await BrainContext.GetLinksAsync(ids);

		// Update the descriptions
		_links = response.Links;
		SetDialogValues();

		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// If all selected links have the same property values, then
	/// the dialog's values will be set to that
	/// </summary>
	void SetDialogValues()
	{
		// An empty or missing list leaves every dialog field unchanged.
		if (_links is null || _links.Count == 0) return;

		_label = _links[0].CachedLabel;
		foreach (var link in _links)
		{
			if (link.CachedLabel != _label)
			{
				// Differing labels show an empty input, the same text a user would see for a blank
				// label.
				_label = "";
				break;
			}
		}

		_color = _links[0].Color;
		foreach (var link in _links)
		{
			if (link.Color != _color)
			{
				_color = null;
				break;
			}
		}

		// A thickness of -1 is kept as is; any other value is divided by 100, so 250 becomes 2.5.
		// Two links of 250 give 2.5, while 250 and 300 give -1.
		_thickness = (_links[0].Thickness == -1
			? _links[0].Thickness : _links[0].Thickness/100.0);
		foreach (var link in _links)
		{
			double lt = link.Thickness == -1 ? link.Thickness : link.Thickness/100.0;
			if (lt != _thickness)
			{
				_thickness = -1;
				break;
			}
		}

		_typeId = _links[0].TypeId;
		foreach (var link in _links)
		{
			if (link.TypeId != _typeId)
			{
				_typeId = null;
				break;
			}
		}

		// Each link maps to BToA, AToB or Equal; the first link sets the value the others are
		// compared against.
		_directionBtn = (Link.IsDirected(_links[0].Direction))
			? ((Link.IsDirectionBA(_links[0].Direction))
					? LinkThicknessAndDirectionWidget.DirectionBtnStatus.BToA
					: LinkThicknessAndDirectionWidget.DirectionBtnStatus.AToB)
			: LinkThicknessAndDirectionWidget.DirectionBtnStatus.Equal;
		// If any link differs from the first, the button falls back to Equal, the same status used
		// for undirected links.
		foreach (var link in _links)
		{
			var ld = Link.IsDirected(link.Direction) ?
				(Link.IsDirectionBA(link.Direction) 
					? LinkThicknessAndDirectionWidget.DirectionBtnStatus.BToA
					: LinkThicknessAndDirectionWidget.DirectionBtnStatus.AToB)
				: LinkThicknessAndDirectionWidget.DirectionBtnStatus.Equal;
			if (ld != _directionBtn)
			{
				_directionBtn = LinkThicknessAndDirectionWidget.DirectionBtnStatus.Equal;
				break;
			}
		}

		_isOneWayLink = Link.IsOneWay(_links[0].Direction);
		// Mixed one-way and two-way links show as not one-way.
		foreach (var link in _links)
		{
			if (Link.IsOneWay(link.Direction) != _isOneWayLink)
			{
				_isOneWayLink = false;
				break;
			}
		}
	}

	async Task HandleOnLabelInputAsync(string value)
	{
		// After trimming, an all-whitespace entry counts as empty.
		value = value.Trim();
		if (value.Length == 0)
		{
			// If any link is a type link then can't delete its label (title)
			if (_links!.Any(l => l.Kind == LinkKind.Type))
			{
				return;
			}
		}

		_label = value;

		// Names are set one link at a time, each call awaited before the next.
		foreach (var link in _links!)
		{
			await BrainContext.SetLinkNameAsync(_label, link.Id);
		}
	}

	/// <summary>
	/// The widget has already applied its change; the reload brings the dialog's shared values up
	/// to date.
	/// </summary>
	async Task HandleLinkPropertiesChanged()
	{
		await UpdateAsync();
	}

	/// <summary>
	/// The type change is already stored by the widget; reloading refreshes the fields derived from
	/// the links.
	/// </summary>
	async Task HandleLinkTypeChanged()
	{
		await UpdateAsync();
	}

	void HandleColorSet(string colorString)
	{
		// Actual setting has already been done.
	}

	public void Dispose()
	{
		// Removes the handler added in Initialize so the context no longer calls back into this
		// component.
		InteractionContext.DataEvicted -= DataEvictedHandlerAsync;
	}
}
