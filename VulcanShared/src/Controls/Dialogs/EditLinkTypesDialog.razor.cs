/*
 * Shows a draggable dialog with a multi-select link-type list beside a link editor, and both
 * controls share one selection set. Show opens the dialog and seeds the selection. A click in the
 * list changes the set by plain-click or Ctrl-click rules, then pushes the set to both controls.
 * Both controls get the same HashSet instance, since it is a reference type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Sys;
using Venus.Controls.Dialogs;

namespace VulcanShared.Controls.Dialogs;

public class EditLinkTypesDialog : ComponentBase
{
	[Inject]
	private ILocalizer Localizer { get; set; }
	[CascadingParameter]
	public IInteractionContext InteractionContext { get; set; }

	private string DefaultLinkColorStyle => InteractionContext.BrainSettings.Colors.LinkNormal.ToCssRgba();

	private LinkEditControl _linkEditControl;
	private LinkTypeListControl _linkTypeListControl;
	private BaseDialog _baseDialog;
	/// <summary>
	/// Stays null until Show first runs, and HandleLinkTypeClickedAsync expects Show to have
	/// created it.
	/// </summary>
	private HashSet<Guid> _selectedLinkIds;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<BaseDialog>(0);
		builder.AddComponentParameter(1, "Title", Localizer["LinkEditDialog.EditLinkTypes"]);
		builder.AddComponentParameter(2, "ShowCloseDialogButton", true);
		builder.AddComponentParameter(3, "Settings", new BaseDialog.DialogSettings
		{
			IsDraggable = true,
			IsFullPageWidthWhenNarrow = true
		});
		builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
		{
			content.OpenElement(5, "div");
			content.AddAttribute(6, "class", "flex flex-col sm:flex-row gap-4");

			content.OpenElement(7, "div");
			content.AddAttribute(8, "class", "overflow-y-auto sm:w-[15rem] h-[20rem] max-h-[70vh] overflow-x-hidden border rounded border-vapp-border");
			content.OpenComponent<LinkTypeListControl>(9);
			content.AddComponentParameter(10, "DefaultLinkColorStyle", DefaultLinkColorStyle);
			content.AddComponentParameter(11, "AllowMultiSelect", true);
			content.AddComponentParameter(12, "InitialSelectedLinkTypeIds", _selectedLinkIds);
			content.AddComponentParameter(13, "OnLinkTypeClickedCallback",
				EventCallback.Factory.Create<LinkControl.LinkClickedEventArgs>(this, HandleLinkTypeClickedAsync));
			content.AddComponentParameter(14, "CreateNewLocalizationString", "LinkEditDialog.CreateLinkType");
			// The captured references are null until the first render, which is why Show checks
			// them for null.
			content.AddComponentReferenceCapture(15, reference => _linkTypeListControl = (LinkTypeListControl)reference);
			content.CloseComponent();
			content.CloseElement();

			content.AddMarkupContent(16, "\n\t\t");

			content.OpenElement(17, "div");
			content.AddAttribute(18, "class");
			content.OpenComponent<LinkEditControl>(19);
			content.AddComponentParameter(20, "LinkIds", _selectedLinkIds);
			content.AddComponentParameter(21, "DisableLinkTypesControls", true);
			content.AddComponentReferenceCapture(22, reference => _linkEditControl = (LinkEditControl)reference);
			content.CloseComponent();
			content.CloseElement();

			content.CloseElement();
		}));
		builder.AddComponentReferenceCapture(23, reference => _baseDialog = (BaseDialog)reference);
		builder.CloseComponent();
	}

	/// <summary>
	/// A non-empty id replaces the whole selection, while null or Guid.Empty keeps whatever was
	/// selected before, so reopening the dialog can restore the earlier selection.
	/// </summary>
	public void Show(Guid? initialSelectedLinkId)
	{
		_baseDialog.Show();
		if (_selectedLinkIds == null)
		{
			_selectedLinkIds = [];
		}
		if (initialSelectedLinkId != null && initialSelectedLinkId != Guid.Empty)
		{
			_selectedLinkIds.Clear();
			_selectedLinkIds.Add(initialSelectedLinkId.Value);
		}

		_linkTypeListControl?.SetLinkIds(_selectedLinkIds);
		if (_linkEditControl != null)
		{
			// Show is synchronous, so this task is not awaited, and any failure goes to
			// EnableExceptionLogging.
			_linkEditControl.SetLinkIdsAsync(_selectedLinkIds).EnableExceptionLogging();
		}

		StateHasChanged();
	}


	private async Task HandleLinkTypeClickedAsync(LinkControl.LinkClickedEventArgs args)
	{
		var (linkId, mouseEventArgs) = (args.LinkId, args.MouseEventArgs);
		// With selection {A}, clicking A changes nothing, so the last selected type can't be
		// deselected. Clicking B gives {B}, and Ctrl-clicking B gives {A, B}. In {A, B},
		// Ctrl-clicking A leaves {B}. An empty set just takes the clicked id, whatever keys are
		// held.
		switch (_selectedLinkIds.Count)
		{
			case 0:
				_selectedLinkIds.Add(linkId);
				break;
			case 1 when _selectedLinkIds.First() == linkId:
				break;
			default:
				{
					if (mouseEventArgs.CtrlKey)
					{
						if (!_selectedLinkIds.Contains(linkId))
						{
							_selectedLinkIds.Add(linkId);
						}
						else
						{
							_selectedLinkIds.Remove(linkId);
						}
					}
					else
					{
						_selectedLinkIds.Clear();
						_selectedLinkIds.Add(linkId);
					}
					break;
				}
		}

		_linkTypeListControl.SetLinkIds(_selectedLinkIds);
		await _linkEditControl.SetLinkIdsAsync(_selectedLinkIds);

		// InvokeAsync runs the re-render on the component's dispatcher after the awaited update.
		await InvokeAsync(StateHasChanged);
	}
}
