using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Text;
using System.Threading.Tasks;
using WelreLio.Sys;
using Venus;
using Venus.Helpers;

namespace Venus.Controls
{
	public class TextViewer : VenusComponentBase, IAsyncDisposable
	{
		[Inject] private ILocalizer Localizer { get; set; } = default!;
		[Inject] private VenusJS VenusJS { get; set; } = default!;

		/// <summary>
		/// URL to fetch text content from. If Content parameter is also provided, content takes precedence.
		/// </summary>
		[Parameter] public string? Url { get; set; }
		
		/// <summary>
		/// Text content to display. If provided, Url parameter is ignored and this content is used directly.
		/// </summary>
		[Parameter] public string? Content { get; set; }
		
		/// <summary>
		/// Whether the text is editable. If true, displays a textarea instead of read-only preformatted text.
		/// </summary>
		[Parameter] public bool IsEditable { get; set; } = false;
		
		/// <summary>
		/// Callback invoked when text content changes (only in edit mode).
		/// </summary>
		[Parameter] public EventCallback<string> OnContentChanged { get; set; }
		
		/// <summary>
		/// Whether to show line numbers on the left.
		/// </summary>
		[Parameter] public bool ShowLineNumbers { get; set; } = false;
		
		/// <summary>
		/// Font size in pixels. Default is 14px.
		/// </summary>
		[Parameter] public int FontSize { get; set; } = 14;
		
		/// <summary>
		/// Whether to enable word wrapping for long lines. Default is true.
		/// </summary>
		[Parameter] public bool WordWrap { get; set; } = true;
		
		/// <summary>
		/// Additional CSS classes for the outer container element.
		/// </summary>
		[Parameter] public string? Class { get; set; }
		
		/// <summary>
		/// Inline style attribute to apply to the outer container element.
		/// </summary>
		[Parameter] public string? Style { get; set; }
		
		/// <summary>
		/// Additional CSS classes for the text element (pre or textarea).
		/// </summary>
		[Parameter] public string? TextClass { get; set; }
		
		/// <summary>
		/// Inline style attribute to apply to the text element (pre or textarea).
		/// This will be merged with base styles including font-size, line-height, etc.
		/// </summary>
		[Parameter] public string? TextStyle { get; set; }

		/// <summary>
		/// Callback invoked when content is loaded from the URL or set through the Content parameter.
		/// </summary>
		[Parameter] public EventCallback<string> OnContentLoaded { get; set; }

		private string _textContent = string.Empty;
		private string? _currentUrl;
		private string? _lastContent;
		private bool _isLoading;
		private int _loadVersion;
		private string? _errorMessage;
		/// <summary>
		/// Matches what UpdateLines produces for empty text: a single empty line.
		/// </summary>
		private string[] _lines = new[] { "" };
		private ElementReference _gutterRef;
		private ElementReference _textareaRef;
		private bool _needsGutterSync;
		private bool _observerActive;
		private int _prevFontSize;
		private bool _prevWordWrap;
		private bool _prevShowLineNumbers;

		/// <summary>
		/// Holds the object returned by the client-side fetchTextContent call. Content is read only
		/// when Success is true.
		/// </summary>
		private class FetchTextResult
		{
			public bool Success { get; set; }
			public string? Content { get; set; }
			public string? Error { get; set; }
		}

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", BuildContainerClass());
			builder.AddAttribute(2, "style", BuildContainerStyle());

