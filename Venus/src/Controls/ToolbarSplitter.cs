/*
 * Wraps a Splitter with a compact toolbar placed in its divider bar, exposing maximize/restore,
 * flip and rotate buttons alongside optional caller content. Parameters are copied into private
 * fields in OnParametersSet, and those fields are what is handed to the Splitter. The Splitter
 * reports position, flip and maximize changes back through two-way binds, and each change is
 * forwarded to the matching parent callback. The toolbar items are rebuilt on every render from
 * the current flip, maximize and orientation state. Each button click is routed by item id to the
 * captured Splitter instance or to local state changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Controls.Menu;

namespace Venus.Controls;

public class ToolbarSplitter : VenusComponentBase
{
    /// <summary>
    /// Holds the same id that GetToolbarMenuItems gives the AdditionalToolbarContent item, so
    /// MenuToolbar receives that item as ungrouped while the buttons are grouped.
    /// </summary>
    private readonly static HashSet<string> _ungroupedItemIds = ["additionalContent"];

    /// <summary>
    /// Set by the reference capture in BuildRenderTree, so it stays null until the first render.
    /// The click handler dereferences it directly, while the public methods tolerate null.
    /// </summary>
    private Splitter? _splitter;
    /// <summary>
    /// The orientation actually passed to the Splitter, which may be Auto. Rotate overwrites it
    /// with a fixed orientation.
    /// </summary>
    private Splitter.SplitterOrientation _orientation;
    /// <summary>
    /// The orientation used for icons and toolbar direction. It is copied from Orientation when
    /// that is not Auto, and otherwise comes only from the Splitter's EffectiveOrientationChanged
    /// callback.
    /// </summary>
    private Splitter.SplitterOrientation _effectiveOrientation;
    private bool _flip = false;
    private Splitter.MaximizedPane _maximized = Splitter.MaximizedPane.None;

    // Panes (passed through to Splitter).
    [Parameter] public RenderFragment? First { get; set; }
    [Parameter] public RenderFragment? Second { get; set; }

    // Toolbar-specific parameters.
    /// <summary>Content rendered at the start of the toolbar, before the compact maximize / flip / rotate buttons.</summary>
    [Parameter] public RenderFragment? AdditionalToolbarContent { get; set; }
    [Parameter] public Splitter.SplitterOrientation Orientation { get; set; }
    [Parameter] public EventCallback<Splitter.SplitterOrientation> OrientationChanged { get; set; }
    [Parameter] public bool Flip { get; set; } = false;
    [Parameter] public EventCallback<bool> FlipChanged { get; set; }
    [Parameter] public bool TransparentBar { get; set; } = false;
    [Parameter] public bool ShowRotateButton { get; set; } = true;
    [Parameter] public bool ShowFlipButton { get; set; } = true;

    /// <summary>Passed through to the splitter; controls whether the first and second panes may be swapped.</summary>
    [Parameter] public bool AllowFlip { get; set; } = true;

    // Position: two-way bound to Splitter.
    [Parameter] public double Position { get; set; } = 50;
    [Parameter] public EventCallback<double> PositionChanged { get; set; }

    /// <summary>
    /// Runs after the bind setter has already stored the Splitter's new value in Position, so the
    /// parent receives the updated position.
    /// </summary>
    private async Task OnPositionChangedAsync() => await PositionChanged.InvokeAsync(Position);

    // Wide bar (30px) vs narrow bar (6px).
    [Parameter] public bool UseWideBar { get; set; } = false;
    [Parameter] public EventCallback<bool> UseWideBarChanged { get; set; }

    // Size constraints.
    [Parameter] public double MinFirstSizePx { get; set; } = 100;
    [Parameter] public double MinSecondSizePx { get; set; } = 100;

    // Which pane (if any) may be maximized; the toolbar's maximize buttons follow this (flip-aware).
    [Parameter] public Splitter.AllowMaximizeMode AllowMaximize { get; set; } = Splitter.AllowMaximizeMode.Both;

    [Parameter] public bool LiveResize { get; set; } = true;
    [Parameter] public int AnimationDurationMs { get; set; } = 150;

    // Maximize state: mirrors Splitter's Maximized.
    [Parameter] public Splitter.MaximizedPane Maximized { get; set; } = Splitter.MaximizedPane.None;
    [Parameter] public EventCallback<Splitter.MaximizedPane> MaximizedChanged { get; set; }

    /// <summary>Colors for the toolbar <see cref="CompactButton"/>s (maximize/restore, flip, rotate); see <see cref="CompactButton.BgColorClasses"/>.</summary>
    [Parameter] public string ButtonBgColorClasses { get; set; } = "bg-vapp-surface-1";

    // CSS classes for styling.
    [Parameter] public string? Class { get; set; }
    [Parameter] public string? SplitterBarClass { get; set; }
    [Parameter] public string? FirstPaneClass { get; set; }
    [Parameter] public string? SecondPaneClass { get; set; }

    // Event callbacks.
    [Parameter] public EventCallback OnDragStart { get; set; }
    [Parameter] public EventCallback OnDragEnd { get; set; }
    [Parameter] public EventCallback OnSplitterClick { get; set; }

    /// <summary>
    /// Feeds both SplitterBarSize and MaximizedBorderSize, so the bar width and the maximized
    /// border always match: 6 normally and 30 when UseWideBar is set.
    /// </summary>
    private double BarSize => UseWideBar ? 30 : 6;
    private bool IsHorizontal => _effectiveOrientation == Splitter.SplitterOrientation.Horizontal;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
{
    // The Splitter receives the private copies _orientation, _flip and _maximized rather than the
    // raw parameters, so toolbar clicks can change them between parameter passes.
    __builder.OpenComponent<Splitter>(0);
    __builder.AddComponentParameter(1, "Orientation", (object)(Splitter.SplitterOrientation)
_orientation);
    __builder.AddComponentParameter(2, "EffectiveOrientationChanged", (object)(Microsoft.AspNetCore.Components.EventCallback<Splitter.SplitterOrientation>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Splitter.SplitterOrientation>(this,
OnEffectiveOrientationChangedAsync));
    __builder.AddComponentParameter(3, "AllowFlip", (object)(bool)AllowFlip);
    __builder.AddComponentParameter(4, "AllowMaximize", (object)(Splitter.AllowMaximizeMode)
AllowMaximize);
    __builder.AddComponentParameter(5, "MinFirstSizePx", (object)(double)
MinFirstSizePx);
    __builder.AddComponentParameter(6, "MinSecondSizePx", (object)(double)
MinSecondSizePx);
    __builder.AddComponentParameter(7, "SplitterBarSize", (object)(double)
BarSize);
    __builder.AddComponentParameter(8, "TransparentBar", (object)(bool)
TransparentBar);
    __builder.AddComponentParameter(9, "ShowBorderWhenMaximized", (object)(bool)true);
    __builder.AddComponentParameter(10, "MaximizedBorderSize", (object)(double)
BarSize);
    __builder.AddComponentParameter(11, "LiveResize", (object)(bool)
LiveResize);
    __builder.AddComponentParameter(12, "AnimationDurationMs", (object)(int)
AnimationDurationMs);
    __builder.AddComponentParameter(13, "Class", (object)(string?)
Class);
    __builder.AddComponentParameter(14, "SplitterBarClass", (object)(string?)
SplitterBarClass);
    __builder.AddComponentParameter(15, "FirstPaneClass", (object)(string?)
FirstPaneClass);
    __builder.AddComponentParameter(16, "SecondPaneClass", (object)(string?)
SecondPaneClass);
    __builder.AddComponentParameter(17, "OnDragStart", (object)(Microsoft.AspNetCore.Components.EventCallback)Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this,
OnDragStart));
    __builder.AddComponentParameter(18, "OnDragEnd", (object)(Microsoft.AspNetCore.Components.EventCallback)Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this,
OnDragEnd));
    __builder.AddComponentParameter(19, "OnSplitterClick", (object)(Microsoft.AspNetCore.Components.EventCallback)Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this,
OnSplitterClick));
    __builder.AddComponentParameter(20, "Position", (object)(double)
Position);
    // Two-way bind: the setter stores the Splitter's value in Position and then awaits
    // OnPositionChangedAsync to notify the parent.
    __builder.AddComponentParameter(21, "PositionChanged", (object)(Microsoft.AspNetCore.Components.EventCallback<double>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<double>(this,
Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<double>(this,
Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<double>(__value => { Position = __value; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(OnPositionChangedAsync); }, Position),
Position)));
    __builder.AddComponentParameter(22, "Flip", (object)(bool)
_flip);
    // Flip and Maximized binds write into the private fields first and then call handlers that
    // copy those fields back into the public parameters and raise the parent callbacks.
    __builder.AddComponentParameter(23, "FlipChanged", (object)(Microsoft.AspNetCore.Components.EventCallback<bool>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this,
Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<bool>(this,
Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<bool>(__value => { _flip = __value; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(OnFlipChangedAsync); }, _flip),
_flip)));
    __builder.AddComponentParameter(24, "Maximized", (object)(Splitter.MaximizedPane)
_maximized);
    __builder.AddComponentParameter(25, "MaximizedChanged", (object)(Microsoft.AspNetCore.Components.EventCallback<Splitter.MaximizedPane>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Splitter.MaximizedPane>(this,
Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<Splitter.MaximizedPane>(this,
Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<Splitter.MaximizedPane>(__value => { _maximized = __value; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(OnMaximizedChangedAsync); }, _maximized),
_maximized)));
    __builder.AddAttribute(26, "First", (object?)(RenderFragment?)(__builder2 => {
__builder2.AddContent(27, First);
}
));
    __builder.AddAttribute(28, "Second", (object?)(RenderFragment?)(__builder2 => {
__builder2.AddContent(29, Second);
}
));
    // The toolbar is rendered inside the splitter bar. Its items are recomputed on every render,
    // so they always reflect the current flip, maximize and orientation state.
    __builder.AddAttribute(30, "SplitterContent", (object?)(RenderFragment?)(__builder2 => {
__builder2.OpenComponent<Venus.Controls.Menu.MenuToolbar>(31);
__builder2.AddComponentParameter(32, "MenuItems", (object)(List<MenuItem>)
GetToolbarMenuItems());
// Vertical is true exactly when the effective orientation is horizontal, matching the left/right
// chevrons chosen for that case in GetToolbarMenuItems.
__builder2.AddComponentParameter(33, "Vertical", (object)(bool)
IsHorizontal);
__builder2.AddComponentParameter(34, "GroupButtons", (object)(bool)true);
__builder2.AddComponentParameter(35, "UseSmallButtons", (object)(bool)true);
__builder2.AddComponentParameter(36, "UngroupedItemIds", (object)(HashSet<string>)
        _ungroupedItemIds);
__builder2.CloseComponent();
}
));
    __builder.AddComponentReferenceCapture(37, (__value) => {
_splitter = (Splitter?)__value;
}
);
    __builder.CloseComponent();
}
    }
    /// <summary>
    /// Each parameter pass overwrites the local copies. A parent that does not bind back will
    /// therefore push its own older value again when it re-renders.
    /// </summary>
    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        _orientation = Orientation;
        _flip = Flip;
        _maximized = Maximized;
        // With Auto, the last orientation reported by the Splitter is kept rather than reset.
        if (Orientation != Splitter.SplitterOrientation.Auto)
        {
            _effectiveOrientation = Orientation;
        }
    }

    /// <summary>
    /// Keeps the public parameter in step with the value the Splitter just reported before
    /// notifying the parent.
    /// </summary>
    private async Task OnMaximizedChangedAsync()
    {
        Maximized = _maximized;
        await MaximizedChanged.InvokeAsync(_maximized);
    }

    private async Task OnFlipChangedAsync()
    {
        Flip = _flip;
        await FlipChanged.InvokeAsync(_flip);
    }

    /// <summary>
    /// The parent's OrientationChanged receives the resolved orientation. A parent bound to
    /// Orientation therefore gets a concrete value back even when it passed Auto.
    /// </summary>
    private async Task OnEffectiveOrientationChangedAsync(Splitter.SplitterOrientation effectiveOrientation)
    {
        _effectiveOrientation = effectiveOrientation;
        await OrientationChanged.InvokeAsync(effectiveOrientation);
    }

    /// <summary>
    /// Builds the item list in this order: optional caller content, a spacer, then the maximize or
    /// restore buttons, and finally a separator followed by flip and rotate.
    /// </summary>
    private List<MenuItem> GetToolbarMenuItems()
    {
        var maximizeFirstIcon = IsHorizontal ? "chevron-left" : "chevron-up";
        var maximizeSecondIcon = IsHorizontal ? "chevron-right" : "chevron-down";
        var flipIcon = IsHorizontal ? "right-left" : "up-down";
        var rotateIcon = IsHorizontal ? "arrow-turn-right" : "arrow-turn-up";

        var items = new List<MenuItem>();

        if (AdditionalToolbarContent is not null)
        {
            items.Add(new MenuItem("additionalContent", "", null, AdditionalToolbarContent));
        }

        items.Add(MenuItem.Spacer);

        // Which maximize buttons may show depends on AllowMaximize and, through _flip, on which pane sits where.
        bool firstAllowed = AllowMaximize is Splitter.AllowMaximizeMode.Both or Splitter.AllowMaximizeMode.First;
        bool secondAllowed = AllowMaximize is Splitter.AllowMaximizeMode.Both or Splitter.AllowMaximizeMode.Second;
        // Maps allowed panes onto screen positions. When flipped, the first pane sits where the
        // second normally would. Example: with AllowMaximize=First and _flip false, firstAllowed
        // is true and secondAllowed is false, so only rightDown shows, and clicking it calls
        // MaximizeFirst.
        bool nonMovingAllowed = _flip ? firstAllowed : secondAllowed;
        bool movingAllowed = _flip ? secondAllowed : firstAllowed;

        // Example: with _flip false and _maximized=First, isMovingMaximized is true. If the first
        // pane may be maximized, only leftUp appears, and clicking it restores. Flip and rotate
        // are hidden while a pane is maximized.
        if (_maximized != Splitter.MaximizedPane.None)
        {
            // While a pane is maximized, only the single restore button is shown.
            bool isMovingMaximized = _flip ? _maximized == Splitter.MaximizedPane.Second : _maximized == Splitter.MaximizedPane.First;
            if (isMovingMaximized && movingAllowed)
                items.Add(CreateToolbarMenuItem("leftUp", maximizeFirstIcon));
            else if (!isMovingMaximized && nonMovingAllowed)
                items.Add(CreateToolbarMenuItem("rightDown", maximizeSecondIcon));
            return items;
        }

        // leftUp uses the first-side chevron but maximizes the pane on the far side: the second
        // pane, or the first when flipped. This matches HandleToolbarClickAsync.
        if (nonMovingAllowed)
            items.Add(CreateToolbarMenuItem("leftUp", maximizeFirstIcon));
        if (movingAllowed)
            items.Add(CreateToolbarMenuItem("rightDown", maximizeSecondIcon));
        // The separator is added only when at least one of flip or rotate follows, so no trailing
        // divider appears.
        if (ShowFlipButton || ShowRotateButton) items.Add(MenuItem.Separator);
        if (ShowFlipButton) items.Add(CreateToolbarMenuItem("flip", flipIcon));
        if (ShowRotateButton) items.Add(CreateToolbarMenuItem("rotate", rotateIcon));

        return items;
    }

    /// <summary>
    /// The lambda captures id, so each CompactButton reports its own item id to
    /// HandleToolbarClickAsync. The icon is also stored on the MenuItem itself.
    /// </summary>
    private MenuItem CreateToolbarMenuItem(string id, string icon)
    {
        RenderFragment fragment = __builder => {
    __builder.OpenComponent<CompactButton>(38);
    __builder.AddComponentParameter(39, "FAIcon", (object)(string?)
icon);
    __builder.AddComponentParameter(40, "UseSmallButtons", (object)(bool)true);
    __builder.AddComponentParameter(41, "BgColorClasses", (object)(string?)
ButtonBgColorClasses);
    __builder.AddComponentParameter(42, "OnClickCallback", (object)(Microsoft.AspNetCore.Components.EventCallback)Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this,
() => HandleToolbarClickAsync(id)));
    __builder.CloseComponent();
};
        return new MenuItem(id, icon, null, fragment);
    }

    /// <summary>
    /// Unknown ids fall through the switch and do nothing. The maximize cases use the Splitter
    /// methods, while rotate and flip change local state and notify the parent.
    /// </summary>
    private async Task HandleToolbarClickAsync(string itemId)
    {
        switch (itemId)
        {
            case "leftUp":
                // Example: with _flip false, leftUp restores if First is maximized and otherwise
                // calls MaximizeSecond. With _flip true, the roles of First and Second swap.
                if (_maximized == (_flip ? Splitter.MaximizedPane.Second : Splitter.MaximizedPane.First))
                    await _splitter!.Restore();
                else if (_flip)
                    await _splitter!.MaximizeFirst();
                else
                    await _splitter!.MaximizeSecond();
                break;
            case "rightDown":
                if (_maximized == (_flip ? Splitter.MaximizedPane.First : Splitter.MaximizedPane.Second))
                    await _splitter!.Restore();
                else if (_flip)
                    await _splitter!.MaximizeSecond();
                else
                    await _splitter!.MaximizeFirst();
                break;
            case "rotate":
                // Rotates relative to the effective orientation, so Auto becomes a fixed
                // orientation. For example, an effective Horizontal becomes Vertical.
                // _effectiveOrientation is not updated here; it follows on the next parameter pass
                // or Splitter callback.
                _orientation = IsHorizontal ? Splitter.SplitterOrientation.Vertical : Splitter.SplitterOrientation.Horizontal;
                Orientation = _orientation;
                await OrientationChanged.InvokeAsync(_orientation);
                break;
            case "flip":
                // Flips locally and mirrors the new value into the parameter before notifying the
                // parent, so the next render passes the new value to the Splitter.
                _flip = !_flip;
                Flip = _flip;
                await FlipChanged.InvokeAsync(_flip);
                break;
        }
    }

    // Public methods for external control.
    public async Task MaximizeFirst() => await (_splitter?.MaximizeFirst() ?? Task.CompletedTask);
    public async Task MaximizeSecond() => await (_splitter?.MaximizeSecond() ?? Task.CompletedTask);
    public async Task Restore() => await (_splitter?.Restore() ?? Task.CompletedTask);
    public async Task ToggleMaximize(Splitter.MaximizedPane pane) => await (_splitter?.ToggleMaximize(pane) ?? Task.CompletedTask);

    /// <summary>
    /// Changes only the local parameter and notifies the parent. The new BarSize takes effect on
    /// the next render, and a later parameter pass from a non-binding parent can reset it.
    /// </summary>
    public async Task ToggleBarSize()
    {
        UseWideBar = !UseWideBar;
        await UseWideBarChanged.InvokeAsync(UseWideBar);
    }
}
