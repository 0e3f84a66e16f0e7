/*
 * Renders a full-screen overlay with the logo above a spinner, sitting above other content through
 * a high z-index. The overlay stays in the markup whether or not IsVisible is set, and only its
 * CSS classes change. Showing it is instant, while hiding it fades it out over 500 ms and turns
 * off pointer events so the page underneath can be clicked. Update lets outside code ask for a
 * re-render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VulcanShared.Controls;

public class LogoSplashScreen : ComponentBase
{
	[Parameter] public bool IsVisible { get; set; } = false;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		// The duration class depends on the direction. Appearing uses duration-0, so the splash
		// covers the page at once. Disappearing uses duration-500, so it fades out, and
		// pointer-events-none stops the transparent layer from taking clicks during and after the
		// fade.
		builder.AddAttribute(1, "class", "absolute inset-0 z-[1000] flex items-center justify-center w-screen h-screen bg-vapp-surface-2 transition ease-out " + (IsVisible ? "duration-0 opacity-100" : "duration-500 opacity-0 pointer-events-none"));
		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "relative w-1/3");
		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "flex flex-col gap-8 items-center justify-center");
		builder.OpenComponent<WelreLioLogo>(6);
		builder.AddComponentParameter(7, "ShowFullLogoOnNarrowScreens", true);
		builder.AddComponentParameter(8, "ExtraClasses", "w-full");
		builder.CloseComponent();
		builder.OpenComponent<Venus.Controls.Spinner>(10);
		builder.AddComponentParameter(11, "Size", "40px");
		builder.AddComponentParameter(12, "BackColorClasses", "border-vapp-border");
		builder.AddComponentParameter(13, "ForeColorClasses", "border-t-vapp-accent-primary");
		builder.CloseComponent();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	public void Update()
	{
		// InvokeAsync runs StateHasChanged through the component's dispatcher, so Update can be
		// called from code that is not running on the renderer's context.
		InvokeAsync(StateHasChanged);
	}
}
