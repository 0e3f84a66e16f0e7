/*
 * Renders a search results bar: a tabbed panel with result-count badges, a right-hand area holding
 * a filter-search toggle button and a search options menu, and an optional row of four filter
 * buttons. The selected tab, the active filter and the visibility of the filter row come in as
 * parameters. Every change is passed back to the parent through callbacks, and the component keeps
 * none of that state itself. Initialize binds the interaction manager to the cascading context
 * before it fetches the options menu data, and Dispose releases that data. The options menu's
 * component reference is captured during rendering so that clicking a menu item can close it.
 */
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.Commands;
using VulcanShared.Model;
using VulcanShared.Pages;

using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Controls.Tabs;
using Venus.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VulcanShared.Controls
{
	public class SearchOutputTabBar : VenusComponentBase, IDisposable
	{
		// INJECTS
		//
		[Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = null!;
		/// <summary>
		/// It is bound to InteractionContext in Initialize and then passed to GetMenuData, so it
		/// must be initialized before the menu data is requested.
		/// </summary>
		[Inject] private VulcanInteractionManager InteractionManager { get; set; } = null!;
		[Inject] private VulcanConfiguration VulcanConfiguration { get; set; } = null!;
		[Inject] private ILocalizer Localizer { get; set; } = null!;

		// FIELDS
		//
		private MenuControl? _searchOptionsMenu;

		/// <summary>
		/// Fetched once in Initialize, given to MenuListControl on each render of the menu, and
		/// disposed in Dispose.
		/// </summary>
		private MenuData? _searchOptionsMenuData;

		/// <summary>
		/// These CSS class strings are shared by the filter-search button, the options menu button
		/// and the four filter buttons so their hover and selected states match.
		/// </summary>
		private const string FilterButtonHoverColors = "hover:bg-vapp-btn-hover";
		private const string FilterButtonSelectedBgColors = "bg-vapp-btn-active";
		private const string FilterButtonSelectedTextColors = "text-vapp-text-primary";

		// PARAMETERS
		//

		/// <summary>
		/// Cascading value - Reference to the interaction context so you can construct an interaction manager.
		/// </summary>
		[CascadingParameter] public IInteractionContext InteractionContext { get; set; } = null!;
		/// <summary>
		/// Boolean indicating whether this component is inside a drawer.
		/// </summary>
		[Parameter] public bool IsInsideDrawer { get; set; }
		/// <summary>
		/// Count of results for the 'This Brain' tab.
		/// </summary>
		[Parameter] public int ThisBrainResultsCount { get; set; }
		/// <summary>
		/// Count of results for the 'Other Brains' tab.
		/// </summary>
		[Parameter] public int OtherBrainResultsCount { get; set; }
		/// <summary>
		/// Count of results for the 'All' tab (used only when IsInsideDrawer is false).
		/// </summary>
		[Parameter] public int AllResultsCount { get; set; }
		/// <summary>
		/// The currently selected tab type.
		/// </summary>
		[Parameter] public SearchResultTypeTab CurrentTab { get; set; }
		/// <summary>
		/// The callback invoked when a tab is selected.
		/// </summary>
		[Parameter] public EventCallback<SearchResultTypeTab> OnTabSelectedCallback { get; set; }
		/// <summary>
		/// The currently active filter type.
		/// </summary>
		[Parameter] public SearchFilterType ActiveFilterType { get; set; }
		/// <summary>
		/// The callback invoked when the filter type changes.
		/// </summary>
		[Parameter] public EventCallback<SearchFilterType> OnFilterTypeChangedCallback { get; set; }
		
		/// <summary>
		/// When true, displays the filter type row (brain type filters and Search Options button).
		/// </summary>
		[Parameter] public bool ShowFilterRow { get; set; }
		
		/// <summary>
		/// Callback invoked when the Filter Search button is clicked.
		/// </summary>
		[Parameter] public Action? OnFilterSearchClicked { get; set; }

		/// <summary>
		/// Reference to the SearchInputControl component.
		/// </summary>
		[Parameter] public SearchInputControl? SearchInputControl { get; set; }

		protected override void Initialize()
		{
			InteractionManager.Initialize(InteractionContext);

			// The menu is looked up by the "SearchOptionsMenu" key, and its items are tied to the
			// interaction manager that was just initialized.
			_searchOptionsMenuData = VulcanCommandManager.GetMenuData("SearchOptionsMenu", InteractionManager);
		}

		public void Dispose()
		{
			// The null-conditional skips disposal when Initialize never stored any menu data.
			_searchOptionsMenuData?.Dispose();
		}

		// RENDERING /////////////////////////////////////////////

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			// Inside a drawer this gives "px-1 mb-2 relative"; otherwise it gives " mb-2
			// relative", and the leading space has no effect on the class list.
			builder.AddAttribute(1, "class", (IsInsideDrawer ? "px-1" : "") + " mb-2 relative");
			// This absolutely positioned full-width strip sits at the bottom of the relative
			// container and draws a baseline under the tabs.
			builder.AddMarkupContent(2, "<div class=\"absolute bottom-0 w-full h-0.5 bg-vapp-border-subtle\"></div>\n\t");

			builder.OpenComponent<TabbedPanel>(3);
			builder.AddComponentParameter(4, "Tabs", BuildTabs());
			// The enum name matches the CustomId values built in BuildTabs, so the panel can
			// locate the initial tab, and HandleTabSelected parses the same string back.
			builder.AddComponentParameter(5, "InitialSelectedTab", CurrentTab.ToString());
			builder.AddComponentParameter(6, "OnTabSelected", new Func<string, bool>(HandleTabSelected));
			builder.AddComponentParameter(7, "HideLabelsAtSize", "");
			builder.AddComponentParameter(8, "HeightClass", "");
			builder.AddComponentParameter(9, "MaxWidthClass", "");
			builder.AddComponentParameter(10, "AdjustForSideBar", false);
			builder.AddComponentParameter(11, "BackgroundAttributes", "");
			builder.AddComponentParameter(12, "BorderAttributes", "");
			builder.AddComponentParameter(13, "PaddingClass", "");
			// The method group is cast to RenderFragment, so the panel calls
			// BuildTabBarRightContent whenever it renders its right-hand slot.
			builder.AddAttribute(14, "RightContent", (RenderFragment)BuildTabBarRightContent);
			builder.CloseComponent();

			builder.CloseElement();

			// The filter row uses sequence numbers from 20 upward, apart from the tab section's
			// 0–14, which keeps the diff stable whether the row is shown or hidden.
			if (ShowFilterRow)
			{
				builder.OpenElement(20, "div");
				builder.AddAttribute(21, "class", "flex flex-row " + (IsInsideDrawer ? "px-1 gap-2" : "gap-4") + " mb-2 mt-0.5 text-sm select-none");

				// Each button takes its own outer sequence number. BuildFilterButton opens a
				// region, so its internal numbers 0–13 can repeat without clashing.
				BuildFilterButton(builder, 22, "SearchOutput.YourBrainsFilterLabel", SearchFilterType.Your_Brains);
				builder.AddMarkupContent(23, "\n\t\t");
				BuildFilterButton(builder, 24, "SearchOutput.BrainsSharedWithYouFilterLabel", SearchFilterType.Shared_With_You);
				builder.AddMarkupContent(25, "\n\t\t");
				BuildFilterButton(builder, 26, "SearchOutput.FavoritePublicBrainsFilterLabel", SearchFilterType.Favorite_Public);
				builder.AddMarkupContent(27, "\n\t\t");
				BuildFilterButton(builder, 28, "SearchOutput.PublicBrainsFilterLabel", SearchFilterType.Public);

				builder.CloseElement();
			}
		}

		private void BuildTabBarRightContent(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "flex items-center pb-2 pr-1 gap-1");

			builder.OpenComponent<CompactButton>(2);
			builder.AddComponentParameter(3, "Label", Localizer["SearchOutput.FilterSearch"]);
			// On the This Brain tab the button stays in the tree but is invisible and unclickable,
			// so the layout keeps its space.
			builder.AddComponentParameter(4, "Class", CurrentTab == SearchResultTypeTab.This_Brain ? "opacity-0 pointer-events-none" : "opacity-100");
			builder.AddComponentParameter(5, "FAIcon", "fa-bars-filter");
			builder.AddComponentParameter(6, "XPadding", 0.25);
			builder.AddComponentParameter(7, "YPadding", 0.5);
			builder.AddComponentParameter(8, "SelectedXPadding", 0.25);
			builder.AddComponentParameter(9, "SelectedYPadding", 0.5);
			builder.AddComponentParameter(10, "HighlightBackgroundHoverColors", FilterButtonHoverColors);
			builder.AddComponentParameter(11, "SelectedBgColorClasses", FilterButtonSelectedBgColors);
			builder.AddComponentParameter(12, "SelectedTextColorClasses", FilterButtonSelectedTextColors);
			// The button does not toggle the row itself. It only notifies the parent, which sends
			// a new ShowFilterRow value back.
			builder.AddComponentParameter(13, "OnClickCallback", EventCallback.Factory.Create(this, FilterSearchButtonClicked));
			// The button shows as selected exactly while the filter row is visible.
			builder.AddComponentParameter(14, "IsSelected", ShowFilterRow);
			builder.CloseComponent();

			builder.AddMarkupContent(15, "\n\t\t\t\t");

			builder.OpenComponent<MenuControl>(16);
			builder.AddComponentParameter(17, "ButtonAnchorPoint", AnchorPoint.BottomRight);
			builder.AddComponentParameter(18, "MenuAnchorPoint", AnchorPoint.TopRight);
			// The menu's top-right corner is aligned to the button's bottom-right corner, so the
			// menu drops down and extends leftward.
			builder.AddAttribute(19, "ButtonFragment", (RenderFragment)(buttonBuilder =>
			{
				buttonBuilder.OpenComponent<CompactButton>(0);
				buttonBuilder.AddComponentParameter(1, "Label", Localizer["SearchOutput.SearchOptions"]);
				buttonBuilder.AddComponentParameter(2, "IsMenuButton", true);
				buttonBuilder.AddComponentParameter(3, "FAIcon", "fa-gear");
				buttonBuilder.AddComponentParameter(4, "XPadding", 0.25);
				buttonBuilder.AddComponentParameter(5, "YPadding", 0.5);
				buttonBuilder.AddComponentParameter(6, "HighlightBackgroundHoverColors", FilterButtonHoverColors);
				buttonBuilder.CloseComponent();
			}));
			builder.AddAttribute(20, "MenuFragment", (RenderFragment)(menuBuilder =>
			{
				menuBuilder.OpenComponent<MenuListControl>(0);
				menuBuilder.AddComponentParameter(1, "MenuData", _searchOptionsMenuData);
				menuBuilder.AddComponentParameter(2, "Width", "12rem");
				// Closing the menu after any item click depends on the reference captured just
				// below.
				menuBuilder.AddComponentParameter(3, "OnMenuItemClickedAsync", new Func<string, Task>(HideMenu));
				menuBuilder.CloseComponent();
			}));
			// This reference is what HideMenu uses. It is set when the MenuControl renders.
			builder.AddComponentReferenceCapture(21, value => _searchOptionsMenu = (MenuControl)value);
			builder.CloseComponent();

			builder.CloseElement();
		}

		private void BuildFilterButton(RenderTreeBuilder builder, int sequence, string labelKey, SearchFilterType filterType)
		{
			// In a drawer the labels are smaller and never wrap, which fits the narrower row.
			var buttonClass = IsInsideDrawer ? "text-[80%] whitespace-nowrap rounded-full shadow" : "rounded-full shadow ";

			// The region isolates this button's sequence numbers, so four calls can reuse 0–13.
			builder.OpenRegion(sequence);
			builder.OpenComponent<CompactButton>(0);
			builder.AddComponentParameter(1, "Label", Localizer[labelKey]);
			// The buttons are disabled on the This Brain tab, consistent with the hidden
			// filter-search button.
			builder.AddComponentParameter(2, "Disabled", CurrentTab == SearchResultTypeTab.This_Brain);
			builder.AddComponentParameter(3, "XPadding", 0.5);
			builder.AddComponentParameter(4, "SelectedXPadding", 0.5);
			builder.AddComponentParameter(5, "YPadding", 0d);
			// Only the button whose type equals ActiveFilterType is shown as selected.
			builder.AddComponentParameter(6, "IsSelected", ActiveFilterType == filterType);
			builder.AddComponentParameter(7, "HighlightBackgroundHoverColors", FilterButtonHoverColors);
			builder.AddComponentParameter(8, "SelectedBgColorClasses", FilterButtonSelectedBgColors);
			builder.AddComponentParameter(9, "SelectedTextColorClasses", FilterButtonSelectedTextColors);
			builder.AddComponentParameter(10, "OutlineColors", "outline-vapp-text-muted");
			// The lambda captures this call's filterType, so each button reports its own filter
			// type.
			builder.AddComponentParameter(11, "OnClickCallback", EventCallback.Factory.Create(this, () => SetActiveFilterAsync(filterType)));
			builder.AddComponentParameter(12, "Class", buttonClass);
			builder.AddComponentParameter(13, "ShowOutline", true);
			builder.CloseComponent();
			builder.CloseRegion();
		}

		// PRIVATE METHODS (Controls) /////////////////////////////////////////////

		private List<TabInfo> BuildTabs()
		{
			// This Brain is always the first tab, whatever the settings.
			var tabs = new List<TabInfo>
			{
				new TabInfo
				{
					CustomId = SearchResultTypeTab.This_Brain.ToString(),
					Label = Localizer["SearchOutput.ThisBrain"],
					Badge = ThisBrainResultsCount.ToString()
				}
			};

			// The other tabs appear only when the brain settings enable searching other brains.
			// For example, inside a drawer with that setting on, the bar shows This Brain and
			// Other Brains but no All tab.
			if (InteractionContext.BrainSettings.OtherBrainsSearch)
			{
				tabs.Add(new TabInfo
				{
					CustomId = SearchResultTypeTab.Other_Brain.ToString(),
					Label = Localizer["SearchOutput.OtherBrains"],
					Badge = OtherBrainResultsCount.ToString()
				});

				if(!IsInsideDrawer) tabs.Add(new TabInfo
				{
					CustomId = SearchResultTypeTab.All.ToString(),
					Label = Localizer["SearchOutput.All"],
					Badge = AllResultsCount.ToString()
				});
			}

			return tabs;
		}

		/// <summary>
		/// An id that does not parse to the enum is ignored. The callback's task is not awaited,
		/// and the method returns true in both cases.
		/// </summary>
		private bool HandleTabSelected(string tabId)
		{
			if (Enum.TryParse<SearchResultTypeTab>(tabId, out var tab))
			{
				OnTabSelectedCallback.InvokeAsync(tab);
			}

			return true;
		}

		private async Task SetActiveFilterAsync(SearchFilterType filterType)
		{
			await OnFilterTypeChangedCallback.InvokeAsync(filterType);
		}

		/// <summary>
		/// This public entry point lets other code request a re-render. InvokeAsync runs
		/// StateHasChanged on the component's dispatcher, so callers outside the render context can
		/// use it.
		/// </summary>
		public void Update()
		{
			InvokeAsync(StateHasChanged);
		}

		private Task FilterSearchButtonClicked()
		{
			// A null callback means the click does nothing.
			OnFilterSearchClicked?.Invoke();
			return Task.CompletedTask;
		}

		private Task HideMenu(string commandId)
		{
			// This uses the reference captured when the menu rendered. Items can only be clicked
			// from that rendered menu, which is when this handler runs.
			_searchOptionsMenu!.HideMenu();
			return Task.CompletedTask;
		}
	}
}
