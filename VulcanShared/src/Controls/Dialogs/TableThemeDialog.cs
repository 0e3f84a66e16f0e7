using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Sys;

namespace Venus.Controls.Dialogs;

/// <summary>
/// Edits a notes table's colours (the table attributes "foreground-color", "first-row-line-color",
/// ...). Each colour starts at its effective value; a removed colour falls back to the table theme.
/// OK hands the table's explicit formats, with the edits, to OnApplyAsync.
/// </summary>
public class TableThemeDialog : VenusComponentBase
{
	public Func<Dictionary<string, string>, Task> OnApplyAsync { get; set; }
	public Action OnCancel { get; set; }

	[Inject] private ILocalizer Localizer { get; set; }

	private static readonly (string Group, (string Label, string Key)[] Colors)[] Groups =
	[
		("Table", [("Text", "foreground-color"), ("Background", "background-color"), ("AltBackground", "alt-background-color"), ("Lines", "line-color")]),
		("FirstRow", [("Text", "first-row-foreground-color"), ("Background", "first-row-background-color"), ("Lines", "first-row-line-color")]),
		("FirstColumn", [("Text", "first-column-foreground-color"), ("Background", "first-column-background-color"), ("Lines", "first-column-line-color")]),
	];

	private BaseDialog _baseDialog;
	private Dictionary<string, string> _formats = new();
	private Dictionary<string, string> _effectiveColors = new();
	private string _noteBackgroundColor;
	private string _noteTextColor;

	public void Show(Dictionary<string, string> explicitFormats, Dictionary<string, string> effectiveColors, string noteBackgroundColor, string noteTextColor)
	{
		_formats = new Dictionary<string, string>(explicitFormats ?? new());
		_effectiveColors = new Dictionary<string, string>(effectiveColors ?? new());
		_noteBackgroundColor = noteBackgroundColor;
		_noteTextColor = noteTextColor;
		_baseDialog.Show();
		StateHasChanged();
	}

	private void SetColor(string key, string color)
	{
		_formats[key] = _effectiveColors[key] = color;
		StateHasChanged();
	}

	private void RemoveColor(string key)
	{
		_formats.Remove(key);
		_effectiveColors.Remove(key);
		StateHasChanged();
	}

	private async Task<bool> ApplyAsync()
	{
		if (OnApplyAsync != null) await OnApplyAsync(_formats);
		return false;
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<BaseDialog>(0);
		builder.AddComponentParameter(1, "Title", Localizer["Commands.Notes.Table.Theme"]);
		builder.AddComponentParameter(2, "ShowCancelButton", true);
		builder.AddComponentParameter(3, "ShowSubmitButton", true);
		builder.AddComponentParameter(4, "OnSubmitAsync", new Func<Task<bool>>(ApplyAsync));
		builder.AddComponentParameter(5, "OnCancel", (Action)(() => OnCancel?.Invoke()));
		builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(content =>
		{
			content.OpenElement(7, "div");
			content.AddAttribute(8, "class", "grid grid-cols-[auto_auto] gap-x-4 gap-y-2 items-center");
			foreach (var (group, colors) in Groups)
			{
				content.OpenElement(9, "div");
				content.SetKey(group);
				content.AddAttribute(10, "class", "col-span-2 font-bold mt-2");
				content.AddContent(11, Localizer["TableThemeDialog." + group]);
				content.CloseElement();
				foreach (var (label, key) in colors)
				{
					content.OpenElement(12, "div");
					content.SetKey(key + ".label");
					content.AddContent(13, Localizer["TableThemeDialog." + label]);
					content.CloseElement();
					content.OpenComponent<SelectColorWidget>(14);
					content.SetKey(key);
					content.AddComponentParameter(15, "SelectedColor", _effectiveColors.GetValueOrDefault(key));
					// Text colours default to the note's text colour and the others to its background.
					content.AddComponentParameter(16, "DefaultColor", label == "Text" ? _noteTextColor : _noteBackgroundColor);
					content.AddComponentParameter(17, "OnColorSelected", EventCallback.Factory.Create<string>(this, color => SetColor(key, color)));
					content.AddComponentParameter(18, "OnColorRemoved", EventCallback.Factory.Create(this, () => RemoveColor(key)));
					content.CloseComponent();
				}
			}
			content.CloseElement();
		}));
		builder.AddComponentReferenceCapture(19, component => _baseDialog = (BaseDialog)component);
		builder.CloseComponent();
	}
}
