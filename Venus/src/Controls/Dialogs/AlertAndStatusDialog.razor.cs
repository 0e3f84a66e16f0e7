/*
 * Shows the first alert-and-status model queued in the session list, as a modal dialog with
 * buttons, a dismissible status bar, or both. Only the head of the list is drawn. Closing the
 * alert removes that model, so the next queued one shows on the following render. After each
 * render that reveals a new alert, JavaScript calls limit keyboard navigation to that alert's
 * button row and focus its last button. A button click closes the alert first and then runs the
 * action at the same index as the clicked label.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Venus.Controls.Dialogs;

public class AlertAndStatusDialog : ComponentBase
{
    [Inject] private VenusJS VenusJS { get; set; }
    [Inject] private VenusSession VenusSession { get; set; }

    private Guid id = Guid.NewGuid();

    /// <summary>
    /// Set by the reference capture when an alert renders. CloseAlertAsync hides it once the queue
    /// is empty.
    /// </summary>
    private BaseDialog _baseDialog;

    // The model instance we attached the keyboard nav listener to. Used to detect
    // when the *current* alert changes so we can re-focus the correct button.
    private AlertAndStatusModel _lastScopedModel;

    /// <summary>
    /// The list is owned by the session and shared with other code. This component removes entries
    /// from it, and Update re-renders after outside changes.
    /// </summary>
    private List<AlertAndStatusModel> Models => this.VenusSession.AlertAndStatusModels;
    /// <summary>
    /// Null when the queue is empty, which makes both render branches draw nothing.
    /// </summary>
    private AlertAndStatusModel CurrentModel => Models.FirstOrDefault();

    // Per-model button container id. Scoping our keyboard-nav JS listener to just this
    // container means stray focus elsewhere (e.g. focus stuck on a grid row that was
    // clicked earlier) can never hijack Enter/Space/Escape.
    private static string ButtonContainerId(AlertAndStatusModel model) => $"alert-buttons-{model.Id}";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        AlertAndStatusModel model = CurrentModel;

        if (model?.PendingAlert is not null)
        {
            builder.OpenComponent<BaseDialog>(0);
            builder.AddComponentParameter(1, "OnCancel", new Action(() => { _ = CloseAlertAsync(); }));
            // The dialog can only be dragged when the model has a non-empty title.
            builder.AddComponentParameter(2, "Settings", new BaseDialog.DialogSettings
            {
                IsDraggable = !string.IsNullOrEmpty(model.AlertTitle),
                PersistDialog = true
            });
            builder.AddComponentParameter(3, "StartVisible", true);
            builder.AddComponentParameter(4, "Title", model.AlertTitle);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(6, "div");
                content.AddAttribute(7, "class", "mb-6");
                // AllowHtml decides whether the alert text is inserted as raw markup or as encoded
                // text.
                if (model.AllowHtml)
                    content.AddContent(8, (MarkupString)model.PendingAlert);
                else
                    content.AddContent(9, model.PendingAlert);
                content.CloseElement();

                content.AddMarkupContent(10, "\n\t\t");

                content.OpenElement(11, "div");
                // This id is what ScopeKeyboardNavToButtonsAsync and CloseAlertAsync pass to the
                // JavaScript listener calls.
                content.AddAttribute(12, "id", ButtonContainerId(model));
                content.AddAttribute(13, "tabindex", "-1");
                content.AddAttribute(14, "keyboard-selectable-button-row");
                content.AddAttribute(15, "class", "flex gap-4 justify-end content-center outline-none");
                // The C# handler only reacts to Escape; other keys reach it and are ignored here.
                content.AddAttribute(16, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDownAsync));

                // With no Buttons a single Ok button is drawn. It closes the alert without running
                // any action, and it is index 0 for the focus call ((null ?? 1) - 1 = 0).
                if (model.Buttons is null)
                {
                    content.OpenElement(17, "div");
                    content.AddAttribute(18, "keyboard-selectable");
                    content.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseAlertAsync()));
                    content.AddMarkupContent(20, "<div class=\"btn-default w-32\">Ok</div>");
                    content.CloseElement();
                }
                else
                {
                    foreach (string button in model.Buttons)
                    {
                        content.OpenElement(21, "div");
                        content.AddAttribute(22, "keyboard-selectable");
                        // The foreach variable is fresh on each iteration, so each lambda passes
                        // its own label.
                        content.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AlertButtonClickedAsync(button)));
                        content.OpenElement(24, "div");
                        content.AddAttribute(25, "class", "btn min-w-[8rem] max-w-[18rem] w-auto");
                        content.AddContent(26, button);
                        content.CloseElement();
                        content.CloseElement();
                    }
                }

                content.CloseElement();
            }));
            builder.AddComponentReferenceCapture(27, value => _baseDialog = (BaseDialog)value);
            builder.CloseComponent();
        }

        if (model?.StatusMessage is not null)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "section pt-4 pb-0");

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "flex place-items-center border border-vapp-border rounded bg-vapp-elevated-1 text-sm p-2");

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "flex-grow message");
            // The status text is always inserted as markup, whatever AllowHtml says.
            builder.AddContent(34, (MarkupString)model.StatusMessage);
            builder.CloseElement();

            builder.AddMarkupContent(35, "\n\t\t\t");

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "cursor-pointer");
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearStatus));
            builder.AddMarkupContent(39, "<i class=\"fas fa-window-close\"></i>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// ReferenceEquals against _lastScopedModel keeps the JavaScript setup to one run per alert
    /// model, not one per render. When the head of the queue changes to another model with an
    /// alert, it runs again.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        AlertAndStatusModel model = CurrentModel;
        if (model?.PendingAlert is not null && !ReferenceEquals(model, _lastScopedModel))
        {
            _lastScopedModel = model;
            await ScopeKeyboardNavToButtonsAsync(model);
        }
    }

    /// <summary>
    /// Attaches the listener, refreshes the selectable elements and resets them, in that order,
    /// then focuses by index. For example, three buttons give index 2, the rightmost.
    /// </summary>
    private async Task ScopeKeyboardNavToButtonsAsync(AlertAndStatusModel model)
    {
        string containerId = ButtonContainerId(model);
        await this.VenusJS.VenusUtilsInvokeVoidAsync("addKeyboardNavEventListener", containerId);
        await this.VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements", containerId);
        await this.VenusJS.VenusUtilsInvokeVoidAsync("resetKeyboardSelectableElements");

        // Focus the rightmost (last) button so Enter/Space activates it by default.
        await this.VenusJS.VenusUtilsInvokeVoidAsync("focusKeyboardSelectableElementByIndex", (model.Buttons?.Length ?? 1) - 1, containerId);

        // Grab real browser focus into the container's tabindex="-1" wrapper so that
        // keyboard input goes to the alert buttons rather than wherever the user last clicked.
        await this.VenusJS.DomUtilsInvokeVoidAsync("focusElementById", containerId);
    }

    private async Task HandleKeyDownAsync(KeyboardEventArgs args)
    {
        if (args.Key == "Escape")
            await CloseAlertAsync();
    }

    /// <summary>
    /// This clears the status text. The model stays queued while it has a pending alert, so that
    /// alert is unaffected.
    /// </summary>
    private void ClearStatus()
    {
        // The status and the alert share one model, so the model is removed only when neither is
        // left.
        AlertAndStatusModel model = CurrentModel;
        if (model is null)
            return;

        model.StatusMessage = null;
        if (model.PendingAlert is null)
            Models.Remove(model);
    }

    /// <summary>
    /// Removing the model also drops any status message it still carries.
    /// </summary>
    private async Task CloseAlertAsync()
    {
        AlertAndStatusModel model = CurrentModel;
        if (model is not null)
        {
            await this.VenusJS.VenusUtilsInvokeVoidAsync("detachKeyboardNavEventListener", ButtonContainerId(model));
            model.PendingAlert = null;
            Models.Remove(model);
        }

        // Once the queue is empty, this resets keyboard selection globally and clears
        // _lastScopedModel. It then hides the dialog. If models remain, the dialog stays open and
        // shows the next one.
        if (!Models.Any())
        {
            await this.VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements", null, true);
            _lastScopedModel = null;
            _baseDialog.Hide();
        }

        // Needed because Models.Remove does not trigger a render by itself.
        StateHasChanged();
    }

    private async Task AlertButtonClickedAsync(string clickedButton)
    {
        // The model is captured before closing, because CloseAlertAsync removes it and
        // CurrentModel then points at the next one.
        AlertAndStatusModel model = CurrentModel;
        if (model is null)
            return;

        await CloseAlertAsync();

        if (model.Actions is null)
            return;

        int iAction = 0;
        // Actions is indexed in step with Buttons, and the first button whose label matches wins.
        // For example, Buttons ["Cancel","Save"] with a click on "Save" gives iAction 1 and runs
        // Actions[1]. A duplicate label always maps to its first index.
        foreach (string button in model.Buttons)
        {
            if (button == clickedButton)
            {
                if (model.Actions[iAction] is not null)
                    await model.Actions[iAction]();
                break;
            }
            iAction++;
        }
    }

    internal void Update()
    {
        // InvokeAsync moves the re-render onto the component's dispatcher, so code outside the
        // component can call this after changing the session list.
        InvokeAsync(() =>
        {
            StateHasChanged();
        });
    }
}
