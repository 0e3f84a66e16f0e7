/*
 * Renders a Blazor dialog that lists key/label pairs as checkable rows, lets the user select some,
 * and hands the selected keys back through a callback. Show takes the pairs, clears any earlier
 * selection and opens the wrapped BaseDialog, whose reference is captured when the component
 * renders. Clicking a row or its checkbox both go through ToggleItem, which flips that key's
 * membership in the selection set and re-renders. Recover passes a copy of the selected keys to
 * OnItemsRestored and then closes the dialog; Cancel only closes it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;

namespace VulcanShared.Controls.Dialogs.Settings;

public class RestoreToolbarItemsDialog : VenusComponentBase
{
    [Inject] private ILocalizer Localizer { get; set; }

    private BaseDialog? _baseDialog;
    /// <summary>
    /// Each pair's Key is the identifier returned to the caller; its Value is the text shown in the
    /// row.
    /// </summary>
    private List<KeyValuePair<string, string>> _removedItems = new();
    /// <summary>
    /// Selection is tracked by key, so rows that share a key also share one checked state.
    /// </summary>
    private HashSet<string> _selectedItems = new();

    [Parameter] public EventCallback<List<string>> OnItemsRestored { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BaseDialog>(0);
        builder.AddComponentParameter(1, "Title", (string)Localizer["RestoreToolbarItemsDialog.Title", 0]);
        builder.AddComponentParameter(2, "BackgroundColorClasses", "bg-vapp-surface-3");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildDialogContent);
        // _baseDialog stays null until BaseDialog has rendered; Show relies on it being set.
        builder.AddComponentReferenceCapture(36, value => _baseDialog = (BaseDialog)value);
        builder.CloseComponent();
    }

    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "flex flex-col gap-4 w-[350px] max-w-full");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "text-sm text-vapp-text-muted");
        builder.AddContent(8, Localizer["RestoreToolbarItemsDialog.Description", 0]);
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n\n            ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "max-h-[300px] overflow-y-auto border rounded border-vapp-border");
        foreach (var item in _removedItems)
        {
            var isSelected = _selectedItems.Contains(item.Key);

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "flex items-center gap-3 px-3 py-2 cursor-pointer " + (isSelected ? "bg-vapp-surface-3" : "hover:bg-vapp-surface-1") + " transition ease-out duration-150");
            // Each iteration captures its own item, so every row toggles only its own key.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleItem(item.Key)));

            builder.OpenElement(15, "input");
            builder.AddAttribute(16, "type", "checkbox");
            builder.AddAttribute(17, "checked", isSelected);
            builder.AddAttribute(18, "class", "cursor-pointer");
            // Stopping propagation keeps the checkbox click from also reaching the row's onclick.
            // Otherwise one click would fire both onchange and the row handler, and the two
            // toggles would cancel each other out.
            builder.AddEventStopPropagationAttribute(19, "onclick", true);
            builder.AddAttribute(20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleItem(item.Key)));
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n                        ");

            builder.OpenElement(22, "span");
            builder.AddContent(23, item.Value);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n\n            ");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "flex justify-end gap-2");

        builder.OpenComponent<CompactButton>(27);
        builder.AddComponentParameter(28, "Label", (string)Localizer["Button.Cancel", 0]);
        builder.AddComponentParameter(29, "OnClickCallback", EventCallback.Factory.Create(this, Hide));
        builder.CloseComponent();
        builder.AddMarkupContent(30, "\n                ");

        builder.OpenComponent<CompactButton>(31);
        builder.AddComponentParameter(32, "Label", (string)Localizer["Button.Recover", 0]);
        builder.AddComponentParameter(33, "OnClickCallback", EventCallback.Factory.Create(this, RestoreSelected));
        // Recover is disabled while the selection is empty, e.g. right after Show clears it.
        builder.AddComponentParameter(34, "Disabled", !_selectedItems.Any());
        builder.AddComponentParameter(35, "ShowOutline", true);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    public void Show(List<KeyValuePair<string, string>> removedItems)
    {
        // A null argument becomes an empty list. The list is kept by reference rather than copied.
        _removedItems = removedItems ?? new List<KeyValuePair<string, string>>();
        // Clearing here keeps selections from an earlier opening from carrying over.
        _selectedItems.Clear();
        _baseDialog.Show();
    }

    public void Hide()
    {
        _baseDialog?.Hide();
    }

    private void ToggleItem(string itemId)
    {
        if (_selectedItems.Contains(itemId))
            _selectedItems.Remove(itemId);
        else
            _selectedItems.Add(itemId);

        StateHasChanged();
    }

    private async Task RestoreSelected()
    {
        if (_selectedItems.Any())
        {
            // ToList hands the handler a snapshot, so later toggles or clears do not change what
            // it received.
            await OnItemsRestored.InvokeAsync(_selectedItems.ToList());
        }

        // Closes after the callback has finished, and also when nothing was selected.
        Hide();
    }
}
