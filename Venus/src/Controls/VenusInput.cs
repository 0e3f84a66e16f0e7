/*
 * A text input inside a flex container, with an optional Font Awesome icon, a left fragment and a
 * right button area, each behind optional separators. The input's DOM value is never rendered as
 * an attribute. User typing flows out through HandleInput to ValueChanged, while Value parameters
 * from the parent are written into the element through JS interop only when they differ from
 * _lastSetValue. That field records the last value known to be in the element from either
 * direction, so the parent echoing back what the user just typed causes no write. The element
 * reference exists only after the first render, which is why the initial value is written in
 * OnAfterRenderAsync and the public focus, selection and clear methods need the component to have
 * rendered.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Venus.Controls;

public class VenusInput : VenusComponentBase
{
    [Inject]
    VenusJS VenusJS { get; set; }

    /// <summary>
    /// Filled by the reference capture during render. Until the first render completes it is the
    /// default reference, and JS calls given it have no element.
    /// </summary>
    private ElementReference _inputRef;    
    /// <summary>
    /// Holds the value last written to or read from the element. OnParametersSet compares against
    /// it to tell outside changes from echoes.
    /// </summary>
    private string _lastSetValue = "";
    /// <summary>
    /// Stays true until the first OnAfterRenderAsync, so OnParametersSet makes no imperative write
    /// before the element exists.
    /// </summary>
    private bool _isFirstRender = true;
    private bool _hasFocus = false;
    
    [Parameter] public string Value { get; set; } = "";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public string Placeholder { get; set; } = "";
    [Parameter] public bool Disabled { get; set; } = false;
    /// <summary>
    /// The default is a fresh GUID per instance. BlurAsync finds the element by this Id, so it
    /// should stay unique when a caller supplies its own.
    /// </summary>
    [Parameter] public string Id { get; set; } = Guid.NewGuid().ToString();
    [Parameter] public bool Spellcheck { get; set; } = true;
    [Parameter] public string Autocomplete { get; set; } = "off";
    [Parameter] public string Type { get; set; } = "text";
    [Parameter] public string? Autocapitalize { get; set; } = null;
    [Parameter] public string? Autocorrect { get; set; } = null;
    [Parameter] public string? InputMode { get; set; } = null;
    [Parameter] public bool StopClickPropagation { get; set; } = false;
    [Parameter] public string ContainerClass { get; set; } = "";
    [Parameter] public string ContainerStyle { get; set; } = "";
    [Parameter] public string? ContainerId { get; set; } = null;
    [Parameter] public string? FAIcon { get; set; } = null;
    [Parameter] public string InputClass { get; set; } = "";
    [Parameter] public string InputStyle { get; set; } = "";
    [Parameter] public string? TestId { get; set; } = null;
    [Parameter] public RenderFragment? RightButtonFragment { get; set; } = null;
    [Parameter] public RenderFragment? LeftFragment { get; set; } = null;
    [Parameter] public bool ShowLeftSeparator { get; set; } = false;
    [Parameter] public string InputPaddingClass { get; set; } = "px-1 py-0";

    [Parameter] public string BgClass { get; set; } = "bg-vapp-elevated-1";
    [Parameter] public string BorderClass { get; set; } = "border border-vapp-border-strong";
    [Parameter] public string RoundedClass { get; set; } = "rounded-lg";
    [Parameter] public string FAIconClass { get; set; } = "text-vapp-text-dim";
    [Parameter] public bool ShowRightSeparator { get; set; } = true;
    [Parameter] public string WrapClass { get; set; } = "overflow-hidden";
    [Parameter] public string AlignClass { get; set; } = "items-stretch";

    [Parameter] public EventCallback OnFocus { get; set; }
    [Parameter] public EventCallback OnBlur { get; set; }
    [Parameter] public EventCallback<KeyboardEventArgs> OnKeyDown { get; set; }
    [Parameter] public EventCallback<KeyboardEventArgs> OnKeyUp { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", ContainerId);
        __builder.AddAttribute(2, "class", $"flex {AlignClass} {WrapClass} {RoundedClass} {BorderClass} {BgClass} {ContainerClass}");
        __builder.AddAttribute(3, "style", ContainerStyle);
        __builder.AddAttribute(4, "data-testid", TestId);

        // The icon name is appended to "fa-", so FAIcon "search" renders the class fa-search.
        if (!string.IsNullOrEmpty(FAIcon))
        {
            __builder.OpenElement(5, "i");
            __builder.AddAttribute(6, "class", $"fa-solid fa-{FAIcon} text-sm pl-2 pr-0.5 shrink-0 self-center {FAIconClass}");
            __builder.CloseElement();
        }

        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "flex flex-wrap items-center gap-1 flex-1 min-w-0 pl-1 py-0.5");

        // The left separator is only considered when a left fragment exists.
        if (LeftFragment != null)
        {
            __builder.AddContent(9, LeftFragment);
            if (ShowLeftSeparator)
            {
                __builder.AddMarkupContent(10, "<div class=\"w-px bg-vapp-border shrink-0 self-stretch\"></div>");
            }
        }

        __builder.OpenElement(11, "input");
        __builder.AddAttribute(12, "id", Id);
        __builder.AddAttribute(13, "type", Type);
        __builder.AddAttribute(14, "class", $"flex-1 min-w-[6rem] bg-transparent border-transparent focus:ring-transparent focus:border-transparent {InputPaddingClass} text-vapp-text-primary placeholder:text-vapp-text-dim/40 placeholder:text-sm {InputClass}");
        __builder.AddAttribute(15, "style", InputStyle);
        __builder.AddAttribute(16, "placeholder", Placeholder);
        // Blazor omits a boolean attribute set to false, so disabled appears only when Disabled is
        // true.
        __builder.AddAttribute(17, "disabled", Disabled);
        __builder.AddAttribute(18, "spellcheck", Spellcheck ? "true" : "false");
        __builder.AddAttribute(19, "autocomplete", Autocomplete);
        // These nullable attributes are left off the element while null.
        __builder.AddAttribute(20, "autocapitalize", Autocapitalize);
        __builder.AddAttribute(21, "autocorrect", Autocorrect);
        __builder.AddAttribute(22, "inputmode", InputMode);
        // Only input events carry the value back. With no value attribute, re-renders don't reset
        // what the user is typing.
        __builder.AddAttribute(23, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleInput));
        __builder.AddAttribute(24, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, HandleFocus));
        __builder.AddAttribute(25, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, HandleBlur));
        // Key and click events go straight to the caller's callbacks without local handling.
        __builder.AddAttribute(26, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        __builder.AddAttribute(27, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyUp));
        __builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        __builder.AddEventStopPropagationAttribute(29, "onclick", StopClickPropagation);
        __builder.AddElementReferenceCapture(30, value => _inputRef = value);
        __builder.CloseElement();
        __builder.CloseElement();

        // The right separator appears only when there is a right fragment and ShowRightSeparator
        // is true.
        if (RightButtonFragment != null)
        {
            if (ShowRightSeparator)
            {
                __builder.AddMarkupContent(31, "<div class=\"w-px bg-vapp-border shrink-0\"></div>");
            }
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "class", "shrink-0 flex items-stretch self-stretch");
            __builder.AddContent(34, RightButtonFragment);
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
    
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // On first render the captured reference is now valid, so a non-empty initial Value is
        // written once. An empty Value needs no write because a new input starts empty.
        if (firstRender)
        {
            _isFirstRender = false;
            if (!string.IsNullOrEmpty(Value))
            {
                await SetInputValueAsync(Value);
            }
        }
    }
    
    protected override void OnParametersSet()
    {
        // Writes only after the first render and only for values not already tracked. For example,
        // typing "ab" sets _lastSetValue to "ab", and the parent passing "ab" back causes no
        // write, but the parent passing "" does. The write is started without being awaited.
        if (!_isFirstRender && Value != _lastSetValue)
        {
            // External change - update input imperatively
            SetInputValueAsync(Value);
        }
    }
    
    private async Task SetInputValueAsync(string value)
    {
        // The tracker is updated before the JS call, so a parameter pass that arrives during the
        // await sees the new value and doesn't write it again.
        _lastSetValue = value;
        await VenusJS.DomUtilsInvokeVoidAsync("setInputValue", _inputRef, value);
    }
    
    private async Task HandleInput(ChangeEventArgs e)
    {
        // A null event value is treated as an empty string.
        var newValue = e.Value?.ToString() ?? "";
        _lastSetValue = newValue; // Track our own changes
        // Value is updated locally as well, so the component holds the typed text even before the
        // parent re-renders with it.
        Value = newValue;
        await ValueChanged.InvokeAsync(Value);
    }

    private async Task HandleFocus()
    {
        _hasFocus = true;
        await OnFocus.InvokeAsync();
    }

    private async Task HandleBlur()
    {
        _hasFocus = false;
        await OnBlur.InvokeAsync();
    }
    
    public async Task FocusAsync()
    {
         // Uses Blazor's ElementReference focus, which needs the input to have been rendered.
         await _inputRef.FocusAsync();
    }

    public async Task BlurAsync()
    {
        // Unlike the other methods, this one finds the element by Id rather than by the captured
        // reference.
        await VenusJS.DomUtilsInvokeVoidAsync("unfocusElement", Id);
    }

    public async Task SelectAllAsync()
    {
        // Shares its JS function with SetSelectionRangeAsync. This call passes no range and true
        // as the last argument.
        await VenusJS.DomUtilsInvokeVoidAsync("SelectRangeInTextInputElement", _inputRef, null, true);
    }
    
    public async Task ClearAsync()
    {
        // The tracker is reset before notifying the parent, so the parent's "" coming back as a
        // parameter matches and isn't written a second time.
        _lastSetValue = "";
        Value = "";
        await VenusJS.DomUtilsInvokeVoidAsync("setInputValue", _inputRef, "");
        await ValueChanged.InvokeAsync("");
    }

    public async Task SetSelectionRangeAsync(int start, int end)
    {
        // The range is sent as an object with start and end fields, and the last argument is
        // false.
        await VenusJS.DomUtilsInvokeVoidAsync("SelectRangeInTextInputElement", _inputRef, new { start, end }, false);
    }
}
