using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using Venus.Controls.Dialogs;
using VulcanShared.Commands;
using VulcanShared.Model;
using WelreLio.Sys;

namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// Asks for a new key combination for a command or AI script of the keyboard settings. The combo
/// is written as the input-binding string ("Ctrl+Shift+K"); if another command already uses it,
/// its id goes to OnSubmitAsync as well so the widget moves the binding.
/// </summary>
public class EditCommandShortcutDialog : VenusComponentBase
{
	[Parameter] public UserKeyboardSettingsWidget KeyboardSettingsWidget { get; set; }
	[Parameter] public Func<string, string, Task> OnSubmitAsync { get; set; }
	[Inject] private ILocalizer Localizer { get; set; }

	private BaseDialog _dialog;
	private string _title;
	private string _targetId;
	private string _keyCombo = "";
	private string _existingCommandId;

	private static readonly Dictionary<string, string> CodeKeys = new()
	{
		["ArrowLeft"] = "Left", ["ArrowRight"] = "Right", ["ArrowUp"] = "Up", ["ArrowDown"] = "Down",
		["Equal"] = "=", ["Minus"] = "-", ["Comma"] = ",", ["Period"] = ".", ["Semicolon"] = ";", ["Slash"] = "/",
		["Backquote"] = "`", ["BracketLeft"] = "[", ["Backslash"] = "\\", ["BracketRight"] = "]", ["Quote"] = "'",
	};

	public void Show(CommandBase command, string section) => Open(command.Id, section);

	public void ShowForScript(AiScript script, string section) => Open(script.CommandId, section);

	private void Open(string targetId, string section)
	{
		_targetId = targetId;
		_title = $"{section} › {KeyboardSettingsWidget.GetCommandOrScriptName(targetId)}";
		_keyCombo = "";
		_existingCommandId = null;
		_dialog.Show();
		StateHasChanged();
	}

	private void OnKeyDown(KeyboardEventArgs e)
	{
		// The key comes from the physical code, so Shift+1 stays "1"; lone modifiers build nothing.
		var code = e.Code ?? "";
		var key = code.StartsWith("Key") || code.StartsWith("Digit") ? code[^1..]
			: code.Length > 1 && code[0] == 'F' && char.IsDigit(code[1]) ? code
			: CodeKeys.GetValueOrDefault(code, code);
		var binding = VulcanCommandManager.GetInputBindingFromString(key);
		if (binding == null) return;

		_keyCombo = (e.MetaKey ? "Cmd+" : "") + (e.CtrlKey ? "Ctrl+" : "") + (e.AltKey ? "Alt+" : "") + (e.ShiftKey ? "Shift+" : "") + key;
		binding = VulcanCommandManager.GetInputBindingFromString(_keyCombo);
		_existingCommandId = KeyboardSettingsWidget.GetCommandShortcuts()
			.FirstOrDefault(kv => kv.Key != _targetId && kv.Value.Contains(binding)).Key;
	}

	private async Task<bool> SubmitAsync()
	{
		// Returning true keeps the dialog open until a combination has been pressed.
		if (string.IsNullOrEmpty(_keyCombo)) return true;
		await OnSubmitAsync(_keyCombo, _existingCommandId);
		return false;
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<BaseDialog>(0);
		builder.AddComponentParameter(1, "Title", _title);
		builder.AddComponentParameter(2, "ShowSubmitButton", true);
		builder.AddComponentParameter(3, "ShowCancelButton", true);
		builder.AddComponentParameter(4, "DisableSubmitButton", string.IsNullOrEmpty(_keyCombo));
		builder.AddComponentParameter(5, "OnSubmitAsync", new Func<Task<bool>>(SubmitAsync));
		builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(content =>
		{
			content.OpenElement(7, "div");
			content.AddAttribute(8, "class", "flex flex-col gap-2 p-4");
			content.OpenElement(9, "div");
			content.AddAttribute(10, "class", "text-sm text-vapp-text-muted");
			content.AddContent(11, Localizer["EditCommandShortcutDialog.PressKeys"]);
			content.CloseElement();
			content.OpenElement(12, "input");
			content.AddAttribute(13, "readonly", true);
			content.AddAttribute(14, "autofocus", true);
			content.AddAttribute(15, "value", _keyCombo);
			content.AddAttribute(16, "placeholder", Localizer["UserKeyboardSettingsWidget.NoShortcut"]);
			content.AddAttribute(17, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
			content.AddEventPreventDefaultAttribute(18, "onkeydown", true);
			content.AddAttribute(19, "class", "w-full px-3 py-2 text-center bg-vapp-elevated-3 border border-vapp-border rounded-lg focus:outline-none focus:border-vapp-accent-primary");
			content.CloseElement();
			if (_existingCommandId != null)
			{
				content.OpenElement(20, "div");
				content.AddAttribute(21, "class", "text-sm text-vapp-accent-warning");
				content.AddContent(22, Localizer.Format("EditCommandShortcutDialog.AlreadyAssigned", KeyboardSettingsWidget.GetCommandOrScriptName(_existingCommandId)));
				content.CloseElement();
			}
			content.CloseElement();
		}));
		builder.AddComponentReferenceCapture(23, component => _dialog = (BaseDialog)component);
		builder.CloseComponent();
	}
}
