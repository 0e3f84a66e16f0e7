using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using Venus.Controls;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;

namespace VulcanShared.Controls;

/// <summary>
/// A button (compact toolbar button or labelled button) that opens a MenuControl holding a
/// ThoughtListMenu, with optional fragments above and below the list. The list parameters are
/// handed on to the ThoughtListMenu unchanged.
/// </summary>
public class ThoughtListMenuControl : VenusComponentBase
{
    [Parameter] public List<Thought> ThoughtList { get; set; }
    [Parameter] public ItemTree<Thought> ThoughtTree { get; set; }
    [Parameter] public Func<Guid, Task> OnThoughtClickedAsync { get; set; }
    [Parameter] public int MaxDisplayCount { get; set; } = -1;
    [Parameter] public bool ShowSelected { get; set; }
    [Parameter] public HashSet<Guid> SelectedThoughtIds { get; set; }
    [Parameter] public string CreateNewLocalizationString { get; set; }
    [Parameter] public Func<string, Task> OnCreateNewClickedCallbackAsync { get; set; }

    [Parameter] public string FAIcon { get; set; }
    [Parameter] public string Label { get; set; }
    [Parameter] public string Tooltip { get; set; }
    [Parameter] public string Class { get; set; }
    [Parameter] public bool UseCompactButton { get; set; }
    [Parameter] public bool ShowLabel { get; set; } = true;
    /// <summary>On a vertical toolbar the menu opens to the side of the button instead of below it.</summary>
    [Parameter] public bool Vertical { get; set; }
    /// <summary>A CSS height (e.g. "14rem") kept free for the top fragment, so the list scrolls below it.</summary>
    [Parameter] public string HeightToReserve { get; set; }
    [Parameter] public string DynamicSizingDivId { get; set; }
    [Parameter] public string DynamicCollapseButtonAt { get; set; }
    /// <summary>When true, picking a thought leaves the menu open (e.g. toggling several tags).</summary>
    [Parameter] public bool KeepOpenOnSelect { get; set; }

    [Parameter] public RenderFragment TopRenderFragment { get; set; }
    [Parameter] public RenderFragment BottomRenderFragment { get; set; }

    [Parameter] public EventCallback OnMenuOpenedCallback { get; set; }
    [Parameter] public EventCallback<bool> OnMenuToggledCallback { get; set; }
    [Parameter] public Action OnMenuClosed { get; set; }

    private MenuControl _menuControl;

    public bool IsOpen => _menuControl?.IsMenuShowing == true;

    public void Open()
    {
        _ = _menuControl?.ShowMenu();
    }

    public void Close()
    {
        _menuControl?.HideMenu();
    }

    private async Task HandleThoughtClickedAsync(Guid thoughtId)
    {
        if (!KeepOpenOnSelect)
        {
            Close();
        }
        if (OnThoughtClickedAsync != null)
        {
            await OnThoughtClickedAsync(thoughtId);
        }
    }

    private async Task HandleCreateNewClickedAsync(string name)
    {
        Close();
        if (OnCreateNewClickedCallbackAsync != null)
        {
            await OnCreateNewClickedCallbackAsync(name);
        }
    }

    private Task HandleMenuOpenedAsync(bool _) => OnMenuOpenedCallback.InvokeAsync();

    private void HandleMenuClosed(bool _) => OnMenuClosed?.Invoke();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MenuControl>(0);
        builder.AddComponentParameter(1, "Class", Class);
        builder.AddComponentParameter(2, "ButtonAnchorPoint", Vertical ? Venus.Model.AnchorPoint.TopRight : Venus.Model.AnchorPoint.BottomLeft);
        builder.AddComponentParameter(3, "MenuAnchorPoint", Venus.Model.AnchorPoint.TopLeft);
        builder.AddComponentParameter(4, "OnMenuOpenedCallback", EventCallback.Factory.Create<bool>(this, HandleMenuOpenedAsync));
        builder.AddComponentParameter(5, "OnMenuToggledCallback", OnMenuToggledCallback);
        builder.AddComponentParameter(6, "OnMenuClosedCallback", EventCallback.Factory.Create<bool>(this, HandleMenuClosed));
        builder.AddComponentParameter(7, "ButtonFragment", (RenderFragment)(buttonBuilder =>
        {
            buttonBuilder.OpenComponent<CompactButton>(8);
            buttonBuilder.AddComponentParameter(9, "FAIcon", FAIcon);
            buttonBuilder.AddComponentParameter(10, "Label", Label);
            buttonBuilder.AddComponentParameter(11, "Tooltip", Tooltip);
            // A compact (toolbar) button shows only its icon; the label becomes its hint.
            buttonBuilder.AddComponentParameter(12, "ShowLabel", ShowLabel && !UseCompactButton);
            buttonBuilder.AddComponentParameter(13, "IsMenuButton", true);
            buttonBuilder.AddComponentParameter(14, "ShowDropdownIndicator", !UseCompactButton);
            buttonBuilder.AddComponentParameter(15, "IsSelected", IsOpen);
            buttonBuilder.CloseComponent();
        }));
        builder.AddComponentParameter(16, "MenuFragment", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenElement(17, "div");
            menuBuilder.AddAttribute(18, "class", "popup-window no-text-select flex flex-col");
            menuBuilder.AddContent(19, TopRenderFragment);
            menuBuilder.OpenElement(20, "div");
            menuBuilder.AddAttribute(21, "class", "overflow-y-auto");
            menuBuilder.AddAttribute(22, "style", string.IsNullOrEmpty(HeightToReserve) ? "max-height: 70vh;" : $"max-height: calc(70vh - {HeightToReserve});");
            menuBuilder.OpenComponent<ThoughtListMenu>(23);
            menuBuilder.AddComponentParameter(24, "ThoughtList", ThoughtList);
            menuBuilder.AddComponentParameter(25, "ThoughtTree", ThoughtTree);
            menuBuilder.AddComponentParameter(26, "OnThoughtClickedAsync", new Func<Guid, Task>(HandleThoughtClickedAsync));
            menuBuilder.AddComponentParameter(27, "OnEscapeKeyPressed", new Action(Close));
            menuBuilder.AddComponentParameter(28, "MaxDisplayCount", MaxDisplayCount);
            menuBuilder.AddComponentParameter(29, "ShowSelected", ShowSelected);
            menuBuilder.AddComponentParameter(30, "SelectedThoughtIds", SelectedThoughtIds);
            menuBuilder.AddComponentParameter(31, "CreateNewLocalizationString", CreateNewLocalizationString);
            menuBuilder.AddComponentParameter(32, "OnCreateNewClickedCallbackAsync", new Func<string, Task>(HandleCreateNewClickedAsync));
            menuBuilder.CloseComponent();
            menuBuilder.CloseElement();
            menuBuilder.AddContent(33, BottomRenderFragment);
            menuBuilder.CloseElement();
        }));
        builder.AddComponentReferenceCapture(34, value => _menuControl = (MenuControl)value);
        builder.CloseComponent();
    }
}
