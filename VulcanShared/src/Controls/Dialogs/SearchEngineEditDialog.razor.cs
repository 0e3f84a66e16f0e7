/*
 * Edits a working copy of the search engine list: Show copies the parameter, add, remove and reset
 * change only the copy, and Save passes entries with both name and URL filled to OnSave.
 */
using Microsoft.AspNetCore.Components;
using WelreLio.Client;
using WelreLio.Sys;
using Venus.Controls.Dialogs;

namespace VulcanShared.Controls.Dialogs;
public partial class SearchEngineEditDialog
{
	private BaseDialog _baseDialog;
	private List<SearchEngineInfo> _editableEngines = new();

	#region DI

	[Inject]
	private ILocalizer Localizer { get; set; }

	#endregion

	#region Public API

	[Parameter]
	public List<SearchEngineInfo> SearchEngines { get; set; } = new();

	[Parameter]
	public EventCallback<List<SearchEngineInfo>> OnSave { get; set; }

	public void Show()
	{
		// Clone the engines for editing so changes don't affect the original
		_editableEngines = SearchEngines.Select(e => new SearchEngineInfo(e.Name, e.Url)).ToList();
		_baseDialog?.Show();
		StateHasChanged();
	}

	private void Hide()
	{
		_baseDialog?.Hide();
	}
	#endregion
	#region UI Methodes

	private async Task<bool> SaveAsync()
	{
		// Remove empty entries
		var validEngines = _editableEngines
			.Where(e => !string.IsNullOrWhiteSpace(e.Name) && !string.IsNullOrWhiteSpace(e.Url))
			.ToList();

		// If every entry is blank, OnSave is not invoked, so the caller's list is not replaced by
		// an empty one.
		if(validEngines.Any())
		{
			await OnSave.InvokeAsync(validEngines);
		}

		return false; // Don't close dialog automatically
	}

	private void AddNewEngine()
	{
		// The new row has an empty name, so Save drops it until the user names it.
		_editableEngines.Add(new SearchEngineInfo("", "https://example.com/search?q=TARGETSTRING"));
		StateHasChanged();
	}

	private void RemoveEngine(SearchEngineInfo engine)
	{
		_editableEngines.Remove(engine);
		StateHasChanged();
	}

	private void ResetToDefaults()
	{
		// Builds new instances from the defaults, so edits go to them rather than the
		// DEFAULT_ENGINES entries.
		_editableEngines = SearchEngineInfo.DEFAULT_ENGINES.Select(e => new SearchEngineInfo(e.Name, e.Url)).ToList();
		StateHasChanged();
	}
	#endregion
}
