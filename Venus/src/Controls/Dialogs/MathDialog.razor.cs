/*
 * Hosts a popover editor for math markup, with a live rendered preview above a text area. Show
 * seeds the text, records it as the initial value, sizes and places the popover, and then focuses
 * the text area after a short delay. After each render while the popover is open, the current text
 * is sent to VenusJS for typesetting into the preview element, unless it matches the last text
 * typeset. Enter without Shift, or a click on the background, hides the popover and raises OnSave.
 * Escape restores the initial text and raises OnCancel, and callers read the result from MathText.
 */
using Keza.View;
using Ixlerio.View;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WelreLio.Core;
using WelreLio.Sys;

namespace Venus.Controls.Dialogs;

public class MathDialog : VenusComponentBase
{
	[Inject]
	private VenusJS VenusJS { get; set; }
	[Inject]
	private IJSRuntime JS { get; set; }
	[Inject]
	private VenusSession VenusSession { get; set; }
	[Inject]
	private ILocalizer Localizer { get; set; }

	private const int _defaultWidth = 384;
	private const int _startingHeight = 300;

	private const string IconButtonClass = "w-6 h-6 flex items-center justify-center rounded hover:bg-vapp-btn-hover text-vapp-text-primary transition-colors ease-out duration-150";

	private int _dialogWidthPx = _defaultWidth;
	private string _mathText;
	private string _initialMathText;
	private readonly object _textareaKey = new object();
	/// <summary>
	/// The GUID suffix gives each dialog instance its own preview element id for the script call.
	/// </summary>
	private readonly string _previewId = $"math-preview-{Guid.NewGuid():N}";
	private ElementReference _textareaRef;
	private Popover _popover;
	/// <summary>
	/// Holds the text most recently sent to the typesetter; null forces the next render while
	/// showing to typeset again.
	/// </summary>
	private string _lastTypesetSource;

	public string MathText => _mathText;
	public string InitialMathText => _initialMathText;

	[Parameter]
	public Action? OnSave { get; set; }

	[Parameter]
	public Action? OnCancel { get; set; }

	[Parameter]
	public Func<Task>? OnHelp { get; set; }

	/// <summary>
	/// Reports false until the Popover reference has been captured.
	/// </summary>
	public bool IsShowing => _popover?.IsShowing ?? false;

	public Theme MathTheme { get; set; }

