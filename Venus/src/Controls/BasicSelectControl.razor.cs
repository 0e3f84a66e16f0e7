/*
 * Renders a dropdown select built on MenuControl: a button fragment showing InitialValue through
 * SelectDropDownButton, and a menu fragment listing each string in Options. Choosing an item by
 * left or right click hides the menu, stores the string in SelectedValue and raises OnChange.
 * Mouse-enter and mouse-leave on the button track hover so that, with HideControls set, the
 * button's controls show only while hovered or while the menu is open. Disabled dims the button
 * and ignores hover and selection.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Venus.Controls;

public class BasicSelectControl : ComponentBase
{
    /// <summary>
    /// Filled by the reference capture after the first render. ShowControls reads it null-safely,
    /// and Selected relies on it being set, which holds because menu items exist only once
    /// rendered.
    /// </summary>
    private MenuControl _menuControl;
    /// <summary>
    /// Set and cleared by the button's mouse handlers and read only by ShowControls.
    /// </summary>
    private bool _isHovered;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MenuControl>(0);
        // RightJustify pins the menu's top-right corner under the button's bottom-right corner;
        // otherwise both align on the left.
        __builder.AddComponentParameter(1, "ButtonAnchorPoint", (object) global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Venus.Model.AnchorPoint>(RightJustify ? Venus.Model.AnchorPoint.BottomRight : Venus.Model.AnchorPoint.BottomLeft));
        __builder.AddComponentParameter(2, "MenuAnchorPoint", (object) global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Venus.Model.AnchorPoint>(RightJustify ? Venus.Model.AnchorPoint.TopRight : Venus.Model.AnchorPoint.TopLeft));
        __builder.AddAttribute(3, "ButtonFragment", (Microsoft.AspNetCore.Components.RenderFragment) (__builder2 =>
        {
            __builder2.OpenElement(4, "div");
            __builder2.AddAttribute(5, "class", "no-highlight");
            __builder2.AddAttribute<MouseEventArgs>(6, "onmouseenter", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>((object) this, new System.Action(() =>
            {
                // While disabled, hover state is frozen, so the controls neither appear nor hide
                // on hover.
                if (Disabled)
                    return;
                this._isHovered = true;
                this.StateHasChanged();
            })));
            __builder2.AddAttribute<MouseEventArgs>(7, "onmouseleave", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>((object) this, new System.Action(() =>
            {
                if (Disabled)
                    return;
                this._isHovered = false;
                this.StateHasChanged();
            })));
            __builder2.OpenElement(8, "div");
            __builder2.AddAttribute(9, "class", this.Disabled ? "opacity-60 cursor-not-allowed" : "");
            __builder2.OpenComponent<SelectDropDownButton>(10);
            // The button always shows InitialValue; picking an item updates SelectedValue but
            // changes this text only if the parent passes a new InitialValue.
            __builder2.AddComponentParameter(11, "ButtonText", (object) global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(InitialValue));
            __builder2.AddComponentParameter(12, "HideControls", (object) global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(HideControls));
            __builder2.AddComponentParameter(13, "ShowControls", (object) global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(ShowControls));
            __builder2.AddComponentParameter(14, "Disabled", (object) global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Disabled));
            __builder2.AddComponentParameter(15, "TextSizeClass", (object) global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(TextSizeClass));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.AddAttribute(16, "MenuFragment", (Microsoft.AspNetCore.Components.RenderFragment) (__builder2 =>
        {
            __builder2.OpenElement(17, "div");
            __builder2.AddAttribute(18, "class", "popup-window divide-y divide-vapp-border-subtle focus:outline-none");
            __builder2.AddAttribute(19, "role", "menu");
            __builder2.AddAttribute(20, "aria-orientation", "vertical");
            __builder2.AddAttribute(21, "aria-labelledby", "menu-button");
            __builder2.AddAttribute(22, "tabindex", "-1");
            __builder2.OpenElement(23, "div");
            __builder2.AddAttribute(24, "class");
            __builder2.AddAttribute(25, "role", "none");
            // Options must not be null when the menu renders, since foreach over null throws. Each
            // iteration captures its own option, so every item selects its own string; duplicate
            // strings appear twice and report the same value.
            foreach (string option in Options)
            {
                __builder2.OpenElement(26, "div");
                __builder2.AddAttribute(27, "class", "cursor-pointer block px-4 py-2 text-sm whitespace-nowrap hover:bg-vapp-btn-hover transition ease-out");
                __builder2.AddAttribute(28, "role", "menuitem");
                __builder2.AddAttribute(29, "tabindex", "-1");
                __builder2.AddAttribute<MouseEventArgs>(30, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>((object) this, new System.Action(() => this.Selected(option))));
                // Right-click selects as well.
                __builder2.AddAttribute<MouseEventArgs>(31, "oncontextmenu", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>((object) this, new System.Action(() => this.Selected(option))));
                __builder2.AddContent(32, (object) option);
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.AddComponentReferenceCapture(33, (Action<object>) (__value => this._menuControl = (MenuControl) __value));
        __builder.CloseComponent();
    }
    

    [Parameter]
    public List<string> Options { get; set; }

    [Parameter]
    public string InitialValue { get; set; }
    
    [Parameter]
    public bool RightJustify { get; set; }
    
    [Parameter]
    public EventCallback<string> OnChange { get; set; }
    
    [Parameter]
    public bool HideControls { get; set; }
    
    [Parameter]
    public bool Disabled { get; set; }
    
    [Parameter]
    public string TextSizeClass { get; set; } = "text-sm";

    /// <summary>
    /// Not a parameter; set only by Selected, so it stays null until the user picks an item.
    /// </summary>
    public string SelectedValue { get; set; }

    private bool ShowControls
    {
        get
        {
            // With HideControls true and no hover, controls show only while the menu is showing,
            // and not at all before the menu reference exists; in every other case they show.
            if (this.HideControls && !this._isHovered)
                return this._menuControl?.IsMenuShowing ?? false;
            return true;
        }
    }
    
    void Selected(string option)
    {
        // A disabled control ignores selection, leaving the menu open and OnChange unraised.
        if (!Disabled)
        {
            _menuControl.HideMenu();
            SelectedValue = option;
            // Not awaited, so the handler's completion and exceptions are not observed here.
            OnChange.InvokeAsync(SelectedValue);
        }
    }
}
