using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Controls.Menu;
using Venus.Model;

namespace Venus.Controls;

/// <summary>
/// A select box: a button showing Label that opens a menu of choices. Choices come either from
/// Options (label, value, icon; the value goes to OnValueSelectedAsync) or from the older Items
/// list of strings (the string goes to OnItemClickedAsync). Top and bottom fragments frame the list.
/// </summary>
public class SelectDropDownControl : VenusComponentBase
{
    /// <summary>
    /// One choice of the control.
    /// </summary>
    public class SelectOption<T>
    {
        public SelectOption(string label, T value, string icon = null)
        {
            Label = label;
            Value = value;
            Icon = icon;
        }

        public string Label { get; set; }
        public T Value { get; set; }
        public string Icon { get; set; }
        /// <summary>
        /// Shown with a check mark in the menu.
        /// </summary>
        public bool IsSelected { get; set; }
        /// <summary>
        /// When set, the menu shows it as the option's row in place of the icon and label.
        /// </summary>
        public RenderFragment? CustomRenderFragment { get; set; }
    }

    public static class SelectOption
    {
        public static SelectOption<T> Create<T>(string label, T value, string icon = null) => new(label, value, icon);
    }

    [Parameter] public string Label { get; set; }
    [Parameter] public string FAIcon { get; set; }
    [Parameter] public bool ShowLabel { get; set; } = true;
    [Parameter] public IEnumerable<SelectOption<object>> Options { get; set; }
    [Parameter] public Func<object, Task> OnValueSelectedAsync { get; set; }
    [Parameter] public List<string> Items { get; set; }
    [Parameter] public Func<string, Task> OnItemClickedAsync { get; set; }
    [Parameter] public Action OnMenuOpened { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string Class { get; set; }
    [Parameter] public string MinWidth { get; set; }
    [Parameter] public bool FullWidthButton { get; set; }
    [Parameter] public bool MatchButtonWidth { get; set; }
    [Parameter] public bool HideChevron { get; set; }
    /// <summary>
    /// Shows the button as a CompactButton (icon and optional label).
    /// </summary>
    [Parameter] public bool UseCompactButton { get; set; }
    /// <summary>
    /// Shows the button as plain text without the select box frame.
    /// </summary>
    [Parameter] public bool UseSimpleButton { get; set; }
    [Parameter] public string ButtonBgClasses { get; set; } = "bg-vapp-surface-1 hover:bg-vapp-btn-hover";
    [Parameter] public string ButtonBorderClasses { get; set; } = "border-vapp-border focus:border-vapp-accent-primary";
    [Parameter] public string ButtonRingClasses { get; set; } = "focus:ring-1 focus:ring-offset-0 focus:ring-vapp-accent-primary";
    [Parameter] public string ButtonTextColorClasses { get; set; } = "text-vapp-text-primary";
    [Parameter] public AnchorPoint ButtonAnchorPoint { get; set; } = AnchorPoint.BottomLeft;
    [Parameter] public AnchorPoint MenuAnchorPoint { get; set; } = AnchorPoint.TopLeft;
    [Parameter] public RenderFragment TopRenderFragment { get; set; }
    [Parameter] public RenderFragment BottomRenderFragment { get; set; }

    private MenuControl _menuControl;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MenuControl>(0);
        builder.AddComponentParameter(1, nameof(MenuControl.DisableMenu), Disabled);
        builder.AddComponentParameter(2, nameof(MenuControl.Class), Class);
        builder.AddComponentParameter(3, nameof(MenuControl.ButtonAnchorPoint), ButtonAnchorPoint);
        builder.AddComponentParameter(4, nameof(MenuControl.MenuAnchorPoint), MenuAnchorPoint);
        builder.AddComponentParameter(5, nameof(MenuControl.MatchButtonWidth), MatchButtonWidth);
        builder.AddComponentParameter(6, nameof(MenuControl.OnMenuOpenedCallback), EventCallback.Factory.Create<bool>(this, _ => OnMenuOpened?.Invoke()));
        builder.AddAttribute(7, nameof(MenuControl.ButtonFragment), (RenderFragment)BuildButton);
        builder.AddAttribute(8, nameof(MenuControl.MenuFragment), (RenderFragment)(menu =>
        {
            menu.OpenElement(9, "div");
            menu.AddAttribute(10, "style", string.IsNullOrEmpty(MinWidth) ? null : $"min-width: {MinWidth};");
            menu.AddContent(11, TopRenderFragment);
            menu.OpenComponent<MenuListControl>(12);
            menu.AddComponentParameter(13, "MenuItems", BuildMenuItems());
            menu.CloseComponent();
            menu.AddContent(14, BottomRenderFragment);
            menu.CloseElement();
        }));
        builder.AddComponentReferenceCapture(15, value => _menuControl = (MenuControl)value);
        builder.CloseComponent();
    }

    private void BuildButton(RenderTreeBuilder builder)
    {
        if (UseCompactButton)
        {
            builder.OpenComponent<CompactButton>(20);
            builder.AddComponentParameter(21, "FAIcon", FAIcon);
            builder.AddComponentParameter(22, "Label", Label);
            builder.AddComponentParameter(23, "Tooltip", Label);
            builder.AddComponentParameter(24, "ShowLabel", ShowLabel);
            builder.AddComponentParameter(25, "Disabled", Disabled);
            builder.AddComponentParameter(26, "IsMenuButton", true);
            builder.AddComponentParameter(27, "ShowDropdownIndicator", !HideChevron);
            builder.AddComponentParameter(28, "FullWidth", FullWidthButton);
            builder.CloseComponent();
            return;
        }

        var frame = UseSimpleButton ? "" : $"border rounded px-2 h-7 {ButtonBgClasses} {ButtonBorderClasses} {ButtonRingClasses}";
        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "type", "button");
        builder.AddAttribute(32, "disabled", Disabled);
        builder.AddAttribute(33, "class", $"flex flex-row items-center gap-2 text-sm focus:outline-none {frame} {ButtonTextColorClasses} {(FullWidthButton ? "w-full justify-between" : "w-fit")} {(Disabled ? "opacity-50 cursor-default" : "cursor-pointer")}");
        if (!string.IsNullOrEmpty(FAIcon))
        {
            builder.OpenElement(34, "i");
            builder.AddAttribute(35, "class", FontAwesomeHelper.GetFAIconClasses(FAIcon));
            builder.CloseElement();
        }
        if (ShowLabel)
        {
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "truncate");
            builder.AddContent(38, Label);
            builder.CloseElement();
        }
        if (!HideChevron)
        {
            builder.OpenElement(39, "i");
            builder.AddAttribute(40, "class", "fa-solid fa-chevron-down text-xs");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private List<MenuItem> BuildMenuItems()
    {
        var items = new List<MenuItem>();
        if (Options != null)
        {
            foreach (var option in Options)
            {
                items.Add(new MenuItem(option.Label, option.Icon, _ => SelectAsync(() => OnValueSelectedAsync?.Invoke(option.Value)), option.CustomRenderFragment)
                {
                    IsChecked = option.IsSelected
                });
            }
        }
        else if (Items != null)
        {
            foreach (var item in Items)
                items.Add(new MenuItem(item, null, _ => SelectAsync(() => OnItemClickedAsync?.Invoke(item))));
        }
        return items;
    }

    private async Task SelectAsync(Func<Task> onSelected)
    {
        Close();
        var task = onSelected();
        if (task != null)
            await task;
    }

    public void Close()
    {
        _menuControl?.HideMenu();
    }
}
