using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Sys;
using VulcanShared.Model;

namespace VulcanShared.Controls;

/// <summary>
/// Card in the AI chat that asks for the parameters of a slash script before it runs: option
/// buttons (plus a free "other" value) for choice parameters, a text box for text parameters.
/// The chat owns the values; every change is reported through the callbacks.
/// </summary>
public class ScriptParameterCard : ComponentBase
{
    [Parameter] public ScriptParameterContentItem Item { get; set; } = null!;
    [Parameter] public EventCallback<(string ItemId, string OptionId)> OnSelectOption { get; set; }
    [Parameter] public EventCallback<(string ItemId, bool Selected)> OnToggleOther { get; set; }
    [Parameter] public EventCallback<(string ItemId, string Value)> OnSetOtherValue { get; set; }
    [Parameter] public EventCallback<(string ItemId, string Value)> OnSetValue { get; set; }
    [Parameter] public EventCallback OnSubmit { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    [Inject] private ILocalizer Localizer { get; set; }

    private const string OptionClasses = "px-3 py-1 text-xs rounded-lg border transition-colors ";
    private const string SelectedClasses = "bg-vapp-accent-primary/25 text-vapp-text-primary border-vapp-accent-primary/50";
    private const string UnselectedClasses = "bg-vapp-surface-2 text-vapp-text-primary border-vapp-border hover:bg-vapp-btn-hover";
    private const string InputClasses = "text-input w-full mt-2 bg-vapp-surface-2 border border-vapp-border rounded-lg px-2 py-1 text-sm text-vapp-text-primary focus:outline-none focus:border-vapp-accent-primary/50";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "my-3 p-4 bg-vapp-elevated-1 border-l-4 border-vapp-accent-primary rounded-lg flex flex-col gap-3");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "text-sm font-semibold text-vapp-text-primary");
        builder.AddContent(4, Item.Script.Name);
        builder.CloseElement();

        foreach (var p in Item.Parameters)
        {
            var id = p.Parameter.Id;
            builder.OpenElement(10, "div");
            builder.SetKey(id);
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "text-xs font-medium text-vapp-text-primary/70 mb-1");
            builder.AddContent(13, string.IsNullOrEmpty(p.Parameter.Label) ? id : p.Parameter.Label);
            builder.AddContent(14, p.Parameter.Required ? " *" : "");
            builder.CloseElement();

            if (p.Parameter.Type == ScriptParameterType.Choice)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "flex flex-wrap gap-1.5");
                foreach (var option in p.Parameter.Options)
                {
                    builder.OpenElement(22, "button");
                    builder.AddAttribute(23, "class", OptionClasses + (!p.IsOtherSelected && p.Value == option ? SelectedClasses : UnselectedClasses));
                    builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSelectOption.InvokeAsync((id, option))));
                    builder.AddContent(25, option);
                    builder.CloseElement();
                }
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "class", OptionClasses + (p.IsOtherSelected ? SelectedClasses : UnselectedClasses));
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToggleOther.InvokeAsync((id, !p.IsOtherSelected))));
                builder.AddContent(29, Localizer["AiChat.ScriptParameterOther"]);
                builder.CloseElement();
                builder.CloseElement();

                if (p.IsOtherSelected)
                {
                    AddTextInput(builder, 30, p.OtherValue, p.Parameter.Placeholder, value => OnSetOtherValue.InvokeAsync((id, value)));
                }
            }
            else
            {
                AddTextInput(builder, 40, p.Value, p.Parameter.Placeholder, value => OnSetValue.InvokeAsync((id, value)));
            }
            builder.CloseElement();
        }

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "flex gap-2");
        builder.OpenElement(52, "button");
        builder.AddAttribute(53, "class", "flex-1 px-3 py-2 bg-vapp-accent-primary text-vapp-text-on-accent rounded-lg font-medium text-xs");
        builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSubmit.InvokeAsync()));
        builder.AddContent(55, Localizer["Button.Send"]);
        builder.CloseElement();
        builder.OpenElement(56, "button");
        builder.AddAttribute(57, "class", "flex-1 px-3 py-2 bg-vapp-surface-2 hover:bg-vapp-btn-hover text-vapp-icon rounded-lg font-medium text-xs border border-vapp-border");
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCancel.InvokeAsync()));
        builder.AddContent(59, Localizer["Button.Cancel"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void AddTextInput(RenderTreeBuilder builder, int seq, string? value, string? placeholder, Func<string, Task> onInput)
    {
        builder.OpenElement(seq, "input");
        builder.AddAttribute(seq + 1, "type", "text");
        builder.AddAttribute(seq + 2, "class", InputClasses);
        builder.AddAttribute(seq + 3, "placeholder", placeholder);
        builder.AddAttribute(seq + 4, "value", value);
        builder.AddAttribute(seq + 5, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => onInput(e.Value?.ToString() ?? "")));
        builder.CloseElement();
    }
}
