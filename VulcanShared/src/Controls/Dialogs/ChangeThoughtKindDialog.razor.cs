/*
 * Blazor component that wraps a BaseDialog so the user can pick one of three thought kinds for a
 * single target thought and apply it. A caller passes the thought to Show, which stores it,
 * preselects its current kind and opens the dialog. Clicks on a card or its radio go through
 * SelectKind, which rerenders. The submit button stays disabled until the selection differs from
 * the target's kind; on submit the new kind is written through the interaction context's brain
 * context. The render tree is built by hand, and Show and Cancel use the dialog reference captured
 * while rendering, so they rely on at least one render having run.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Threading.Tasks;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus.Controls.Dialogs;
using VulcanShared.Controls;

namespace VulcanShared.Controls.Dialogs;

public class ChangeThoughtKindDialog : ComponentBase
{
	#region Properties

	[CascadingParameter]
	public IInteractionContext InteractionContext { get; set; }

	/// <summary>
	/// Falls back to Normal when no target is set, so before the first Show the Normal card carries
	/// the current badge.
	/// </summary>
	public ThoughtKind ActiveThoughtKind =>
		_targetThought?.Kind ?? ThoughtKind.Normal;

	/// <summary>
	/// Example: the target is Tag and Tag is selected, so this is false and submit is disabled;
	/// picking Type makes it true.
	/// </summary>
	private bool HasPendingChange =>
		_selectedKind.HasValue && _selectedKind.Value != ActiveThoughtKind;

	#endregion // Properties

	#region Injections

	[Inject]
	private IJSRuntime JS { get; set; }

	[Inject]
	private ILocalizer Localizer { get; set; }

	#endregion // Injections

	#region Fields

	/// <summary>
	/// Sets the order of the cards; a kind not listed here is never offered.
	/// </summary>
	private static readonly ThoughtKind[] _allKinds = new ThoughtKind[]
	{
		ThoughtKind.Normal,
		ThoughtKind.Type,
		ThoughtKind.Tag,
	};

	private static readonly ILogger logger = LogManager.GetLogger(
		"VulcanShared.Controls.Dialogs.ChangeThoughtKindDialog");

	private BaseDialog _changeThoughtKindDialog;
	private Thought _targetThought;
	/// <summary>
	/// Set by Show and SelectKind, and reset to null after submit.
	/// </summary>
	private ThoughtKind? _selectedKind;

	#endregion // Fields

	#region Render

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<BaseDialog>(0);
		__builder.AddAttribute(1, "Title", Localizer["ChangeThoughtKindDialog.Title"]);
		__builder.AddAttribute(2, "ShowCancelButton", true);
		__builder.AddAttribute(3, "ShowSubmitButton", true);
		// Recomputed on every render, so the StateHasChanged call in SelectKind re-enables submit
		// as soon as a different kind is picked.
		__builder.AddAttribute(4, "DisableSubmitButton", !HasPendingChange);
		__builder.AddAttribute(5, "CustomSubmitButtonLabel", Localizer["Button.OK"]);
		__builder.AddAttribute(6, "OnCancel", new System.Action(Cancel));
		__builder.AddAttribute(7, "OnSubmitAsync",
			new System.Func<Task<bool>>(HandleOkButtonPressedAsync));
		__builder.AddAttribute(8, "Settings", new BaseDialog.DialogSettings()
		{
			IsDraggable = true,
			IsFullPageWidthWhenNarrow = true
		});
		__builder.AddAttribute(9, "ChildContent", (RenderFragment)((__builder2) =>
		{
			// Instruction line
			__builder2.OpenElement(10, "div");
			__builder2.AddAttribute(11, "class", "max-w-xl text-vapp-text-muted mb-1");
			__builder2.AddContent(12, Localizer["ChangeThoughtKindDialog.Instruction"]);
			__builder2.CloseElement();
			__builder2.AddMarkupContent(13, "\n\t");

			// Scrollable card list
			__builder2.OpenElement(14, "div");
			__builder2.AddAttribute(15, "class", "overflow-y-auto");
			__builder2.AddAttribute(16, "style", "max-height:70vh;");
			__builder2.OpenElement(17, "div");
			__builder2.AddAttribute(18, "class", "flex flex-col p-2 gap-3 max-w-xl");

			foreach (ThoughtKind kind in _allKinds)
			{
				bool isCurrent = kind == ActiveThoughtKind;
				// Comparing against a nullable gives false when the selection is null, so after
				// submit no card shows as selected.
				bool isSelected = kind == _selectedKind;

				__builder2.OpenElement(19, "div");
				__builder2.AddAttribute(20, "class", CardClasses(isSelected, isCurrent));
				// Each foreach iteration gets its own kind variable, so every card's lambda
				// selects that card's kind.
				__builder2.AddAttribute(21, "onclick",
					EventCallback.Factory.Create<MouseEventArgs>(this,
						() => SelectKind(kind)));

					__builder2.OpenElement(22, "div");
					__builder2.AddAttribute(23, "class",
						"flex items-start gap-3");

					// Radio input
					__builder2.OpenElement(24, "input");
					__builder2.AddAttribute(25, "type", "radio");
					__builder2.AddAttribute(26, "class", "mt-1 flex-shrink-0");
					__builder2.AddAttribute(27, "checked", isSelected);
					__builder2.AddAttribute(28, "onchange",
						EventCallback.Factory.Create<ChangeEventArgs>(this,
							() => SelectKind(kind)));
					// Keeps the radio's click from bubbling to the card's onclick; the radio
					// selects through onchange alone.
					__builder2.AddEventStopPropagationAttribute(29, "onclick", true);
					__builder2.CloseElement();
					__builder2.AddMarkupContent(30, "\n\t\t\t\t\t\t");

					// Color swatch (kind-shaped)
					__builder2.OpenElement(31, "div");
					// The corner rounding comes from a shared helper per kind, so each swatch is
					// shaped by its kind.
					__builder2.AddAttribute(32, "class", "flex-shrink-0 w-9 h-6 border-2 " +
						ThoughtControlContent.GetRoundedClass(kind));
					__builder2.AddAttribute(33, "style", SwatchStyle(kind));
					__builder2.CloseElement();
					__builder2.AddMarkupContent(34, "\n\t\t\t\t\t\t");

					// Label + badge + description
					__builder2.OpenElement(35, "div");
					__builder2.AddAttribute(36, "class", "flex-grow min-w-0");
					__builder2.OpenElement(37, "div");
					__builder2.AddAttribute(38, "class",
						"flex items-center gap-2 flex-wrap");
					__builder2.OpenElement(39, "span");
					__builder2.AddAttribute(40, "class",
						"font-semibold text-vapp-text-primary");
					__builder2.AddContent(41, KindName(kind));
					__builder2.CloseElement();
					// The badge marks the target's stored kind and does not depend on the current
					// selection.
					if (isCurrent)
					{
						__builder2.OpenElement(42, "span");
						__builder2.AddAttribute(43, "class",
							"text-2xs uppercase tracking-wide px-1.5 py-0.5 rounded-full " +
							"bg-vapp-accent-primary text-vapp-text-on-accent");
						__builder2.AddContent(44,
							Localizer["ChangeThoughtKindDialog.CurrentBadge"]);
						__builder2.CloseElement();
					}
					__builder2.CloseElement();
					__builder2.AddMarkupContent(45, "\n\t\t\t\t\t\t\t");
					__builder2.OpenElement(46, "div");
					__builder2.AddAttribute(47, "class",
						"text-sm text-vapp-text-muted mt-1 whitespace-pre-line");
					__builder2.AddContent(48, KindDescription(kind));
					__builder2.CloseElement();
					__builder2.CloseElement(); // label/badge div

				__builder2.CloseElement(); // inner flex
				__builder2.CloseElement(); // card
			}

			__builder2.CloseElement(); // card list
			__builder2.CloseElement(); // scroll wrapper
		}));
		// Fills the field that Show and Cancel call; it stays null until this first render.
		__builder.AddComponentReferenceCapture(49, (__value) =>
		{
			_changeThoughtKindDialog = (BaseDialog)__value;
		});
		__builder.CloseComponent();
	}

	/// <summary>
	/// Card classes for a kind option. A selected card always shows the accent
	/// highlight; a merely-current card gets only a subtle border mark.
	/// </summary>
	private string CardClasses(bool isSelected, bool isCurrent)
	{
		string baseClasses =
			"p-3 rounded-lg border cursor-pointer transition-colors duration-150";
		// Selected is checked first, so a card that is both selected and current gets the accent
		// look.
		if (isSelected)
		{
			return baseClasses +
				" border-vapp-accent-primary bg-vapp-btn-hover ring-1 " +
				"ring-vapp-accent-primary";
		}
		if (isCurrent)
		{
			return baseClasses + " border-vapp-border bg-vapp-surface-2";
		}
		return baseClasses + " border-vapp-border hover:bg-vapp-btn-hover";
	}

	/// <summary>
	/// The swatch only carries the highlight outline color for the Type
	/// definition and Tag kinds; other kinds use the default border color.
	/// </summary>
	private string SwatchStyle(ThoughtKind kind)
	{
		// Without brain settings, Type and Tag fall back to the default border like Normal.
		if ((kind == ThoughtKind.Type || kind == ThoughtKind.Tag)
			&& InteractionContext?.BrainSettings != null)
		{
			return "border-color: " + InteractionContext.BrainSettings.Colors
				.ThoughtHighlightOutline.ToCssRgba(1) + ";";
		}

		return "border-color: rgb(var(--vapp-border));";
	}

	private string KindName(ThoughtKind kind)
	{
		// Any kind not matched here uses the Normal text.
		switch (kind)
		{
			case ThoughtKind.Type:
				return Localizer["ChangeThoughtKindDialog.TypeName"];
			case ThoughtKind.Tag:
				return Localizer["ChangeThoughtKindDialog.TagName"];
			case ThoughtKind.Normal:
			default:
				return Localizer["ChangeThoughtKindDialog.NormalName"];
		}
	}

	private string KindDescription(ThoughtKind kind)
	{
		switch (kind)
		{
			case ThoughtKind.Type:
				return Localizer["ChangeThoughtKindDialog.TypeDescription"];
			case ThoughtKind.Tag:
				return Localizer["ChangeThoughtKindDialog.TagDescription"];
			case ThoughtKind.Normal:
			default:
				return Localizer["ChangeThoughtKindDialog.NormalDescription"];
		}
	}

	#endregion // Render

	#region Public Methods

	private void SelectKind(ThoughtKind kind)
	{
		_selectedKind = kind;
		StateHasChanged();
	}

	/// <summary>
	/// Applies the selected kind through the existing persistence path and
	/// clears the selection; Show rebinds the selection to the target's
	/// current kind.
	/// </summary>
	public async Task<bool> HandleOkButtonPressedAsync()
	{
		// Writes only a real change for a set target; an unchanged selection skips the persistence
		// call.
		if (HasPendingChange && _targetThought != null)
		{
			await InteractionContext.BrainContext.SetThoughtKindAsync(
				_selectedKind.Value, _targetThought.Id);
		}
		// The selection is cleared whether or not anything was saved, and false is always returned
		// to the dialog.
		_selectedKind = null;
		return false;
	}

	public void Cancel()
	{
		// Only hides the dialog; the stored target and selection stay until the next Show
		// overwrites them.
		_changeThoughtKindDialog.Hide();
	}

	public void Show(Thought target)
	{
		_targetThought = target;
		// Preselecting the current kind keeps HasPendingChange false, so submit starts disabled
		// until a different card is chosen.
		_selectedKind = ActiveThoughtKind;
		_changeThoughtKindDialog.Show();
	}

	#endregion // Public Methods
}
