/*
 * A demo page that shows a vertical tab bar beside a content panel whose heading names the active
 * tab. Initialize builds one TabInfo per label and icon pair, marks the first tab active, and
 * wires each tab's click and close callbacks to HandleClick and HandleClose. Those handlers change
 * the shared _tabs list, the IsActive flags and _activeTabLabel, then call StateHasChanged so that
 * BuildRenderTree redraws the bar and the heading from that state.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Controls.AdvancedTabs;

namespace Venus.Demo;

public class VerticalTabsDemo : VenusComponentBase
{
    /// <summary>
    /// Holds the heading text for the content panel. Initialize, HandleClick and HandleClose set it
    /// together with the IsActive flags, so the heading and the highlighted tab stay in agreement.
    /// </summary>
    private string? _activeTabLabel;

    private List<TabInfo> _tabs = new();

    /// <summary>
    /// Each pair holds a label in Item1 and an icon name in Item2. The label also acts as the key
    /// that HandleClick and HandleClose use to find a tab, so labels must be distinct.
    /// </summary>
    private List<Tuple<string, string>> _tabContents = new()
    {
        Tuple.Create("Dashboard", "chart-line"),
        Tuple.Create("User Profile", "user"),
        Tuple.Create("Settings", "gear"),
        Tuple.Create("Notifications", "bell"),
        Tuple.Create("Help & Support", "question-circle")
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"h2 py-6\">Vertical Tabs</div>\n\n");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "flex flex-row h-96");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "id", "vertical-tab-bar-container");
        builder.AddAttribute(5, "class", "bg-vapp-surface-3 w-48 rounded-l-lg overflow-hidden");
        builder.OpenComponent<VerticalTabBarWidget>(6);
        builder.AddComponentParameter(7, "Tabs", _tabs);
        // This value equals the id attribute set on the wrapping div, which ties the widget's drag
        // area to that container.
        builder.AddComponentParameter(8, "DragAreaId", "vertical-tab-bar-container");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "bg-vapp-surface-2 flex-1 rounded-r-lg");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "p-4");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "text-lg font-semibold mb-2");
        builder.AddContent(16, _activeTabLabel);
        builder.CloseElement();
        builder.AddMarkupContent(18, "<div class=\"text-sm text-vapp-text-muted\">\n                This content area shows different content based on the active tab on the left. \n                The vertical tabs are perfect for sidebar navigation and settings panels.\n            </div>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void Initialize()
    {
        foreach (var tabContent in _tabContents)
        {
            // A C# foreach creates a fresh tabContent variable on each pass, so each lambda calls
            // back with its own tab's pair rather than with the last pair.
            _tabs.Add(new TabInfo
            {
                Label = tabContent.Item1,
                FAIcon = tabContent.Item2,
                OnClickCallback = EventCallback.Factory.Create(this, () => HandleClick(tabContent)),
                OnCloseCallback = EventCallback.Factory.Create(this, () => HandleClose(tabContent)),
                HideCloseButton = tabContent.Item1 == "Dashboard"
            });
        }

        // This line needs at least one entry in _tabContents; with an empty list, indexing [0]
        // throws.
        _tabs[0].IsActive = true;
        _activeTabLabel = _tabs[0].Label;
    }

    private void HandleClick(Tuple<string, string> tabContent)
    {
        foreach (var tab in _tabs)
        {
            // Every tab is set again on each click, so the previously active tab is turned off in
            // the same pass.
            tab.IsActive = tabContent.Item1 == tab.Label;
        }

        _activeTabLabel = tabContent.Item1;
        StateHasChanged();
    }

    private void HandleClose(Tuple<string, string> tabContent)
    {
        var index = _tabs.FindIndex(t => t.Label == tabContent.Item1);
        if (index >= 0)
        {
            var wasActive = _tabs[index].IsActive;
            _tabs[index].IsActive = false;
            
            // The neighbour is chosen before RemoveAt so that index-1 and index+1 still point at
            // the tabs around the closed one. For example, in [Dashboard, User Profile, Settings],
            // closing the active Settings tab at index 2 activates User Profile at index 1.
            if (wasActive)
            {
                if (index > 0)
                {
                    _tabs[index - 1].IsActive = true;
                    _activeTabLabel = _tabs[index - 1].Label;
                }
                else if (index < _tabs.Count - 1)
                {
                    _tabs[index + 1].IsActive = true;
                    _activeTabLabel = _tabs[index + 1].Label;
                }
                else
                {
                    // This branch is reached only when the closed tab was the sole remaining tab.
                    _activeTabLabel = "No tabs";
                }
            }
            
            _tabs.RemoveAt(index);
        }
        
        StateHasChanged();
    }
}
