/*
 * Wraps BaseDialog to show a title, an optional plain-text description and an optional info text
 * with a clipboard copy button. Title and Info take the Override properties when they are set and
 * otherwise fall back to the Initial parameters. Show and Hide act through the BaseDialog instance
 * captured while rendering, so they need the first render to have happened. Submit and cancel are
 * forwarded to the OnSubmit and OnCancel callbacks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Venus.Controls.Dialogs;

public class SimpleInfoDialog : ComponentBase
{
	private BaseDialog _baseDialog;

	[Parameter]
	public string InitialTitle { get; set; }

	[Parameter]
	public string CustomStyle { get; set; }

	[Parameter]
	public string Description { get; set; }

	[Parameter]
	public string InitialInfo { get; set; }

	[Parameter]
	public bool ShowCopyInfoButton { get; set; }

	[Parameter]
	public bool ShowCancelButton { get; set; }

	[Parameter]
	public Func<bool> OnSubmit { get; set; }

	[Parameter]
	public Action OnCancel { get; set; }

	/// <summary>
	/// The Override properties are not parameters, so setting them has no visible effect until the
	/// component re-renders, which Show forces.
	/// </summary>
	public string OverrideTitle { get; set; }
    /// <summary>
    /// An empty string does not count as unset: an OverrideTitle of "" hides InitialTitle and also
    /// turns dragging off.
    /// </summary>
    public string Title => OverrideTitle ?? InitialTitle;

    public string OverrideInfo { get; set; }
    public string Info => OverrideInfo ?? InitialInfo;

	[Inject]
	private IJSRuntime JS { get; set; }

	[Inject]
	private VenusSession VenusSession { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<BaseDialog>(0);
		builder.AddComponentParameter(1, "CustomStyle", CustomStyle);
		builder.AddComponentParameter(2, "Title", Title);
		builder.AddComponentParameter(3, "ShowSubmitButton", true);
		builder.AddComponentParameter(4, "ShowCancelButton", ShowCancelButton);
		builder.AddComponentParameter(5, "OnCancel", new Action(Cancel));
		builder.AddComponentParameter(6, "OnSubmitAsync", new Func<Task<bool>>(SubmitAsync));
		// A dialog without a title is not draggable.
		builder.AddComponentParameter(7, "Settings", new BaseDialog.DialogSettings { IsDraggable = !string.IsNullOrEmpty(Title) });
		builder.AddAttribute(8, "ChildContent", (RenderFragment)RenderContent);
		// This fills _baseDialog, and Show and Hide need it.
		builder.AddComponentReferenceCapture(9, value => _baseDialog = (BaseDialog)value);
		builder.CloseComponent();
	}

	private void RenderContent(RenderTreeBuilder content)
	{
		if (!string.IsNullOrEmpty(Description))
		{
			content.OpenElement(0, "div");
			content.AddAttribute(1, "class", "p-2 mb-4");
			content.AddAttribute(2, "style", "overflow-wrap: anywhere;");
			// Passing a string here renders it as encoded text, not as markup.
			content.AddContent(3, Description);
			content.CloseElement();
		}
		if (!string.IsNullOrEmpty(Info))
		{
			content.OpenElement(4, "div");
			content.AddAttribute(5, "class", "flex justify-between items-center p-2 bg-vapp-surface-1 border border-vapp-border-subtle rounded-md");
			content.AddAttribute(6, "style", "overflow-wrap: anywhere;");
			content.OpenElement(7, "div");
			content.AddContent(8, Info);
			content.CloseElement();
			if (ShowCopyInfoButton)
			{
				content.OpenElement(9, "div");
				content.AddAttribute(10, "class", "flex place-items-center");
				content.OpenElement(11, "i");
				content.AddAttribute(12, "class", "fas fa-copy cursor-pointer opacity-60 hover:opacity-100 transition-opacity duration-150");
				content.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyInfoToClipboardAsync));
				content.CloseElement();
				content.CloseElement();
			}
			content.CloseElement();
		}
	}

	public void Show()
	{
		_baseDialog.Show();
		// Re-rendering here pushes any Override values set before Show into BaseDialog.
		StateHasChanged();
	}

	public void Hide()
	{
		_baseDialog.Hide();
	}

	private Task<bool> SubmitAsync()
	{
		// When OnSubmit is null, the result is false.
		return Task.FromResult(OnSubmit?.Invoke() ?? false);
	}

	private void Cancel()
	{
		OnCancel?.Invoke();
	}

	private async Task CopyInfoToClipboardAsync()
	{
		// The JS function copyTextToClipboard reports success as a bool, and each outcome gets its
		// own alert.
		bool flag = await JS.InvokeAsync<bool>("copyTextToClipboard", Info);
		if (flag)
		{
			VenusSession.DisplayAlert("Copied to clipboard successfully.");
		}
		else
		{
			VenusSession.DisplayAlert("Failed to copy to clipboard. Please copy manually.");
		}
	}
}
