using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using VulcanShared.Commands;
using VulcanShared.Pages;
using WelreLio.Sys;

namespace VulcanShared.Controls;

/// <summary>
/// Under the plex: the thoughts selected together (two or more), with a button that clears the
/// selection and a right-click menu of the selection commands ("SelectMenu"). The plex calls
/// Update after it changes the selection.
/// </summary>
public class SelectedThoughtsPanel : VenusComponentBase, IDisposable
{
    [CascadingParameter] public IInteractionContext? InteractionContext { get; set; }
    [Inject] private ILocalizer Localizer { get; set; } = null!;
    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = null!;
    [Inject] private VulcanInteractionManager InteractionManager { get; set; } = null!;

    private ContextPopover? _contextPopover;
    private MenuData? _menuData;

    public void Update() => InvokeAsync(StateHasChanged);

    /// <summary>Closes the selection menu; takes the id of the command that was chosen.</summary>
    public Task HideContextMenu(string commandId)
    {
        _contextPopover?.HidePopover();
        return Task.CompletedTask;
    }

    private void PrepareMenu()
    {
        _menuData?.Dispose();
        InteractionManager.Initialize(InteractionContext);
        _menuData = VulcanCommandManager.GetMenuData("SelectMenu", InteractionManager);
    }

    public void Dispose() => _menuData?.Dispose();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var selected = InteractionContext?.GetSelectedThoughts();
        if (selected == null || selected.Count < 2)
            return;

        builder.OpenComponent<ContextPopover>(20);
        builder.AddComponentParameter(21, "OnBeforeShow", EventCallback.Factory.Create(this, PrepareMenu));
        builder.AddAttribute(22, "PopoverContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<MenuListControl>(0);
            menu.AddComponentParameter(1, "MenuData", _menuData);
            menu.AddComponentParameter(2, "IsPopup", true);
            menu.AddComponentParameter(3, "OnMenuItemClickedAsync", new Func<string, Task>(HideContextMenu));
            menu.CloseComponent();
        }));
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(b => BuildPanel(b, selected)));
        builder.AddComponentReferenceCapture(24, value => _contextPopover = (ContextPopover)value);
        builder.CloseComponent();
    }

    private void BuildPanel(RenderTreeBuilder builder, List<WelreLio.Core.Model.Thought> selected)
    {
        // Above the past-thoughts and pins strips (z-10), which it may reach into at the bottom.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "absolute bottom-2 left-2 z-20 flex items-center gap-2 max-w-[80%] rounded-lg px-3 py-1.5 text-sm bg-vapp-surface-1 border border-vapp-border shadow");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "font-semibold shrink-0");
        builder.AddContent(4, string.Format(Localizer["SelectedThoughtsPanel.Selected"], selected.Count));
        builder.CloseElement();
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "truncate text-vapp-text-muted");
        builder.AddContent(7, string.Join(", ", selected.Select(t => t.CleanedUpName)));
        builder.CloseElement();
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "btn-quiet shrink-0");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSelectionAsync));
        builder.AddContent(11, Localizer["SelectedThoughtsPanel.Clear"]);
        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task ClearSelectionAsync()
    {
        if (InteractionContext != null)
            await InteractionContext.SetSelectedThoughtIdsAsync(new List<Guid>(), true);
        Update();
    }
}
