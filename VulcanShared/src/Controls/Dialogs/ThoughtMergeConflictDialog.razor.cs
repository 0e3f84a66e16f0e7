/*
 * Asks the user to choose one master thought when merging thoughts whose type, icon or colors
 * conflict. Show resets the selection, builds a localized message naming the conflicting attribute
 * kinds, and opens the base dialog. Picking a thought from the menu reloads it, puts its name on
 * the button and enables submit. Submitting hides the dialog and awaits the OnSubmitButtonClicked
 * callback. ThoughtsWithConflictAttributes must be set before Show.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using WelreLio.Client;
using WelreLio.Core.Model;
using Venus.Controls;
using Venus.Controls.Dialogs;

namespace VulcanShared.Controls.Dialogs;

public partial class ThoughtMergeConflictDialog
{
	private Venus.Controls.Dialogs.BaseDialog _baseDialog;
	private MenuControl _thoughtMenuControl;
	private ThoughtListMenu _thoughtListMenuControl; // Thought list in the menu
	public string _message;

	[CascadingParameter]
	public IInteractionContext InteractionContext { get; set; }

	[Parameter]
	public Func<Task> OnSubmitButtonClicked { get; set; }

	public List<Thought> ThoughtsWithConflictAttributes { get; set; }

	public Thought MasterThought { get; set; }

	private BrainContext BrainContext => InteractionContext.BrainContext;

	private string ButtonText { get; set; }

	/// <summary>
	/// Stays disabled until SetMasterThought runs, since Reset clears the choice on every Show.
	/// </summary>
	private bool IsSubmitDisabled => MasterThought == null;


	private void Reset()
	{
		MasterThought = null;
		ButtonText = Localizer["ThoughtMergeConflictDialog.SelectThought"]; 
	}
	

	private void Setup()
	{
		// reset any dialog parameters
		Reset();
		
		List<string> items = [];
		string typeItem = Localizer["ThoughtMergeConflictDialog.Type"];
		string iconItem = Localizer["ThoughtMergeConflictDialog.Icon"];
		string colorItem = Localizer["ThoughtMergeConflictDialog.Color"];

		// Each attribute kind is listed once, however many thoughts share it.
		if (ThoughtsWithConflictAttributes.Any(c => c.TypeId != null))
		{
			items.Add(typeItem);
		}

		if (ThoughtsWithConflictAttributes.Any(c => c.ThoughtIconInfo.ThoughtIconType == ThoughtIconType.IconAttachment))
		{
			items.Add(iconItem);
		}

		if (ThoughtsWithConflictAttributes.Any(c => c.BackgroundColorInt != null || c.ForegroundColorInt != null))
		{
			items.Add(colorItem);
		}
		
		// For items A, B, C the join gives "A, B, C" and the last separator becomes " and ",
		// giving "A, B and C". One item is left as it is, and no items give an empty list.
		string list = string.Join(", ", items);
		if (items.Count > 1)
		{
			int andPosition = list.LastIndexOf(", ");
			if (andPosition != -1)
				list = list.Remove(andPosition, 2).Insert(andPosition, " and ");
		}

		_message = Localizer.Format("ThoughtMergeConflictDialog.Message", list);
		
		InvokeAsync(StateHasChanged);
	}


	private async Task SetMasterThought(Guid thoughtId)
	{
		// Load the clicked thought again to get the name in the correct language selection
		MasterThought = (await BrainContext.GetThoughtAsync(thoughtId, false)).Thought;
		// Replaces the select prompt with the chosen thought's name.
		ButtonText = MasterThought.CleanedUpName;
		_thoughtMenuControl.HideMenu();
		await InvokeAsync(StateHasChanged);
	}

	
	private async Task<bool> SubmitAsync()
	{
		// The dialog closes before the merge callback is awaited.
		_baseDialog.Hide();
		
		// Invoke OnSubmitButtonClicked to perform merge
		if (OnSubmitButtonClicked != null)
		{
			await OnSubmitButtonClicked();
		}
		
		return false;
	}

	
	/// <summary>
	/// Set up the dialog and show it
	/// </summary>
	public void Show()
	{
		Setup();
		_baseDialog.Show();
	}
}
