/*
 * Lets the user pick one of the fonts installed on the device, or none, from a searchable list
 * rendered inside a BaseDialog. ShowAsync opens it: it resets the selection and search, asks the
 * JS helper whether local font access is supported and, if so, loads the font names. Typing in the
 * search box narrows _filteredFonts from _allFonts. Clicking a row or the None entry closes the
 * dialog and reports the choice through OnFontSelectedCallback, with null meaning none.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Linq;
using WelreLio.Sys;
using Venus;
using Venus.Controls.Dialogs;
using VulcanShared.Control;

using ILocalizer = WelreLio.Sys.ILocalizer;

namespace VulcanShared.Controls.Dialogs.Settings
{
	public class LocalFontPickerDialog : VenusComponentBase
	{
		[Inject]
		private VulcanJS VulcanJS { get; set; }
		private BaseDialog? _dialog;
		private string _searchQuery = "";
		/// <summary>
		/// An empty string means no font is selected; this field drives the preview block and which
		/// row is highlighted.
		/// </summary>
		private string _selectedFontFamily = "";
		/// <summary>
		/// Starts true so the list area shows the loading text until ShowAsync finishes its JS
		/// calls.
		/// </summary>
		private bool _isLoading = true;
		private bool _isSupported = true;
		/// <summary>
		/// Null until the first supported ShowAsync; OnSearchChanged and the count footer both
		/// check for that.
		/// </summary>
		private List<string> _allFonts;
		/// <summary>
		/// Holds either the same list instance as _allFonts (when the search is blank) or a new
		/// filtered list.
		/// </summary>
		private List<string> _filteredFonts;
		[Inject]
		private ILocalizer Localizer { get; set; }

		/// <summary>
		/// Receives the chosen family name, or null when None is clicked.
		/// </summary>
		[Parameter]
		public EventCallback<string> OnFontSelectedCallback { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<BaseDialog>(0);
			builder.AddComponentParameter(1, "Title", Localizer["Dialog.LocalFontSelector.Title"]);
			builder.AddComponentParameter(2, "ShowCancelButton", true);
			builder.AddComponentParameter(3, "ShowSubmitButton", false);
			builder.AddComponentParameter(4, "Settings", new BaseDialog.DialogSettings
			{
				IsDraggable = true,
				BlurBackground = true,
				IsFullPageWidthWhenNarrow = true
			});
			builder.AddComponentParameter(5, "OnCancel", new Action(OnCancel));
			builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
			{
				content.OpenElement(7, "div");
				content.AddAttribute(8, "class", "flex flex-col gap-4 p-4 bg-vapp-elevated-1 border border-vapp-border-strong rounded-xl max-h-[700px] max-w-[500px]");

				content.OpenElement(9, "div");
				content.AddAttribute(10, "class", "text-xs text-vapp-text-muted leading-relaxed");
				content.AddContent(11, Localizer["Dialog.LocalFontSelector.Explanation"]);
				content.CloseElement();

				// When unsupported, only the explanation and a message render: there is no search
				// box, list or count.
				if (!_isSupported)
				{
					content.OpenElement(12, "div");
					content.AddAttribute(13, "class", "flex items-center justify-center py-12");
					content.OpenElement(14, "div");
					content.AddAttribute(15, "class", "text-vapp-text-muted text-sm text-center");
					content.AddContent(16, Localizer["Dialog.LocalFontSelector.NotSupported"]);
					content.CloseElement();
					content.CloseElement();
				}
				else
				{
					if (!string.IsNullOrEmpty(_selectedFontFamily))
					{
						content.OpenElement(17, "div");
						content.AddAttribute(18, "class", "flex flex-col gap-2 pb-4 border-b border-vapp-border");
						content.OpenElement(19, "div");
						content.AddAttribute(20, "class", "text-2xl font-semibold");
						// The name is wrapped in single quotes inside font-family so that names
						// containing spaces are applied as one family.
						content.AddAttribute(21, "style", "font-family: '" + _selectedFontFamily + "'");
						content.AddContent(22, _selectedFontFamily);
						content.CloseElement();
						content.OpenElement(24, "div");
						content.AddAttribute(25, "class", "text-sm text-vapp-text-muted");
						content.AddAttribute(26, "style", "font-family: '" + _selectedFontFamily + "'");
						content.AddContent(27, "The quick brown fox jumps over a lazy dog.");
						content.CloseElement();
						content.CloseElement();
					}

					content.OpenElement(28, "div");
					content.AddAttribute(29, "class", "flex items-center gap-2");
					content.OpenElement(30, "div");
					content.AddAttribute(31, "class", "flex-1");
					content.OpenElement(32, "input");
					content.AddAttribute(33, "type", "text");
					content.AddAttribute(34, "placeholder", Localizer["Dialog.LocalFontSelector.SearchFonts"]);
					content.AddAttribute(35, "class", "w-full px-3 py-2 text-sm border border-vapp-border rounded bg-vapp-surface-2 text-vapp-text-primary focus:outline-none focus:ring-2 focus:ring-vapp-accent-primary placeholder:text-vapp-text-dim");
					content.AddAttribute(36, "value", BindConverter.FormatValue(_searchQuery));
					// oninput fires on each keystroke, so the list is refiltered as the user types
					// rather than when the box loses focus.
					content.AddAttribute(37, "oninput", EventCallback.Factory.CreateBinder<string>(this, value =>
					{
						_searchQuery = value;
						OnSearchChanged();
					}, _searchQuery));
					content.SetUpdatesAttributeName("value");
					content.CloseElement();
					content.CloseElement();
					content.CloseElement();

					content.OpenElement(38, "div");
					content.AddAttribute(39, "class", "flex-1 overflow-y-auto bg-vapp-surface-3 border border-vapp-border rounded-xl max-h-[400px]");
					// The list area has three states: loading text, the matching rows, or the
					// no-fonts message, which also covers a null list.
					if (_isLoading)
					{
						content.OpenElement(40, "div");
						content.AddAttribute(41, "class", "flex items-center justify-center py-12");
						content.OpenElement(42, "div");
						content.AddAttribute(43, "class", "text-vapp-text-muted");
						content.AddContent(44, Localizer["Dialog.LocalFontSelector.Loading"]);
						content.CloseElement();
						content.CloseElement();
					}
					else if (_filteredFonts != null && _filteredFonts.Count > 0)
					{
						content.OpenElement(45, "div");
						content.AddAttribute(46, "class", "flex flex-col");
						// The None row is offered only while the search is blank, and it is
						// highlighted when no font is selected.
						if (string.IsNullOrWhiteSpace(_searchQuery))
						{
							content.OpenElement(47, "div");
							content.AddAttribute(48, "class", "px-3 py-3 border-b border-vapp-border cursor-pointer " + (string.IsNullOrEmpty(_selectedFontFamily) ? "bg-vapp-elevated-1" : ""));
							content.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnNoneClicked));
							content.OpenElement(50, "div");
							content.AddAttribute(51, "class", "text-base text-vapp-text-primary italic");
							content.AddContent(52, Localizer["Dialog.LocalFontSelector.None"]);
							content.CloseElement();
							content.CloseElement();
						}
						foreach (var fontFamily in _filteredFonts)
						{
							content.OpenElement(53, "div");
							content.AddAttribute(54, "class", "px-3 py-3 border-b border-vapp-border cursor-pointer " + (_selectedFontFamily == fontFamily ? "bg-vapp-elevated-1" : ""));
							// Each row's lambda captures its own fontFamily from the foreach, so a
							// click reports that row's name.
							content.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnFontSelected(fontFamily)));
							content.OpenElement(56, "div");
							content.AddAttribute(57, "class", "text-xs text-vapp-text-muted mb-1");
							content.AddContent(58, fontFamily);
							content.CloseElement();
							content.OpenElement(60, "div");
							content.AddAttribute(61, "class", "text-base text-vapp-text-primary");
							content.AddAttribute(62, "style", "font-family: '" + fontFamily + "'");
							content.AddContent(63, "The quick brown fox jumps over a lazy dog.");
							content.CloseElement();
							content.CloseElement();
						}
						content.CloseElement();
					}
					else
					{
						content.OpenElement(64, "div");
						content.AddAttribute(65, "class", "flex items-center justify-center py-12");
						content.OpenElement(66, "div");
						content.AddAttribute(67, "class", "text-vapp-text-muted");
						content.AddContent(68, Localizer["Dialog.LocalFontSelector.NoFontsFound"]);
						content.CloseElement();
						content.CloseElement();
					}
					content.CloseElement();

					if (_allFonts != null && _filteredFonts != null)
					{
						content.OpenElement(69, "div");
						content.AddAttribute(70, "class", "text-xs text-vapp-text-muted pt-2 border-t border-vapp-border");
						// Shows filtered versus total counts, for example 3 and 120 after a search
						// that matches three of 120 installed fonts.
						content.AddContent(71, Localizer.Format("Dialog.LocalFontSelector.FontCount", _filteredFonts.Count.ToString(), _allFonts.Count.ToString()));
						content.CloseElement();
					}
				}

				content.CloseElement();
			}));
			builder.AddComponentReferenceCapture(72, value => _dialog = (BaseDialog)value);
			builder.CloseComponent();
		}

		public async Task ShowAsync(string? currentFontFamily = null)
		{
			// Null becomes an empty string, which the render treats as no selection.
			_selectedFontFamily = currentFontFamily ?? "";
			_searchQuery = "";
			_isLoading = true;
			_dialog?.Show();
			// Renders once before the JS calls so the dialog appears in its loading state while
			// they run.
			StateHasChanged();

			// Check if Local Font Access is supported
			_isSupported = await VulcanJS.LocalFontHelperInvokeAsync<bool>("isLocalFontAccessSupported");

			if (_isSupported)
			{
				// Load fonts
				var fonts = await VulcanJS.LocalFontHelperInvokeAsync<string[]>("getLocalFonts");
				// A null result from the helper becomes an empty list, which renders the no-fonts
				// message and a count of 0 of 0.
				_allFonts = fonts?.ToList() ?? new List<string>();
				// Resets the filter to the full list, matching the search cleared above.
				_filteredFonts = _allFonts;
			}

			// Cleared even when unsupported; in that case the unsupported message replaces the
			// list.
			_isLoading = false;
			StateHasChanged();
		}

		/// <summary>
		/// Hides the dialog without invoking OnFontSelectedCallback, so no choice is reported.
		/// </summary>
		private void OnCancel()
		{
			_dialog?.Hide();
		}

		/// <summary>
		/// Records the choice and hides the dialog, then notifies the caller only if a handler was
		/// bound.
		/// </summary>
		private async Task OnFontSelected(string fontFamily)
		{
			_selectedFontFamily = fontFamily;
			_dialog?.Hide();

			if (OnFontSelectedCallback.HasDelegate)
			{
				await OnFontSelectedCallback.InvokeAsync(fontFamily);
			}
		}

		private async Task OnNoneClicked()
		{
			_selectedFontFamily = "";
			_dialog?.Hide();

			if (OnFontSelectedCallback.HasDelegate)
			{
				await OnFontSelectedCallback.InvokeAsync(null);
			}
		}

		private void OnSearchChanged()
		{
			// Ignores input typed before the fonts have loaded.
			if (_allFonts == null)
				return;

			if (string.IsNullOrWhiteSpace(_searchQuery))
			{
				_filteredFonts = _allFonts;
			}
			else
			{
				// Trims the query and matches it as a case-insensitive substring. For example, "
				// serif " becomes "serif", which keeps "Mono Serif" and "Serif Display" but drops
				// "Sans".
				var query = _searchQuery.Trim();
				_filteredFonts = _allFonts.Where(f => f.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
			}
		}
	}
}
