/*
 * Renders one link type by handing its Link, default colour style and selection flag straight to a
 * LinkControl. It passes LinkControl's click event, with its LinkClickedEventArgs, on to
 * OnLinkTypeClickedCallback, and has no state or logic of its own.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Core.Model;

namespace VulcanShared.Controls;

public class LinkTypeControl : ComponentBase
{
	[Parameter] public Link LinkType { get; set; }
	[Parameter] public bool IsSelected { get; set; }
	[Parameter] public string DefaultLinkColorStyle { get; set; }
	[Parameter] public EventCallback<LinkControl.LinkClickedEventArgs> OnLinkTypeClickedCallback { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<LinkControl>(0);
		__builder.AddComponentParameter(1, "Link", (object)LinkType);
		__builder.AddComponentParameter(2, "DefaultLinkColorStyle", (object)DefaultLinkColorStyle);
		__builder.AddComponentParameter(3, "IsSelected", (object)IsSelected);
		__builder.AddComponentParameter(4, "OnLinkClickedCallback", (object)EventCallback.Factory.Create<LinkControl.LinkClickedEventArgs>(this, OnLinkTypeClickedCallback));
		__builder.CloseComponent();
	}
}
