/*
 * Renders the top toolbar area in one of two layouts, chosen on every render by
 * InteractionContext.IsTouring. During a tour it wraps BrainToolbar in a TopToolbarTemplate with
 * the tour name, an exit button and previous and next arrows. Outside a tour it renders both
 * BrainToolbar and BrainToolbarCompact and lets CSS breakpoints show one of them. Initialize
 * subscribes to the context's CascadingStateChange so the layout re-renders when tour state
 * changes, and Dispose removes that subscription. The BrainToolbar property is filled by a
 * component reference capture, so it stays unset until the toolbar has rendered at least once.
 */
using Microsoft.AspNetCore.Components;
using Venus;
using Venus.Controls;
using Venus.Controls.Toolbar;
using WelreLio.Sys;
using WelreLio.Core;
using VulcanShared.Controls.Toolbars;

namespace VulcanShared.Controls;

public class ToolbarSection : VenusComponentBase, IDisposable
{
	/// <summary>
	/// Initialize and Dispose dereference this without a null check, so it must be cascaded by an
	/// ancestor.
	/// </summary>
	[CascadingParameter] public IInteractionContext InteractionContext { get; set; } = null!;
	[Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;
	[Inject] private VenusJS VenusJS { get; set; } = null!;
	[Inject] private ILocalizer Localizer { get; set; } = null!;

	/// <summary>
	/// Reference to the BrainToolbar component. Exposed so MainPage can invoke methods like LoadMenuDataAsync.
	/// </summary>
	public BrainToolbar BrainToolbar { get; set; } = null!;

	protected override void Initialize()
	{
		// Paired with the removal in Dispose; without it the context would keep this component
		// alive and keep re-rendering it.
		InteractionContext.CascadingStateChange += CascadingStateChangeHandler;
	}

	private void CascadingStateChangeHandler(object source, EventArgs args)
	{
		// InvokeAsync moves StateHasChanged onto the renderer's dispatcher, since the event may be
		// raised from outside it.
		InvokeAsync(StateHasChanged);
	}

	public void Dispose()
	{
		InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;
	}

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		// Switching between the two branches creates a new BrainToolbar instance, and the
		// reference capture then replaces the BrainToolbar property.
		if (InteractionContext.IsTouring)
		{
			__builder.OpenComponent<TopToolbarTemplate>(0);
			__builder.AddComponentParameter(1, "BackgroundAttributes", "bg-vapp-surface-3");
			__builder.AddComponentParameter(2, "AdjustForSideBar", false);
			__builder.AddComponentParameter(3, "MaxWidthClass", "");
			__builder.AddComponentParameter(4, "PaddingClass", "");
			// Vulcan platforms get a 120px bar, others 80px.
			__builder.AddComponentParameter(5, "HeightClass", BackendPlatformInfo.IsVulcan ? "h-[120px]" : "h-[80px]");
			__builder.AddAttribute(6, "Center", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
				__builder2.OpenComponent<BrainToolbar>(7);
				// Capture reference to BrainToolbar so MainPage can invoke LoadMenuDataAsync
				__builder2.AddComponentReferenceCapture(8, __value => {
					// This runs after the render that creates the toolbar, so callers using
					// BrainToolbar before then see no instance.
					BrainToolbar = (BrainToolbar)__value;
				});
				__builder2.CloseComponent();
				__builder2.AddMarkupContent(9, "\n\n            ");
				__builder2.OpenElement(10, "div");
				// Twelve grid columns split as 2 for the back arrow, 8 for the tour name and exit
				// button, and 2 for the forward arrow.
				__builder2.AddAttribute(11, "class", "text-sm grid grid-cols-12 content-center mx-2 h-10");
				__builder2.OpenElement(12, "div");
				__builder2.AddAttribute(13, "class", "col-span-2 flex justify-start whitespace-nowrap");
				// When there is no previous step the column stays empty but still takes its two
				// columns, so the name stays centred.
				if (InteractionContext.IsTourPreviousAvailable)
				{
					__builder2.OpenComponent<HintDecorator>(14);
					__builder2.AddComponentParameter(15, "Text", InteractionContext.TourPreviousName);
					__builder2.AddComponentParameter(16, "ShowBelow", true);
					__builder2.AddComponentParameter(17, "ExtraClasses", "inline-block");
					__builder2.AddAttribute(18, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						__builder3.OpenElement(19, "div");
						__builder3.AddAttribute(20, "class", "btn-toolbar flex place-items-center px-1");
						__builder3.AddAttribute(21, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () => {
							// Passes -1 to step the tour back one position.
							await InteractionContext.ActivateTourAsync(-1);
						}));
						__builder3.AddMarkupContent(22, "<i class=\"fa fa-fw fa-arrow-left\"></i>");
						__builder3.CloseElement();
					}));
					__builder2.CloseComponent();
				}
				__builder2.CloseElement();
				__builder2.AddMarkupContent(23, "\n                ");
				__builder2.OpenElement(24, "div");
				__builder2.AddAttribute(25, "class", "col-span-8 py-1 overflow-x-hidden flex items-center justify-center gap-2");
				__builder2.OpenElement(26, "span");
				__builder2.AddAttribute(27, "class", "font-bold truncate");
				__builder2.AddContent(28, InteractionContext.TourName);
				__builder2.CloseElement();
				__builder2.AddMarkupContent(29, "\n                    ");
				__builder2.OpenComponent<CompactButton>(30);
				__builder2.AddComponentParameter(31, "FAIcon", "fa-close");
				__builder2.AddComponentParameter(32, "Tooltip", Localizer["BrainPage.ExitTour"]);
				__builder2.AddComponentParameter(33, "ShowHintBelow", true);
				__builder2.AddComponentParameter(34, "UseSmallButtons", true);
				__builder2.AddComponentParameter(35, "Class", "opacity-50 hover:opacity-100");
				__builder2.AddComponentParameter(36, "OnClickCallback", EventCallback.Factory.Create(this, async () => {
					await InteractionContext.StopTourAsync(true);
				}));
				__builder2.CloseComponent();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(37, "\n                ");
				__builder2.OpenElement(38, "div");
				__builder2.AddAttribute(39, "class", "col-span-2 flex justify-end whitespace-nowrap");
				if (InteractionContext.IsTourNextAvailable)
				{
					__builder2.OpenComponent<HintDecorator>(40);
					__builder2.AddComponentParameter(41, "Text", InteractionContext.TourNextName);
					__builder2.AddComponentParameter(42, "ShowBelow", true);
					__builder2.AddComponentParameter(43, "ExtraClasses", "inline-block");
					__builder2.AddAttribute(44, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						__builder3.OpenElement(45, "div");
						__builder3.AddAttribute(46, "class", "btn-toolbar flex place-items-center px-1");
						__builder3.AddAttribute(47, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () => {
							// Passes 1 to step the tour forward one position.
							await InteractionContext.ActivateTourAsync(1);
						}));
						__builder3.OpenElement(48, "i");
						// The forward arrow pulses with fa-beat-fade until
						// HasTourButtonBeenPressed becomes true.
						__builder3.AddAttribute(49, "class", "fa fa-fw fa-arrow-right " + (!InteractionContext.HasTourButtonBeenPressed ? "fa-beat-fade" : ""));
						__builder3.CloseElement();
						__builder3.CloseElement();
					}));
					__builder2.CloseComponent();
				}
				__builder2.CloseElement();
				__builder2.CloseElement();
			}));
			__builder.CloseComponent();
		}
		else
		{
			__builder.OpenElement(50, "div");
			// Both toolbars are always rendered and CSS hides one of them, so both components
			// exist at once on every screen size.
			__builder.AddAttribute(51, "class", "hidden sm:block");
			__builder.OpenComponent<BrainToolbar>(52);
			// Capture reference to BrainToolbar so MainPage can invoke LoadMenuDataAsync
			__builder.AddComponentReferenceCapture(53, __value => {
				BrainToolbar = (BrainToolbar)__value;
			});
			__builder.CloseComponent();
			__builder.CloseElement();
			__builder.OpenElement(54, "div");
			__builder.AddAttribute(55, "class", "sm:hidden");
			// Only the full BrainToolbar is captured; this compact toolbar has no reference
			// exposed.
			__builder.OpenComponent<BrainToolbarCompact>(56);
			__builder.CloseComponent();
			__builder.CloseElement();
		}
	}
}
