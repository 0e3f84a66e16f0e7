using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Controls.Toolbar;
using Venus.Model;

namespace Venus.Controls.Tabs;

/// <summary>
/// A tab bar (in a TopToolbarTemplate) over the content of the selected tab. Selecting a tab asks
/// OnTabSelected first; a false answer keeps the current tab.
/// </summary>
public class TabbedPanel : ComponentBase
{
    [Parameter] public List<TabInfo> Tabs { get; set; } = new();
    [Parameter] public string InitialSelectedTab { get; set; }
    [Parameter] public Func<string, bool> OnTabSelected { get; set; }
    [Parameter] public RenderFragment RightContent { get; set; }
    [Parameter] public bool ShowLabels { get; set; } = true;
    /// <summary>
    /// Size breakpoint from which labels are hidden ("sm", "md", "lg"); empty never hides them.
    /// </summary>
    [Parameter] public string HideLabelsAtSize { get; set; } = "";
    [Parameter] public bool EqualWidthTabs { get; set; }
    [Parameter] public bool EnableScrolling { get; set; }
    [Parameter] public string TabPaddingClass { get; set; } = "py-2 px-3";
    [Parameter] public string HeightClass { get; set; } = "h-12";
    [Parameter] public string MaxWidthClass { get; set; }
    [Parameter] public string PaddingClass { get; set; } = "px-2";
    [Parameter] public string BackgroundAttributes { get; set; } = "bg-vapp-surface-2";
    [Parameter] public string BorderAttributes { get; set; } = "border-b border-vapp-border";
    [Parameter] public bool AdjustForSideBar { get; set; }

    private string _selectedTabId;
    private string _initialSelectedTab;

    public string SelectedTabId => _selectedTabId;

    protected override void OnParametersSet()
    {
        if (InitialSelectedTab != _initialSelectedTab)
        {
            _initialSelectedTab = InitialSelectedTab;
            _selectedTabId = InitialSelectedTab;
        }
        if (Tabs?.Count > 0 && !Tabs.Any(t => t.Id == _selectedTabId))
            _selectedTabId = Tabs[0].Id;
    }

    public void SelectTab(string tabId)
    {
        if (tabId == _selectedTabId)
            return;
        if (OnTabSelected != null && !OnTabSelected(tabId))
            return;
        _selectedTabId = tabId;
        InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col min-h-0 h-full");
        builder.OpenComponent<TopToolbarTemplate>(2);
        builder.AddComponentParameter(3, "HeightClass", HeightClass);
        builder.AddComponentParameter(4, "MaxWidthClass", MaxWidthClass);
        builder.AddComponentParameter(5, "PaddingClass", PaddingClass);
        builder.AddComponentParameter(6, "BackgroundAttributes", BackgroundAttributes);
        builder.AddComponentParameter(7, "BorderAttributes", BorderAttributes);
        builder.AddComponentParameter(8, "AdjustForSideBar", AdjustForSideBar);
        builder.AddComponentParameter(9, "OverflowClass", EnableScrolling ? "overflow-x-auto" : "overflow-x-hidden");
        builder.AddAttribute(10, "Left", (RenderFragment)RenderTabs);
        if (RightContent != null)
            builder.AddAttribute(11, "Right", RightContent);
        builder.CloseComponent();

        var selected = Tabs?.FirstOrDefault(t => t.Id == _selectedTabId);
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "flex-1 min-h-0 overflow-auto");
        builder.AddContent(14, selected?.Content);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderTabs(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "flex flex-row items-stretch h-full" + (EqualWidthTabs ? " w-full" : ""));
        foreach (var tab in Tabs ?? new List<TabInfo>())
        {
            var isSelected = tab.Id == _selectedTabId;
            builder.OpenElement(22, "button");
            builder.SetKey(tab.Id);
            builder.AddAttribute(23, "type", "button");
            builder.AddAttribute(24, "title", tab.Label);
            builder.AddAttribute(25, "class", $"flex items-center justify-center gap-2 text-sm border-b-2 {TabPaddingClass} "
                + (EqualWidthTabs ? "flex-1 " : "")
                + (isSelected ? "border-vapp-accent-primary font-medium text-vapp-text-primary" : "border-transparent text-vapp-text-muted hover:bg-vapp-btn-hover"));
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create(this, () => SelectTab(tab.Id)));
            if (!string.IsNullOrEmpty(tab.Icon))
            {
                builder.OpenElement(27, "i");
                builder.AddAttribute(28, "class", FontAwesomeHelper.GetFAIconClasses(tab.Icon));
                builder.CloseElement();
            }
            if (ShowLabels && !string.IsNullOrEmpty(tab.Label))
            {
                builder.OpenElement(29, "span");
                builder.AddAttribute(30, "class", string.IsNullOrEmpty(HideLabelsAtSize) ? "" : $"{HideLabelsAtSize}:hidden");
                builder.AddContent(31, tab.Label);
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(tab.Badge))
            {
                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", "rounded-full px-1.5 text-xs bg-vapp-surface-3");
                builder.AddContent(34, tab.Badge);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
