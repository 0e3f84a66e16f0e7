/*
 * Drives a four-quadrant radial menu sized by SizeInPixels. On first render it hands the script a
 * reference to itself, then activates the menu after every render. The script calls the quadrant
 * and close methods back, and each one fires a haptic click and then the matching optional Action.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Reflection;
using WelreLio.Sys;
using Venus.Helpers;

namespace Venus.Controls;

public partial class RadialMenu : ComponentBase
{
	[Inject] private ILocalizer Localizer { get; set; }
	[Inject] private VenusSession VenusSession { get; set; }
	[Inject] private VenusJS VenusJS { get; set; }

	[Parameter]
	public bool IsDeku { get; set; }
	[Parameter]
	public int SizeInPixels { get; set; } = 200;
	[Parameter]
	public int ZIndex { get; set; } = 10;
	[Parameter]
	public float XPos { get; set; }
	[Parameter]
	public float YPos { get; set; }

	[Parameter]
	public Action OnTopQuadrantSelected { get; set; }
	[Parameter]
	public Action OnBottomQuadrantSelected { get; set; }
	[Parameter]
	public Action OnLeftQuadrantSelected { get; set; }
	[Parameter]
	public Action OnRightQuadrantSelected { get; set; }
	[Parameter]
	public Action OnMenuClosedWithoutQuadrantSelected { get; set; }

	private string MainContainerSize 
		=> $"{SizeInPixels.ToCss()}px";

	/// <summary>
	/// Integer division, so a size of 200 gives 66px.
	/// </summary>
	private string InnerCircleSize
		=> $"{(SizeInPixels / 3).ToCss()}px";

	/// <summary>
	/// For a size of 200, RadiusOuter is 100, RadiusInner is about 33.33, and LineLength is about
	/// 66.67.
	/// </summary>
	private double RadiusOuter
		=> SizeInPixels / 2d;
	private double RadiusInner
		=> SizeInPixels / (double)3 / 2d;

	private string RInnerPx
		=> RadiusInner.ToCss() + "px";   // adjust to the gap from center you want
	private double LineLength
		=> RadiusOuter - RadiusInner;
	private string LineLengthPx
		=> LineLength.ToCss() + "px";
	private static string LineThickness => "2px";

	/// <summary>
	/// Activation runs after every render, not only the first. For iOS users FireHapticClick is
	/// also called on each render, though it acts only when IsDeku is set.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (firstRender)
			await VenusJS.RadialMenuJSInvokeVoidAsync("init", DotNetObjectReference.Create(this));

		if (VenusSession.IsIosUser)
			FireHapticClick();

		await VenusJS.RadialMenuJSInvokeVoidAsync("activateMenu");
	}

	/// <summary>
	/// Asks the script to turn the menu off; nothing here changes component state.
	/// </summary>
	public async Task DeactivateMenuAsync()
	{
		await VenusJS.RadialMenuJSInvokeVoidAsync("deactivateMenu");
	}

	/// <summary>
	/// Every quadrant callback fires the haptic click first, then invokes its Action, which may be
	/// null.
	/// </summary>
	[JSInvokable]
	[Obfuscation(Exclude = true)]
	public void TopQuadrantSelected()
	{
		FireHapticClick();
		OnTopQuadrantSelected?.Invoke();
	}

	[JSInvokable]
	[Obfuscation(Exclude = true)]
	public void BottomQuadrantActivated()
	{
		FireHapticClick();
		OnBottomQuadrantSelected?.Invoke();
	}

	[JSInvokable]
	[Obfuscation(Exclude = true)]
	public void LeftQuadrantActivated()
	{
		FireHapticClick();
		OnLeftQuadrantSelected?.Invoke();
	}

	[JSInvokable]
	[Obfuscation(Exclude = true)]
	public void RightQuadrantActivated()
	{
		FireHapticClick();
		OnRightQuadrantSelected?.Invoke();
	}

	/// <summary>
	/// Triggers a MAUI long-press haptic only when IsDeku is true.
	/// </summary>
	private void FireHapticClick()
	{
		if (IsDeku)
			Microsoft.Maui.Devices.HapticFeedback.Perform(Microsoft.Maui.Devices.HapticFeedbackType.LongPress);
	}

	/// <summary>
	/// Unlike the quadrant callbacks, closing without a selection fires no haptic.
	/// </summary>
	[JSInvokable]
	[Obfuscation(Exclude = true)]
	public void MenuClosedWithoutQuadrantSelected()
	{
		OnMenuClosedWithoutQuadrantSelected?.Invoke();
	}
}
