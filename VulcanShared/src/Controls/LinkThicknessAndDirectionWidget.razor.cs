/*
 * Edits the thickness and direction of a set of links from one row: a thickness dropdown, a button
 * that cycles direction, and a one-way checkbox. Each handler first updates the component's own
 * parameter value. It then writes the new value to every link in Links through BrainContext, one
 * link at a time, and finally invokes OnPropertiesChanged so the parent can react. Thickness uses
 * -1 for the default choice and is otherwise sent as integer hundredths. Direction is packed into
 * an integer by SetLinksDirectionAsync, which both direction handlers reach through
 * UpdateLinkDirectionAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Client;
using WelreLio.Core.Model;
using Venus.Controls;
using Venus;
using Microsoft.Maui.Devices;
using WelreLio.Sys;
using VulcanShared.Control;

namespace VulcanShared.Controls;

public class LinkThicknessAndDirectionWidget : VenusComponentBase
{
	[Inject] private ILocalizer Localizer { get; set; }

	[Parameter] public List<Link> Links { get; set; }
	[Parameter] public double Thickness { get; set; }
	[Parameter] public DirectionBtnStatus Direction { get; set; }
	[Parameter] public bool IsOneWayLink { get; set; }
	[Parameter] public EventCallback OnPropertiesChanged { get; set; }

	[CascadingParameter] public IInteractionContext InteractionContext { get; set; }

	private BrainContext BrainContext => InteractionContext.BrainContext;

	private BasicSelectControl _linkThicknessControl;
	/// <summary>
	/// The -1 entry is the default option and is shown with the localized Default label instead of
	/// a number; the order here is the order of the dropdown.
	/// </summary>
	private double[] _linkThicknessArr = new[] { -1, 0.5, 1, 1.5, 2, 3, 5, 7, 11, 15 };
	private List<string> _linkThicknessOptions;

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "div");
		__builder.AddAttribute(1, "class", "flex flex-row place-items-center gap-2");
		__builder.OpenElement(2, "div");
		__builder.AddContent(3, Localizer["LinkEditDialog.Thickness"]);
		__builder.AddContent(4, ":");
		__builder.CloseElement();
		__builder.AddMarkupContent(5, "\n\t");
		__builder.OpenComponent<BasicSelectControl>(6);
		__builder.AddComponentParameter(7, "Options", _linkThicknessOptions);
		// The current Thickness is turned into the same string the options use, so the select can
		// match it; -1 shows as the Default label.
		__builder.AddComponentParameter(8, "InitialValue", GetThicknessDisplayString(Thickness));
		__builder.AddComponentParameter(9, "OnChange", EventCallback.Factory.Create<string>(this, HandleThicknessChanged));
		__builder.AddComponentReferenceCapture(10, (Action<object>)((object __value) => _linkThicknessControl = (BasicSelectControl)__value));
		__builder.CloseComponent();
		// AToB shows a right caret, BToA a left caret, and Equal, which means undirected, shows a
		// small circle.
		string btnIconName = Direction == DirectionBtnStatus.AToB
			? "caret-right"
			: Direction == DirectionBtnStatus.BToA
				? "caret-left"
				: "circle-small";
		__builder.OpenComponent<CompactButton>(11);
		__builder.AddComponentParameter(12, "OnClickCallback", EventCallback.Factory.Create(this, HandleToggleLinkDirection));
		__builder.AddComponentParameter(13, "Label", Localizer["LinkEditDialog.LinkDirection"]);
		__builder.AddComponentParameter(14, "FAIcon", btnIconName);
		__builder.CloseComponent();
		__builder.OpenElement(15, "label");
		__builder.AddAttribute(16, "class", "radio-check-label");
		__builder.OpenElement(17, "input");
		__builder.AddAttribute(18, "type", "checkbox");
		__builder.AddAttribute(19, "class", "checkbox");
		__builder.AddAttribute(20, "value", IsOneWayLink);
		__builder.AddAttribute(21, "checked", IsOneWayLink);
		// The change event args are not read; the handler just flips IsOneWayLink.
		__builder.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleToggleOneWayLink));
		__builder.CloseElement();
		__builder.AddContent(23, Localizer["LinkEditDialog.OneWay"]);
		__builder.CloseElement();
		__builder.CloseElement();
	}

	public enum DirectionBtnStatus { Equal, AToB, BToA }


	protected override void Initialize()
	{
		_linkThicknessOptions = new List<string>();
		foreach (var thickness in _linkThicknessArr)
		{
			_linkThicknessOptions.Add(GetThicknessDisplayString(thickness));
		}
	}

	private string GetThicknessDisplayString(double thickness)
	{
		if (thickness == -1)
			return Localizer["LinkEditDialog.Default"];
		// Format 0.# keeps at most one decimal and drops a trailing zero: 2 gives "2" and 1.5
		// gives "1.5". Current-culture formatting here matches the current-culture TryParse in
		// HandleThicknessChanged.
		return thickness.ToString("0.#");
	}

	private async Task HandleThicknessChanged(string selectedValue)
	{
		double linkThickness = -1;

		// Choosing the Default label, or any value that fails to parse, leaves linkThickness at
		// -1.
		if (selectedValue != Localizer["LinkEditDialog.Default"] &&
			double.TryParse(selectedValue, out double thickness))
		{
			linkThickness = thickness;
		}

		Thickness = linkThickness;
		// Values are stored as integer hundredths: 1.5 becomes 150 and 0.5 becomes 50, while -1
		// stays -1 instead of becoming -100.
		int thicknessIntValue = linkThickness == -1 ? (int)linkThickness : (int)(linkThickness * 100);

		// Links are saved one after another; an exception from one call stops the remaining links
		// and skips OnPropertiesChanged.
		foreach (Link l in Links)
		{
			await BrainContext.SetLinkThicknessAsync(thicknessIntValue, l.Id);
		}

		await OnPropertiesChanged.InvokeAsync();
	}

	private async Task HandleToggleLinkDirection()
	{
		// Cycle direction, then persist and notify.
		switch (Direction)
		{
			case DirectionBtnStatus.Equal:
				Direction = DirectionBtnStatus.AToB;
				break;
			case DirectionBtnStatus.AToB:
				Direction = DirectionBtnStatus.BToA;
				break;
			case DirectionBtnStatus.BToA:
				Direction = DirectionBtnStatus.Equal;
				break;
		}

		await UpdateLinkDirectionAsync();
		await OnPropertiesChanged.InvokeAsync();
	}

	private async Task HandleToggleOneWayLink()
	{
		// Turning one-way off does not reset Direction, so the links stay directed.
		IsOneWayLink = !IsOneWayLink;
		// Toggling one-way sets a directed AToB default when currently undirected.
		if (Direction == DirectionBtnStatus.Equal)
		{
			Direction = DirectionBtnStatus.AToB;
		}

		await UpdateLinkDirectionAsync();
		await OnPropertiesChanged.InvokeAsync();
	}

	private async Task UpdateLinkDirectionAsync()
	{
		// Only Equal counts as undirected; the one-way flag is passed through unchanged.
		bool isDirected = Direction != DirectionBtnStatus.Equal;
		await SetLinksDirectionAsync(isDirected, IsOneWayLink, Direction == DirectionBtnStatus.BToA);
	}

	private async Task SetLinksDirectionAsync(bool isDirected, bool isOneWay, bool isBtoA)
	{
		// -1 marks an undirected link, whatever isOneWay is. When directed, bit 1 is always set, 4
		// is added for one-way and 2 for BToA: AToB gives 1, AToB one-way gives 5, BToA gives 3,
		// and BToA one-way gives 7.
		int newDirection = -1;

		if (isDirected)
		{
			newDirection = 0;
			newDirection |= 1;
			if (isOneWay)
				newDirection |= 4;
			if (isBtoA)
				newDirection |= 2;
		}

		foreach (Link l in Links)
		{
			// The Link objects in Links get the new value as well, alongside the BrainContext call
			// for each one.
			l.Direction = newDirection;
			await BrainContext.SetLinkDirectionValueAsync(newDirection, l.Id);
		}
	}
}
