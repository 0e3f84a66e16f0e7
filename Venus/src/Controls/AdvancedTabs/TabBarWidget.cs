using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Venus.Controls.AdvancedTabs;

/// <summary>
/// The horizontal tab bar: one TabWidget per tab, with the sub-tabs of the active tab after it.
/// Dragging to reorder or float tabs out is the same as in VerticalTabBarWidget, whose drag and
/// drop handling (and TabReorderInfo / TabFloatInfo) it shares. Each tab may get its own context
/// menu from GetContextMenuDataForTab.
/// </summary>
public class TabBarWidget : VerticalTabBarWidget
{
    [Parameter] public string HeightClass { get; set; } = "h-8";
    [Parameter] public string PaddingClass { get; set; } = "px-2";
    [Parameter] public bool EnableContextMenu { get; set; }
    [Parameter] public Func<TabInfo, MenuData> GetContextMenuDataForTab { get; set; }
    [Parameter] public EventCallback<string> OnContextMenuItemClicked { get; set; }
    [Parameter] public EventCallback<TabInfo> OnContextMenuOpening { get; set; }

    public void Update() => InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", _id);
        builder.AddAttribute(2, "class", $"flex flex-row items-end gap-1 overflow-hidden min-w-0 {HeightClass} {PaddingClass} {Class}");
        foreach (var tab in Tabs)
        {
            RenderTab(builder, tab, "");
            if (tab.IsActive && tab.SubTabs?.Count > 0)
            {
                foreach (var subTab in tab.SubTabs)
                    RenderTab(builder, subTab, "text-sm" + (subTab.IsActive ? " font-bold" : ""));
            }
        }
        builder.CloseElement();
    }

    private void RenderTab(RenderTreeBuilder builder, TabInfo tab, string extraClasses)
    {
        builder.OpenComponent<TabWidget>(3);
        builder.SetKey(tab.Id);
        builder.AddComponentParameter(4, nameof(TabWidget.TabInfo), tab);
        builder.AddComponentParameter(5, nameof(TabWidget.ExtraClasses), extraClasses);
        builder.AddComponentParameter(6, nameof(TabWidget.EnableContextMenu), EnableContextMenu);
        builder.AddComponentParameter(7, nameof(TabWidget.ContextMenuData), EnableContextMenu ? GetContextMenuDataForTab?.Invoke(tab) : null);
        builder.AddComponentParameter(8, nameof(TabWidget.OnContextMenuItemClicked), OnContextMenuItemClicked);
        builder.AddComponentParameter(9, nameof(TabWidget.OnContextMenuOpening), OnContextMenuOpening);
        builder.CloseComponent();
    }
}