	private static string ShiftEnterShortcut
	{
		get
		{
			// On Mac or iOS, when the Enter key entry is found, its menu character is used as the
			// label; otherwise the word Enter. The result joins the Shift symbol, the separator
			// and that label.
			var enterKey = KeyboardKey.AllKeys.FirstOrDefault(k => k.ConfigurationString == "Enter");
			var enterLabel = BackendPlatformInfo.IsMacOrIos && enterKey != null ? new string(enterKey.MacMenuCharacter, 1): "Enter";
			return KeyboardInputBinding.SHIFT_KEY_SYMBOL + KeyboardInputBinding.SEPARATOR + enterLabel;
		}
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<Popover>(0);
		builder.AddComponentParameter(1, "PlaceOverlayUnderContentRoot", true);
		builder.AddComponentParameter(2, "AllowContextMenu", true);
		builder.AddComponentParameter(3, "OnBackgroundClick", EventCallback.Factory.Create(this, HandleBackgroundClick));
		builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
		{
			content.OpenElement(5, "div");
			content.AddAttribute(6, "class", "popup-window z-50 divide-y divide-vapp-border focus:outline-none drop-shadow-[0_10px_8px_rgba(0,0,0,0.25)]");
			content.AddAttribute(7, "style", "width:" + _dialogWidthPx + "px");

			content.OpenElement(8, "div");
			content.AddAttribute(9, "class", "bg-vapp-elevated-2 rounded-md shadow p-4 w-full");

			content.OpenElement(10, "div");
			content.AddAttribute(11, "class", "flex flex-col gap-2 overflow-y-auto px-1");
			content.AddAttribute(12, "style", "max-height:70vh;");

			content.OpenElement(13, "div");
			content.AddAttribute(14, "id", _previewId);
			content.AddAttribute(15, "class", "mx-auto py-2");
			content.AddAttribute(16, "style", "font-size: 125%;");
			content.CloseElement();
			content.AddMarkupContent(17, "\n\t\t\t\t");

			content.OpenElement(18, "textarea");
			content.AddAttribute(19, "class", "text-input text-sm mt-1.5 h-36 min-h-[2.25rem]");
			content.AddAttribute(20, "spellcheck", "false");
			content.AddAttribute(21, "type", "text");
			content.AddAttribute(22, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
			content.AddAttribute(23, "value", BindConverter.FormatValue(_mathText));
			content.AddAttribute(24, "oninput", EventCallback.Factory.CreateBinder(this, value => _mathText = value, _mathText));
			content.SetUpdatesAttributeName("value");
			// The key keeps the text area tied to the same element across renders, so the captured
			// reference used for focusing stays valid.
			content.SetKey(_textareaKey);
			content.AddElementReferenceCapture(25, reference => _textareaRef = reference);
			content.CloseElement();
			content.AddMarkupContent(26, "\n\t\t\t\t");

			content.OpenElement(27, "div");
			content.AddAttribute(28, "class", "flex items-center justify-between gap-2 text-xs text-vapp-text-muted");

			content.OpenElement(29, "div");
			content.AddAttribute(30, "class", "flex items-center gap-1");

			content.OpenComponent<HintDecorator>(31);
			content.AddComponentParameter(32, "Text", Localizer["MathDialog.ResetButton"]);
			content.AddAttribute(33, "ChildContent", (RenderFragment)(hint =>
			{
				hint.OpenElement(34, "button");
				hint.AddAttribute(35, "type", "button");
				hint.AddAttribute(36, "class", IconButtonClass);
				hint.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
				// tabindex -1 keeps the icon buttons out of the tab order.
				hint.AddAttribute(38, "tabindex", "-1");
				hint.AddMarkupContent(39, "<i class=\"fa-solid fa-arrow-rotate-left text-xs\"></i>");
				hint.CloseElement();
			}));
			content.CloseComponent();
			content.AddMarkupContent(40, "\n\t\t\t\t\t\t");

			content.OpenComponent<HintDecorator>(41);
			content.AddComponentParameter(42, "Text", Localizer["Button.Help"]);
			content.AddAttribute(43, "ChildContent", (RenderFragment)(hint =>
			{
				hint.OpenElement(44, "button");
				hint.AddAttribute(45, "type", "button");
				hint.AddAttribute(46, "class", IconButtonClass);
				hint.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleHelpAsync));
				hint.AddAttribute(48, "tabindex", "-1");
				hint.AddMarkupContent(49, "<i class=\"fa-solid fa-circle-question text-xs\"></i>");
				hint.CloseElement();
			}));
			content.CloseComponent();

			content.CloseElement();
			content.AddMarkupContent(50, "\n\t\t\t\t\t");

			content.OpenElement(51, "span");
			content.AddContent(52, ShiftEnterShortcut + " " + Localizer["MathDialog.KeyboardHint"]);
			content.CloseElement();

			content.CloseElement();
			content.CloseElement();
			content.CloseElement();
			content.CloseElement();
		}));
		builder.AddComponentReferenceCapture(53, component => _popover = (Popover)component);
		builder.CloseComponent();
	}

	public void Show(string mathText, double? x = null, double? y = null, double? width = null)
	{
		// Null or empty input is replaced by a sample formula, so the editor and preview open with
		// something to change.
		_mathText = string.IsNullOrEmpty(mathText) ? @"c = \sqrt{a^2+b^2}" : mathText;
		_initialMathText = _mathText;
		// Clearing this makes the next render typeset even if the new text equals the text from
		// the previous showing.
		_lastTypesetSource = null;
		// A missing or non-positive width falls back to 384; for example, 402.6 rounds to 403.
		_dialogWidthPx = width.HasValue && width.Value > 0
			? (int)Math.Round(width.Value)
			: _defaultWidth;

		// Without both coordinates, the dialog is centred using the session size and a nominal
		// height of 300. For a 1200 by 800 session at default width, x = 600 - 192 = 408 and y =
		// 400 - 150 = 250.
		if (!x.HasValue || !y.HasValue)
		{
			x = VenusSession.Width / 2 - _dialogWidthPx / 2;
			y = VenusSession.Height / 2 - _startingHeight / 2;
		}
		else
		{
			// Explicit coordinates are moved 2 px down; x is used as given.
			y += 2;
		}

		// Queues a render with the new text and width before the popover is shown.
		StateHasChanged();
		_popover?.Show(x.Value, y.Value);
		// Not awaited, so Show returns while the delayed focus is still pending.
		_ = FocusTextareaAfterShow();
	}

	private async Task FocusTextareaAfterShow() {
		// The 50 ms wait lets the popover render the text area first. If the popover has closed by
		// then, focusing is skipped, and any failure to focus is swallowed.
		await Task.Delay(50);
		if (!IsShowing) return;
		try {
			await _textareaRef.FocusAsync();
		} catch { }
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (IsShowing)
		{
			// Null text is typeset as an empty string, and errors from the script call are
			// ignored.
			string source = _mathText ?? string.Empty;
			if (_lastTypesetSource != source) {
				_lastTypesetSource = source;
				try {
					await VenusJS.RenderMathPreviewAsync(_previewId, source);
				} catch { }
			}
		}
		else {
			// Clearing this while hidden makes the next opening typeset the preview again.
			_lastTypesetSource = null;
		}
	}

	private void HandleBackgroundClick()
	{
		Submit();
	}

	private void HandleKeyDown(KeyboardEventArgs e)
	{
		// Shift+Enter does not reach either branch, so it is left to the text area's normal key
		// handling.
		if (e.Key == "Enter" && !e.ShiftKey)
		{
			Submit();
		}
		else if (e.Key == "Escape" || e.Key == "Esc")
		{
			Cancel();
		}
	}

	private void Submit()
	{
		_popover?.Hide();
		OnSave?.Invoke();
	}

	private void Cancel()
	{
		// Restoring the initial text makes MathText report the value the dialog opened with again.
		_mathText = _initialMathText;
		_popover?.Hide();
		OnCancel?.Invoke();
	}

	private async Task HandleHelpAsync()
	{
		if (OnHelp != null)
		{
			await OnHelp();
		}
	}

	private void Reset()
	{
		// Unlike Cancel, Reset keeps the popover open, raises no callback and refocuses the text
		// area.
		_mathText = _initialMathText ?? string.Empty;
		_ = FocusTextareaAfterShow();
	}
}
