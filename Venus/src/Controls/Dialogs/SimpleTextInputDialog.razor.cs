/*
 * A Blazor component that wraps BaseDialog to ask the user for one text value, showing either a
 * single-line input or a textarea inside the dialog's child content. Every change to the value
 * goes through the private Value setter: keystrokes via the oninput binder, the Show overloads,
 * ChangeValue and ResetValue. The setter recomputes whether submit is disabled. Submitting, from
 * the dialog's button or from Enter in single-line mode, runs SubmitAsync. It rejects input while
 * submit is disabled, passes the value to OnSubmitAsync, clears it and reports whether the dialog
 * should stay open. Show and Hide need _baseDialog, which is only captured after the first render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus.Controls.Dialogs;

namespace Venus.Controls.Dialogs;

public class SimpleTextInputDialog : ComponentBase
{
    // A title that will be shown on the offcanvas
    [Parameter]
    public string Title { get; set; }

    [Parameter]
    public string CustomStyle { get; set; }

    [Parameter]
    public string InputClasses { get; set; }

    [Parameter]
    public string Placeholder { get; set; }

    [Parameter]
    public string Description { get; set; }

    [Parameter]
    public string CustomSubmitButtonLabel { get; set; }

    // One way to prefill the text input with a value..
    // this must be immutable by the parent at the time of Show() call
    [Parameter]
    public string PrefillTextInputValue { get; set; }

    // This callback is triggered whenever user hits the "Submit" button on the dialog
    // with the input value from the text input
    [Parameter]
    public Func<string, Task> OnSubmitAsync { get; set; }

    [Parameter]
    public Func<ElementReference, Task> OnFocusedCallbackAsync { get; set; }

    [Parameter]
    public Action OnCancel { get; set; }

    [Parameter]
    public Func<string, bool> CheckForValidInputCallback { get; set; }

    [Parameter]
    public int Rows { get; set; } = 4;

    [Parameter]
    public bool SpellcheckEnabled { get; set; }

    [Parameter]
    public string AutoCapitalizeValue { get; set; }

    [Parameter]
    public string AutoCorrectValue { get; set; }

    [Parameter]
    public string InputMode { get; set; }

    [Parameter]
    public bool AllowMultipleLines { get; set; }

    [Parameter]
    public bool IsPasswordTextInput { get; set; }

    [Parameter]
    public string ResponseMessage { get; set; }

    // If the server does something async when the submit button is clicked, it might provide feedback
    // in the response message.  If so, it should mark this bit so that this dialog doesn't close
    // automatically
    [Parameter]
    public bool PersistDialogOnSubmit { get; set; }

    // If there's something special that we want the user to be able to configure/add to the next
    // in the same RenderTree, the parent component can specify it here and we'll include it
    [Parameter]
    public RenderFragment CustomRenderFragment { get; set; }

    [Inject]
    private VenusJS VenusJS { get; set; }

    private string _value;

    private bool _disableSubmitButton = true;

    private ElementReference _autofocusInputText;

    /// <summary>
    /// Validation lives in the setter: with no CheckForValidInputCallback, input is valid only when
    /// non-empty, so "" or null disables submit and "a" enables it.
    /// </summary>
    private string Value
    {
        get => _value;
        set
        {
            // Because an unchanged value returns early, the disabled flag is not recomputed in
            // that case, which is why the Show overloads set the flag explicitly afterwards.
            if (_value == value)
            {
                return;
            }

            _value = value;

            // The null-conditional call yields a nullable bool that is null only when no callback
            // is set, which selects the non-empty fallback below.
            var valid = CheckForValidInputCallback?.Invoke(Value);

            if (valid == null)
            {
                valid = !string.IsNullOrEmpty(Value);
            }

            _disableSubmitButton = !valid.Value;
        }
    }

    private BaseDialog _baseDialog;

    #region Rendering

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BaseDialog>(0);
        builder.AddComponentParameter(1, "CustomStyle", CustomStyle);
        builder.AddComponentParameter(2, "Title", Title);
        // The flag reaches BaseDialog only through this parameter, so a change made in the setter
        // shows on the button only after the next render.
        builder.AddComponentParameter(3, "DisableSubmitButton", _disableSubmitButton);
        builder.AddComponentParameter(4, "CustomSubmitButtonLabel", CustomSubmitButtonLabel);
        builder.AddComponentParameter(5, "ShowSubmitButton", true);
        builder.AddComponentParameter(6, "ShowCancelButton", true);
        // BaseDialog receives the same bool-returning SubmitAsync that the Enter key path treats
        // as "stay open".
        builder.AddComponentParameter(7, "OnSubmitAsync", new Func<Task<bool>>(SubmitAsync));
        builder.AddComponentParameter(8, "OnCancel", new Action(Cancel));
        builder.AddComponentParameter(9, "Settings", new BaseDialog.DialogSettings
        {
            IsDraggable = true,
            IsFullPageWidthWhenNarrow = true
        });
        builder.AddAttribute(10, "ChildContent", new RenderFragment(BuildDialogContent));
        // Until this capture runs on the first render, _baseDialog is null, so calling Show or
        // Hide before then throws.
        builder.AddComponentReferenceCapture(47, dialog => _baseDialog = (BaseDialog)dialog);
        builder.CloseComponent();
    }

    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        if (!string.IsNullOrEmpty(Description))
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "flex-grow text-left text-sm py-2");
            // Description is wrapped in MarkupString, so any HTML it contains is rendered as
            // markup rather than as text.
            builder.AddContent(13, new MarkupString(Description));
            builder.CloseElement();
        }

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "flex flex-col p-2 gap-4");

        // Both branches attach the same handlers and capture the same element reference, so
        // _autofocusInputText always points at whichever control was rendered.
        if (!AllowMultipleLines)
        {
            builder.OpenElement(16, "input");
            builder.AddAttribute(17, "class", "text-input " + InputClasses);
            builder.AddAttribute(18, "type", IsPasswordTextInput ? "password" : "text");
            builder.AddAttribute(19, "placeholder", Placeholder);
            builder.AddAttribute(20, "spellcheck", "false");
            builder.AddAttribute(21, "autocapitalize", AutoCapitalizeValue);
            builder.AddAttribute(22, "autocorrect", AutoCorrectValue);
            builder.AddAttribute(23, "inputmode", InputMode);
            builder.AddAttribute(24, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleOnKeyDownAsync));
            builder.AddAttribute(25, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => OnTextInputElementFocusedAsync(_autofocusInputText)));
            // Together with the binder and SetUpdatesAttributeName, this is the expanded form of
            // binding value on the oninput event, so each keystroke passes through the Value
            // setter.
            builder.AddAttribute(26, "value", BindConverter.FormatValue(Value));
            builder.AddAttribute(27, "oninput", EventCallback.Factory.CreateBinder(this, newValue => Value = newValue, Value));
            builder.SetUpdatesAttributeName("value");
            builder.AddElementReferenceCapture(28, element => _autofocusInputText = element);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(29, "textarea");
            builder.AddAttribute(30, "rows", Rows);
            builder.AddAttribute(31, "class", "text-input " + InputClasses);
            builder.AddAttribute(32, "type", IsPasswordTextInput ? "password" : "text");
            builder.AddAttribute(33, "placeholder", Placeholder);
            builder.AddAttribute(34, "spellcheck", "false");
            builder.AddAttribute(35, "autocapitalize", AutoCapitalizeValue);
            builder.AddAttribute(36, "autocorrect", AutoCorrectValue);
            builder.AddAttribute(37, "inputmode", InputMode);
            builder.AddAttribute(38, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleOnKeyDownAsync));
            builder.AddAttribute(39, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => OnTextInputElementFocusedAsync(_autofocusInputText)));
            builder.AddAttribute(40, "value", BindConverter.FormatValue(Value));
            builder.AddAttribute(41, "oninput", EventCallback.Factory.CreateBinder(this, newValue => Value = newValue, Value));
            builder.SetUpdatesAttributeName("value");
            builder.AddElementReferenceCapture(42, element => _autofocusInputText = element);
            builder.CloseElement();
        }

        builder.CloseElement();

        if (CustomRenderFragment != null)
        {
            // The parent's fragment goes after the input container and before the response
            // message.
            builder.AddContent(43, CustomRenderFragment);
        }

        if (!string.IsNullOrEmpty(ResponseMessage))
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "mx-auto mt-4 text-center text-sm");
            builder.AddContent(46, ResponseMessage);
            builder.CloseElement();
        }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// The setter validates first, but the flag is then overwritten by a plain non-empty check. For
    /// example, if a callback rejects "ab", Show("ab") still enables submit until the value
    /// changes.
    /// </summary>
    public void Show(string prefillValue)
    {
        Value = prefillValue;
        _disableSubmitButton = string.IsNullOrEmpty(prefillValue);
        _baseDialog.Show();
    }

    /// <summary>
    /// Assigning the Description parameter from inside the component lasts only until the parent
    /// renders again and passes its own Description.
    /// </summary>
    public void Show(string prefillValue, string description)
    {
        Value = prefillValue;
        Description = description;
        _disableSubmitButton = string.IsNullOrEmpty(prefillValue);
        _baseDialog.Show();
    }

    /// <summary>
    /// When PrefillTextInputValue is empty, the current Value is kept, which is null after Hide or
    /// a submit.
    /// </summary>
    public void Show()
    {
        if (!string.IsNullOrEmpty(PrefillTextInputValue))
        {
            Value = PrefillTextInputValue;
            
            // We know by definition that the value IS NOT empty so we can set this to false.  This can be overriden
            // by component user during their Custom Validation later...
            _disableSubmitButton = false;
        }

        _baseDialog.Show();
    }

    /// <summary>
    /// The value is cleared before hiding, so the next Show starts empty unless it supplies a
    /// prefill.
    /// </summary>
    public void Hide()
    {
        ResetValue();
        _baseDialog.Hide();
    }

    /// <summary>
    /// This method allows you to change the input's value externally and will trigger CheckForValidInputCallback
    /// on your newValue.
    /// </summary>
    public void ChangeValue(string newValue)
    {
        // StateHasChanged is needed because this call does not come from a UI event, which would
        // otherwise trigger the re-render.
        Value = newValue;
        StateHasChanged();
    }

    #endregion

    private void ResetValue()
    {
        // Setting null runs the setter's validation, and the next line then forces submit off
        // whatever the callback said.
        Value = null;
        _disableSubmitButton = true;
    }

    private async Task OnTextInputElementFocusedAsync(ElementReference element)
    {
        // The element is forwarded to the parent callback only after the JS call has completed.
        await VenusJS.DomUtilsInvokeVoidAsync("SelectRangeInTextInputElement", element, null, true);

        if (OnFocusedCallbackAsync != null)
        {
            await OnFocusedCallbackAsync(element);
        }
    }

    private async Task HandleOnKeyDownAsync(KeyboardEventArgs args)
    {
        // Enter submits only in single-line mode; in a textarea it is left to insert a newline.
        // Rejected input returns true, so the dialog stays open.
        if (!AllowMultipleLines
            && args.Key == "Enter")
        {
            var staysOnPage = await SubmitAsync();

            if (!staysOnPage)
            {
                Hide();
            }
        }

        // Escape cancels in both modes, even right after an Enter submit in the same handler call.
        if (args.Key == "Escape")
        {
            Cancel();
        }
    }

    /// <summary>
    /// Returning true for disabled input keeps the dialog open. Example: "abc" is valid and
    /// PersistDialogOnSubmit is false, so OnSubmitAsync gets "abc", the value is cleared, false is
    /// returned, and the Enter path calls Hide.
    /// </summary>
    private async Task<bool> SubmitAsync()
    {
        // Do not submit invalid input
        if (_disableSubmitButton)
        {
            return true;
        }

        if (OnSubmitAsync != null)
        {
            await OnSubmitAsync.Invoke(Value);
        }

        // The reset comes after the awaited callback so the callback still sees the value; the
        // input is cleared even when the dialog persists.
        ResetValue();

        return PersistDialogOnSubmit;
    }

    private void Cancel()
    {
        // The parent is notified before Hide clears the value and closes the dialog.
        OnCancel?.Invoke();
        Hide();
    }
}
