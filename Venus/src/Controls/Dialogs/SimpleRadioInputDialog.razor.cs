/*
 * Shows up to three radio options inside a BaseDialog and hands the chosen one to OnSubmit. Submit
 * stays disabled until a choice passes OnCheckForValidInput. When that callback is null, the
 * choice only needs to be non-empty. The choice and the disabled flag live in _value and
 * _disableSubmitButton. ResetValue clears both on cancel, on Hide and after a submit.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Venus.Controls.Dialogs;

public class SimpleRadioInputDialog : ComponentBase
{
	/// <summary>
	/// Starting as true keeps submit disabled until an option is picked.
	/// </summary>
	private bool _disableSubmitButton = true;

	private string _value;

	private BaseDialog _baseDialog;

	[Parameter]
	public string Title { get; set; }

	[Parameter]
	public string Description { get; set; }

	[Parameter]
	public string CustomStyle { get; set; }

	[Parameter]
	public string Option1 { get; set; }

	[Parameter]
	public string Option2 { get; set; }

	[Parameter]
	public string Option3 { get; set; }

	[Parameter]
	public Action<string> OnSubmit { get; set; }

	[Parameter]
	public Func<string, bool> OnCheckForValidInput { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<BaseDialog>(0);
		builder.AddComponentParameter(1, "CustomStyle", CustomStyle);
		builder.AddComponentParameter(2, "Title", Title);
		// This flag is re-sent to BaseDialog on every render, so it takes effect only after
		// StateHasChanged.
		builder.AddComponentParameter(3, "DisableSubmitButton", _disableSubmitButton);
		builder.AddComponentParameter(4, "ShowSubmitButton", true);
		builder.AddComponentParameter(5, "ShowCancelButton", true);
		builder.AddComponentParameter(6, "OnSubmitAsync", new Func<Task<bool>>(SubmitAsync));
		// Cancelling clears the choice, so reopening the dialog starts with nothing selected.
		builder.AddComponentParameter(7, "OnCancel", new Action(ResetValue));
		builder.AddComponentParameter(8, "Settings", new BaseDialog.DialogSettings { IsDraggable = true });
		builder.AddAttribute(9, "ChildContent", (RenderFragment)RenderContent);
		builder.AddComponentReferenceCapture(10, value => _baseDialog = (BaseDialog)value);
		builder.CloseComponent();
	}

	private void RenderContent(RenderTreeBuilder content)
	{
		if (!string.IsNullOrEmpty(Description))
		{
			content.OpenElement(0, "div");
			content.AddAttribute(1, "class", "flex-grow text-left text-sm py-2");
			// Unlike the options, the description is inserted as raw HTML markup.
			content.AddContent(2, new MarkupString(Description));
			content.CloseElement();
		}
		content.OpenElement(3, "div");
		content.AddAttribute(4, "class", "overflow-y-auto");
		content.AddAttribute(5, "style", "max-height:70vh;");
		content.OpenElement(6, "div");
		content.AddAttribute(7, "class", "flex flex-col p-2 gap-4");
		content.OpenElement(8, "div");
		content.AddAttribute(9, "class", "field");
		content.OpenElement(10, "div");
		content.AddAttribute(11, "class", "control-row gap-0 h-10");
		AddOption(content, 12, Option1);
		AddOption(content, 13, Option2);
		AddOption(content, 14, Option3);
		content.CloseElement();
		content.CloseElement();
		content.CloseElement();
		content.CloseElement();
	}

	private void AddOption(RenderTreeBuilder content, int sequence, string option)
	{
		// Null or whitespace options add nothing. The fixed sequence passed in still keeps the
		// other options' regions stable.
		if (string.IsNullOrWhiteSpace(option))
		{
			return;
		}
		content.OpenRegion(sequence);
		content.OpenElement(0, "label");
		content.AddAttribute(1, "class", "radio-check-label");
		content.OpenElement(2, "input");
		content.AddAttribute(3, "type", "radio");
		content.AddAttribute(4, "value", option);
		// After ResetValue, _value is null and no radio is checked.
		content.AddAttribute(5, "checked", option.Equals(_value));
		content.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, CheckForValidInputAndSetValue));
		content.CloseElement();
		content.AddContent(7, option);
		content.CloseElement();
		content.CloseRegion();
	}

	public void Show()
	{
		_baseDialog.Show();
	}

	public void Hide()
	{
		// The value is cleared before hiding, so the next Show starts empty.
		ResetValue();
		_baseDialog.Hide();
	}

	public void ResetValue()
	{
		_value = null;
		_disableSubmitButton = true;
	}

	private void CheckForValidInputAndSetValue(ChangeEventArgs eventArgs)
	{
		_value = eventArgs.Value.ToString();
		// For example, picking "Option A" with no validator gives a non-empty value, so submit
		// becomes enabled. If a validator returns false for the value, submit stays disabled.
		_disableSubmitButton = !(OnCheckForValidInput?.Invoke(_value) ?? (!string.IsNullOrEmpty(_value)));
		// The re-render carries the new disabled flag and checked state to BaseDialog.
		StateHasChanged();
	}

	private Task<bool> SubmitAsync()
	{
		// With no valid choice, this returns true without calling OnSubmit or clearing anything.
		if (_disableSubmitButton)
		{
			return Task.FromResult(result: true);
		}
		// After passing on the choice, the value is cleared and the method returns false.
		OnSubmit?.Invoke(_value);
		ResetValue();
		return Task.FromResult(result: false);
	}
}