			if (_isLoading)
			{
				builder.OpenElement(3, "div");
				builder.AddAttribute(4, "class", "flex items-center justify-center text-vapp-text-muted");
				builder.OpenElement(5, "div");
				builder.AddContent(6, Localizer["TextViewer.Loading"]);
				builder.CloseElement();
				builder.CloseElement();
			}
			else if (_errorMessage != null)
			{
				builder.OpenElement(7, "div");
				builder.AddAttribute(8, "class", "flex items-center justify-center text-vapp-text-muted");
				builder.OpenElement(9, "div");
				builder.AddContent(10, _errorMessage);
				builder.CloseElement();
				builder.CloseElement();
			}
			else if (IsEditable)
			{
				if (ShowLineNumbers)
				{
					builder.OpenElement(11, "div");
					builder.AddAttribute(12, "class", "flex w-full h-full overflow-hidden");

					// Gutter filled with line numbers on the client side
					builder.OpenElement(13, "div");
					builder.AddAttribute(14, "class", "shrink-0 overflow-hidden pt-4 pb-4 pl-2 pr-2 text-vapp-text-muted border-r border-vapp-border select-none text-right");
					builder.AddAttribute(15, "style", BuildGutterStyle());
					builder.AddElementReferenceCapture(16, value => _gutterRef = value);
					builder.CloseElement();

					builder.OpenElement(17, "textarea");
					builder.AddAttribute(18, "class", BuildPreClass() + " resize-none outline-none border-none ring-0 focus:ring-0 bg-transparent flex-grow min-w-0 h-full");
					builder.AddAttribute(19, "style", BuildPreStyle());
					builder.AddAttribute(20, "spellcheck", "false");
					builder.AddAttribute(21, "value", _textContent);
					builder.AddAttribute(22, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleInput));
					builder.SetUpdatesAttributeName("value");
					builder.AddAttribute(23, "onscroll", EventCallback.Factory.Create<EventArgs>(this, HandleTextareaScroll));
					builder.AddElementReferenceCapture(24, value => _textareaRef = value);
					builder.CloseElement();

					builder.CloseElement();
				}
				else
				{
					builder.OpenElement(25, "textarea");
					builder.AddAttribute(26, "class", BuildPreClass() + " resize-none outline-none border-none bg-transparent w-full h-full");
					builder.AddAttribute(27, "style", BuildPreStyle());
					builder.AddAttribute(28, "spellcheck", "false");
					builder.AddAttribute(29, "value", _textContent);
					builder.AddAttribute(30, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleInput));
					builder.SetUpdatesAttributeName("value");
					builder.CloseElement();
				}
			}
			else if (ShowLineNumbers)
			{
				builder.OpenElement(31, "div");
				builder.AddAttribute(32, "class", BuildPreClass());
				builder.AddAttribute(33, "style", BuildLineNumberContainerStyle());
				// Each pass reuses sequence numbers 34 to 43. Blazor expects fixed per-position
				// constants inside loops, so they must not be computed from the index.
				for (var index = 0; index < _lines.Length; index++)
				{
					var line = _lines[index];
					var lineNumber = index + 1;
					builder.OpenElement(34, "div");
					builder.AddAttribute(35, "class", "flex items-start");

					builder.OpenElement(36, "div");
					builder.AddAttribute(37, "class", "shrink-0 text-right text-vapp-text-muted select-none border-r border-vapp-border pr-3 mr-3");
					builder.AddAttribute(38, "style", BuildGutterCellStyle());
					builder.AddContent(39, lineNumber);
					builder.CloseElement();

					builder.OpenElement(40, "div");
					builder.AddAttribute(41, "class", BuildContentLineCssClass());
					builder.AddAttribute(42, "style", BuildContentLineStyle());
					builder.AddContent(43, line);
					builder.CloseElement();

					builder.CloseElement();
				}
				builder.CloseElement();
			}
			else
			{
				builder.OpenElement(44, "pre");
				builder.AddAttribute(45, "class", BuildPreClass());
				builder.AddAttribute(46, "style", BuildPreStyle());
				builder.AddContent(47, _textContent);
				builder.CloseElement();
			}

			builder.CloseElement();
		}

		/// <summary>
		/// Content always wins over Url. The `_currentUrl != null` test re-applies the same Content
		/// after a Url was in use, so switching back from Url to identical text still refreshes the
		/// view and raises OnContentLoaded again.
		/// </summary>
		protected override async Task OnParametersSetAsync()
		{
			if (Content != null)
			{
				// If Content is provided, use it directly
				if (Content != _lastContent || _currentUrl != null)
				{
					_lastContent = Content;
					_textContent = Content;
					_loadVersion++;
					// Clearing the remembered Url means a later switch back to Url mode sees a
					// change and fetches again.
					_currentUrl = null;
					_isLoading = false;
					_errorMessage = null;
					_needsGutterSync = true;
					UpdateLines();
					
					if (OnContentLoaded.HasDelegate)
					{
						await OnContentLoaded.InvokeAsync(_textContent);
					}
				}
			}
			else if (Url != _currentUrl)
			{
				// If Content is not provided, use Url
				_currentUrl = Url;
				await LoadTextContentAsync();
			}

			// Sync gutter on font/wrap/showLineNumbers change
			if (FontSize != _prevFontSize || WordWrap != _prevWordWrap || ShowLineNumbers != _prevShowLineNumbers)
			{
				_prevFontSize = FontSize;
				_prevWordWrap = WordWrap;
				_prevShowLineNumbers = ShowLineNumbers;
				if (IsEditable && ShowLineNumbers)
				{
					_needsGutterSync = true;
				}
			}
		}

		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			if (IsEditable && ShowLineNumbers)
			{
				// First render in this mode → initialize ResizeObserver
				if (!_observerActive)
				{
					// Cleared before the call because a freshly attached observer performs its own
					// first height match.
					_needsGutterSync = false; // ResizeObserver handles the initial height sync
					_observerActive = true;
					try
					{
						await VenusJS.DomUtilsInvokeVoidAsync("initGutterResizeObserver", _textareaRef, _gutterRef);
					}
					catch
					{
						// Leaving the flag false makes the next render in this mode try to attach
						// the observer again.
						_observerActive = false; // fall back silently
					}
				}
				else if (_needsGutterSync)
				{
					// Content or font changed → force immediate height match
					_needsGutterSync = false;
					try
					{
						await VenusJS.DomUtilsInvokeVoidAsync("syncGutterWithTextarea", _textareaRef, _gutterRef);
					}
					catch { }
				}
			}
			else if (_observerActive)
			{
				// Switched away from editable+lineNumbers → dispose observer
				_observerActive = false;
				try
				{
					await VenusJS.DomUtilsInvokeVoidAsync("disposeGutterResizeObserver", _textareaRef);
				}
				catch { }
			}
		}

		private void HandleInput(ChangeEventArgs e)
		{
			var newValue = e.Value?.ToString() ?? string.Empty;
			// Both `_textContent` and `_lines` follow the typed text, so a rebuilt element keeps it.
			_textContent = newValue;
			_lines = (newValue ?? "").Split('\n');
			if (IsEditable && ShowLineNumbers)
			{
				// Neither this call nor the callback below is awaited, so the handler returns
				// before they finish.
				_ = VenusJS.DomUtilsInvokeVoidAsync("syncGutterCurrentLine", _textareaRef, _gutterRef);
			}
			if (OnContentChanged.HasDelegate)
			{
				_ = OnContentChanged.InvokeAsync(newValue);
			}
		}

		private async Task HandleTextareaScroll()
		{
			if (ShowLineNumbers)
			{
				await VenusJS.DomUtilsInvokeVoidAsync("syncScrollTop", _textareaRef, _gutterRef);
			}
		}

		/// <summary>
		/// Updates the lines array from current content.
		/// </summary>
		private void UpdateLines()
		{
			// An empty text gives one empty line. A trailing newline adds one: "a\nb\n" gives 3
			// lines. "\r\n" endings leave a '\r' at the end of each line.
			_lines = (_textContent ?? "").Split('\n');
		}

		/// <summary>
		/// Loads text content from the URL.
		/// </summary>
		private async Task LoadTextContentAsync()
		{
			// An empty or null Url clears the text without raising OnContentLoaded.
			var version = ++_loadVersion;
			if (string.IsNullOrEmpty(Url))
			{
				_textContent = string.Empty;
				UpdateLines();
				_isLoading = false;
				_errorMessage = null;
				return;
			}

			_isLoading = true;
			_errorMessage = null;
			// Forces the loading notice to show before the fetch is awaited.
			StateHasChanged();

			try
			{
				// A thrown exception and an unsuccessful result both end with empty text and an
				// error message. OnContentLoaded is raised only on success.
				var result = await VenusJS.DomUtilsInvokeAsync<FetchTextResult>("fetchTextContent", Url);
				if (version != _loadVersion)
				{
					return;
				}

				if (result.Success)
				{
					_textContent = result.Content!;
					_needsGutterSync = true; // sync line numbers to loaded content height
					UpdateLines();
					
					// Invoke callback with loaded content
					if (OnContentLoaded.HasDelegate)
					{
						await OnContentLoaded.InvokeAsync(_textContent);
					}
					
					_errorMessage = null;
				}
				else
				{
					_textContent = string.Empty;
					_errorMessage = result.Error ?? "Unknown error";
				}
			}
			catch (Exception ex)
			{
				if (version != _loadVersion)
				{
					return;
				}
				_textContent = string.Empty;
				_errorMessage = "Error loading content: " + ex.Message;
			}
			finally
			{
				// Runs on every path of the latest load, so the loading notice never stays up after the fetch ends.
				if (version == _loadVersion)
				{
					_isLoading = false;
					StateHasChanged();
				}
			}
		}

		private string BuildContainerClass()
		{
			// In edit mode the textarea scrolls itself, so the container does not.
			var baseClasses = IsEditable ? "overflow-hidden" : "overflow-auto";
			if (string.IsNullOrWhiteSpace(Class))
			{
				return $"relative {baseClasses} w-full h-full bg-vapp-surface-1";
			}
			// A custom Class replaces the default w-full h-full, so it must supply its own size if
			// one is needed.
			return $"relative {baseClasses} bg-vapp-surface-1 {Class}".Trim();
		}

		private string? BuildContainerStyle()
		{
			if (string.IsNullOrWhiteSpace(Style))
			{
				// Null makes Blazor leave out the style attribute entirely, so whitespace-only
				// input adds nothing.
				return null;
			}
			return Style;
		}

		private string BuildPreClass()
		{
			var baseClasses = "m-0 p-4 text-vapp-text-primary";
			if (!string.IsNullOrWhiteSpace(TextClass))
			{
				return $"{baseClasses} {TextClass}".Trim();
			}
			return baseClasses;
		}

		private string BuildPreStyle()
		{
			var style = new StringBuilder();
			
			// Base font size
			style.Append($"font-size: {FontSize.ToCss()}px; ");
			
			// Line height (calculated from font size, typically 1.5x)
			style.Append($"line-height: {Math.Round(FontSize * 1.5).ToCss()}px; ");
			
			// Monospace font for code/text viewing
			style.Append("font-family: 'Courier New', Courier, monospace; ");
			
			// Word wrap
			if (WordWrap)
			{
				style.Append("white-space: pre-wrap; word-wrap: break-word; ");
			}
			else
			{
				style.Append("white-space: pre; overflow-x: auto; ");
			}
			
			// User-provided style (appended last to allow overrides)
			if (!string.IsNullOrWhiteSpace(TextStyle))
			{
				// Appended after the built-in declarations, so a matching property here overrides
				// them. No separator is added after it.
				style.Append(TextStyle);
			}
			
			return style.ToString();
		}

		private string BuildLineNumberContainerStyle()
		{
			var style = new StringBuilder();

			// When WordWrap is off, expand container to content width so overflow scrolls horizontally
			if (!WordWrap)
			{
				style.Append("width: max-content; min-width: 100%; ");
			}

			// Base font size
			style.Append($"font-size: {FontSize.ToCss()}px; ");
			
			// Line height (calculated from font size, typically 1.5x)
			style.Append($"line-height: {Math.Round(FontSize * 1.5).ToCss()}px; ");
			
			// Monospace font for code/text viewing
			style.Append("font-family: 'Courier New', Courier, monospace; ");
			
			// User-provided style (appended last to allow overrides)
			if (!string.IsNullOrWhiteSpace(TextStyle))
			{
				style.Append(TextStyle);
			}
			
			return style.ToString();
		}

		private string BuildGutterCellStyle()
		{
			// Scale gutter width to accommodate the digit count of the last line number
			var digits = Math.Max(2, _lines.Length.ToString().Length);
			return $"min-width: {digits}ch;";
		}

		private string BuildContentLineCssClass()
		{
			// Without word wrap the content line doesn't need min-w-0; the container handles sizing
			return WordWrap ? "flex-grow min-w-0" : "flex-grow";
		}

		private string BuildContentLineStyle()
		{
			var lineHeight = Math.Round(FontSize * 1.5);
			if (WordWrap)
			{
				return $"white-space: pre-wrap; word-wrap: break-word; min-height: {lineHeight.ToCss()}px;";
			}
			return $"white-space: pre; min-height: {lineHeight.ToCss()}px;";
		}

		private string BuildGutterStyle()
		{
			// Gutter uses same font/line-height metrics as content
			var style = new StringBuilder();
			// These metrics must match BuildPreStyle. Otherwise gutter rows drift from the
			// textarea lines.
			style.Append($"font-size: {FontSize.ToCss()}px; ");
			style.Append($"line-height: {Math.Round(FontSize * 1.5).ToCss()}px; ");
			style.Append("font-family: 'Courier New', Courier, monospace; ");
			style.Append("white-space: pre; overflow: hidden; ");
			return style.ToString();
		}

		public async ValueTask DisposeAsync()
		{
			// Only an observer that was actually attached is released.
			if (_observerActive)
			{
				try
				{
					await VenusJS.DomUtilsInvokeVoidAsync("disposeGutterResizeObserver", _textareaRef);
				}
				catch { }
			}
		}
	}
}
