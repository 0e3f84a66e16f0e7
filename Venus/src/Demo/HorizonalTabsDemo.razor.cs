/*
 * Renders a demo page with a tab row holding a menu button and a tab bar, above a panel that shows
 * the active tab's label. Initialize turns each entry of _tabContents into a TabInfo, marks the
 * first one active and builds the otter menu items. The tab bar receives _tabs at render time.
 * Clicking a tab runs HandleClick, which sets IsActive by matching labels. Closing a tab runs
 * HandleClose, which moves activation to a neighbour before removing the entry. Both handlers call
 * StateHasChanged so the page re-renders with the changed list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Controls.AdvancedTabs;

namespace Venus.Demo
{
	public class HorizonalTabsDemo : VenusComponentBase
	{
		/// <summary>
		/// The sequence numbers given to the builder are fixed constants that Blazor uses to diff
		/// renders, so each must stay unique and keep its order when markup is added or moved.
		/// </summary>
		protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
		{
			__builder.AddMarkupContent(0, "<div class=\"h2 py-6\">Advanced Tabs</div>\n\n");
			__builder.OpenElement(1, "div");
			__builder.AddAttribute(2, "id", "tab-bar-row");
			__builder.AddAttribute(3, "class", "bg-vapp-surface-2 flex flex-row items-center h-10");
			__builder.OpenElement(4, "div");
			__builder.AddAttribute(5, "class", "p-2");
			__builder.OpenComponent<MenuButton>(6);
			__builder.AddComponentParameter(7, "FAIcon", "otter");
			__builder.AddComponentParameter(8, "Label", "Otter Stuff");
			__builder.AddComponentParameter(9, "MenuItems", RuntimeHelpers.TypeCheck<System.Collections.Generic.List<MenuItem>>(_otterMenuItems));
			// Stores the rendered MenuButton so MenuControlClicked can close its menu; the field
			// is only set once this render has run.
			__builder.AddComponentReferenceCapture(10, (__value) => {
				_otterMenuButton = (MenuButton)__value;
			});
			__builder.CloseComponent();
			__builder.CloseElement();
			__builder.AddMarkupContent(11, "\n\t");
			__builder.OpenComponent<TabBarWidget>(12);
			__builder.AddComponentParameter(13, "Tabs", RuntimeHelpers.TypeCheck<System.Collections.Generic.List<TabInfo>>(_tabs));
			// This value is the id given to the enclosing row div above, so the two strings must
			// change together.
			__builder.AddComponentParameter(14, "DragAreaId", "tab-bar-row");
			__builder.CloseComponent();
			__builder.CloseElement();
			__builder.AddMarkupContent(15, "\n");
			__builder.OpenElement(16, "div");
			__builder.AddAttribute(17, "class", "bg-vapp-surface-2 flex flex-row place-items-end");
			__builder.OpenElement(18, "div");
			__builder.AddAttribute(19, "class", "p-4");
			__builder.OpenElement(20, "div");
			__builder.AddAttribute(21, "class", "text-lg font-semibold mb-2");
			__builder.AddContent(22, _activeTabLabel);
			__builder.CloseElement();
			__builder.AddMarkupContent(23, "\n\t\t");
			__builder.AddMarkupContent(24, "<div class=\"text-sm text-vapp-text-muted\">\n\t\t\tPut a toolbar or other content colored with the toolbar color below the tabs so the selected tab looks like it is a part of it.\n\t\t</div>");
			__builder.CloseElement();
			__builder.CloseElement();
		}
		
				static MenuButton _otterMenuButton = default!;
		List<MenuItem> _otterMenuItems = default!;
		/// <summary>
		/// Each otter menu item uses this handler; it ignores the item id and only closes the menu
		/// through the captured button.
		/// </summary>
		private static Task MenuControlClicked(string id)
		{
			_otterMenuButton.HideMenu();
			return Task.CompletedTask;
		}
		
			List<TabInfo> _tabs = new();
			/// <summary>
			/// Each tuple holds a label and then an icon name; the label also acts as the tab's
			/// identity in HandleClick and HandleClose.
			/// </summary>
			List<Tuple<string, string>> _tabContents = new List<Tuple<string, string>>
			{
				new Tuple<string, string>("Nuclear Codes", "hashtag"),
				new Tuple<string, string>("Secret Formula", "user-secret"),
				new Tuple<string, string>("World Domination Plan", "map"),
				new Tuple<string, string>("Settings", "gear"),
			};
			private string _activeTabLabel = default!;
		protected override void Initialize()
		{
			// Each foreach iteration gets a fresh variable, so every callback keeps its own tuple
			// rather than the last one.
			foreach (var tabContent in _tabContents)
			{
				_tabs.Add(new TabInfo
				{
					Label = tabContent.Item1,
					FAIcon = tabContent.Item2,
					OnClickCallback = EventCallback.Factory.Create(this, () => HandleClick(tabContent)),
					OnCloseCallback = EventCallback.Factory.Create(this, () => HandleClose(tabContent)),
				});
			}

			// This needs _tabContents to be non-empty; with the four entries above, the first tab
			// starts active and its label is shown.
			_tabs[0].IsActive = true;
			_activeTabLabel = _tabs[0].Label;

			_otterMenuItems = new List<MenuItem>
			{
				new MenuItem("This shows that", "book", MenuControlClicked),
				new MenuItem("You can put other stuff", "car", MenuControlClicked),
				new MenuItem("In the tab row", "anchor", MenuControlClicked),
			};
		}

		private void HandleClick(Tuple<string, string> tabContent)
		{
			foreach (var tab in _tabs)
			{
				// Tabs are matched by label, so exactly one tab ends up active while labels are
				// unique.
				tab.IsActive = tabContent.Item1 == tab.Label;
			}

			_activeTabLabel = tabContent.Item1;

			StateHasChanged();
		}
		
		private void HandleClose(Tuple<string, string> tabContent)
		{
			// A label that is not found gives -1, and then nothing changes except the re-render.
			var index = _tabs.FindIndex(t => t.Label == tabContent.Item1);
			if (index >= 0)
			{
				var wasActive = _tabs[index].IsActive;
				_tabs[index].IsActive = false;
				
				// If we're closing the active tab, activate the next or previous tab
				if (wasActive)
				{
					// The previous tab is preferred, so closing the active tab at index 2 of four
					// activates index 1. At index 0 the next tab takes over, and closing a lone
					// tab leaves no tab active.
					if (index > 0)
					{
						_tabs[index - 1].IsActive = true;
					}
					else if (index < _tabs.Count - 1)
					{
						_tabs[index + 1].IsActive = true;
					}
				}

				// The tab is removed only after the neighbour is chosen, so index - 1 and index +
				// 1 still point at the intended entries.
				_tabs.RemoveAt(index);
			}
			
			StateHasChanged();
		}
	}
}
