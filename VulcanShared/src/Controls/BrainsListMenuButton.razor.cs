/*
 * Renders the button that opens the brains menu, as either a custom fragment or a compact "plus"
 * button with a localized tooltip. In multi-circuit mode with a message bus present, the button
 * sits in a plain wrapper; a click there publishes the button's horizontal position to the main
 * window instead of opening a local menu. Otherwise the button is placed inside a MenuControl
 * whose menu is a BrainsListMenu, which receives the captured MenuControl and a forwarded
 * OnNavigateToBrain. Initialize resolves the optional bus and circuit context before the first
 * render, so BuildRenderTree can choose its branch.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using WelreLio.Core;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Model;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Controls;

public class BrainsListMenuButton : VenusComponentBase
{
    [Parameter] public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }
    [Parameter] public bool HideBrainsOption { get; set; }
    [Parameter] public RenderFragment CustomButtonRenderFragment { get; set; }

    [Inject] private VulcanInteractionManager InteractionManager { get; set; }
    [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; }
    [Inject] private IJSRuntime JSRuntime { get; set; }
    [Inject] private IServiceProvider ServiceProvider { get; set; }
    [Inject] private ILocalizer Localizer { get; set; }

    /// <summary>
    /// Set by the reference capture and handed to BrainsListMenu so the menu can close itself. It
    /// is null until the MenuControl has rendered once.
    /// </summary>
    private MenuControl _menuControl;
    /// <summary>
    /// Both services come from GetService, so they are null when not registered, and a null bus
    /// disables the multi-circuit branch.
    /// </summary>
    private ICircuitMessageBus _circuitMessageBus;
    private ICircuitContext _circuitContext;
    /// <summary>
    /// Captured from the wrapper div so HandleClickAsync can find the element in the page.
    /// </summary>
    private ElementReference _buttonRef;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (BackendPlatformInfo.IsMultiCircuit && _circuitMessageBus != null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClickAsync));
            builder.AddElementReferenceCapture(2, value => _buttonRef = value);
            RenderButton(builder, 3);
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<MenuControl>(4);
        builder.AddComponentParameter(5, "ButtonAnchorPoint", AnchorPoint.BottomRight);
        builder.AddComponentParameter(6, "MenuAnchorPoint", AnchorPoint.TopRight);
        builder.AddAttribute(7, "ButtonFragment", (RenderFragment)(buttonBuilder => RenderButton(buttonBuilder, 0)));
        builder.AddAttribute(8, "MenuFragment", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenComponent<BrainsListMenu>(0);
            menuBuilder.AddComponentParameter(1, "MenuControl", _menuControl);
            // Re-wraps the parent's callback with this component as the receiver, so the menu's
            // navigation event reaches the same handler this button was given.
            menuBuilder.AddComponentParameter(2, "OnNavigateToBrain", EventCallback.Factory.Create<NavigateToBrainEventArgs>(this, OnNavigateToBrain));
            menuBuilder.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(9, value => _menuControl = (MenuControl)value);
        builder.CloseComponent();
    }

    private void RenderButton(RenderTreeBuilder builder, int sequence)
    {
        // The region lets both the wrapper and the MenuControl button fragment call this with
        // their own outer sequence.
        builder.OpenRegion(sequence);
        if (CustomButtonRenderFragment == null)
        {
            builder.OpenComponent<CompactButton>(0);
            builder.AddComponentParameter(1, "FAIcon", "plus");
            builder.AddComponentParameter(2, "Label", Localizer["Button.NewTab"]);
            builder.AddComponentParameter(3, "Tooltip", GetNewTabTooltip());
            builder.AddComponentParameter(4, "ShowLabel", false);
            builder.AddComponentParameter(5, "IsMenuButton", true);
            builder.AddComponentParameter(6, "TextColorClasses", "text-vapp-text-secondary hover:text-vapp-text-primary");
            builder.AddComponentParameter(7, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
            builder.AddComponentParameter(8, "Class", "w-6");
            builder.AddComponentParameter(9, "XPadding", 0d);
            builder.AddComponentParameter(10, "YPadding", 0d);
            builder.CloseComponent();
        }
        else
        {
            builder.AddContent(11, CustomButtonRenderFragment);
        }
        builder.CloseRegion();
    }

    protected override void Initialize()
    {
        _circuitMessageBus = ServiceProvider.GetService<ICircuitMessageBus>();
        _circuitContext = ServiceProvider.GetService<ICircuitContext>();
    }

    /// <summary>
    /// When a shortcut is mapped for the new-tab command, it is appended to the label, for example
    /// "New tab (Ctrl+T)". Otherwise the plain label is returned.
    /// </summary>
    private string GetNewTabTooltip()
    {
        string label = Localizer["Button.NewTab"];
        Dictionary<string, string> shortcuts = InteractionManager.GetCommandShortcuts();
        if (shortcuts != null && shortcuts.TryGetValue("MainMenu.File.NewTab", out string shortcut) && !string.IsNullOrEmpty(shortcut))
        {
            return $"{label} ({shortcut})";
        }
        return label;
    }

    private async Task HandleClickAsync(MouseEventArgs e)
    {
        // The same condition as in BuildRenderTree is checked again, because this handler is only
        // useful in the wrapper branch.
        if (!BackendPlatformInfo.IsMultiCircuit || _circuitMessageBus == null)
        {
            // Outside multi-circuit mode the MenuControl handles the click.
            return;
        }

        // Publish the button's position to the main window.
        double x = await JSRuntime.InvokeAsync<double>("eval",
            "(function(el) { return el ? el.getBoundingClientRect().left : " + e.ClientX.ToString(System.Globalization.CultureInfo.InvariantCulture) + "; })(document.querySelector('[_bl_" + _buttonRef.Id + "]'))");
        // The script returns the wrapper's left edge, or the click's ClientX if the element is not
        // found. Invariant culture keeps a decimal point in any locale, so 812.5 becomes
        // {"x":812.5,"y":0}.
        string data = "{\"x\":" + x.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"y\":0}";
        // When there is no circuit context, window id 0 is sent.
        _circuitMessageBus.Publish("toolbar-click:brains-list", data, _circuitContext?.WindowId ?? 0, CircuitMessageSource.MainWindow);
    }
}
