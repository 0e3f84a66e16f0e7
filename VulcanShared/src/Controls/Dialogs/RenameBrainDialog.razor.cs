using Microsoft.AspNetCore.Components;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Sys;
using Venus.Controls.Dialogs;
using VulcanShared.Model;

namespace VulcanShared.Controls.Dialogs;
public partial class RenameBrainDialog
{
	private SimpleTextInputDialog _baseDialog;

	/// <summary>
	/// Welrelio context is opened and initialised even when the name is empty, and the dialog hides
	/// only after the context is disposed; an empty or null name leaves the stored name unchanged.
	/// </summary>
	private async Task RenameBrainAsync(string newName)
	{
		using (var brainContext = DependencyResolver.Resolve<BrainContext>())
		{
			await brainContext.InitAsync(ClientInfo.ClientId, ActionBrain,
				VulcanConfiguration.PastedNotesImagesDirectory, false);
			if (!string.IsNullOrEmpty(newName))
			{
				await brainContext.SetBrainNameAsync(newName);
			}
		}

		_baseDialog.Hide();
	}

	#region Public API

	[Parameter]
	public ExtendedBrainInfo ActionBrain { get; set; } = null;

	[Parameter]
	public Action OnSubmit { get; set; } = null;

	/// <summary>
	/// Falls back to an empty string so the prefilled input never receives null before ActionBrain
	/// is set.
	/// </summary>
	public string ActionBrainName
	{
		get
		{
			if(ActionBrain == null)
			{
				return "";
			}
			return ActionBrain.Name;
		}
	}

	public void Show()
	{
		_baseDialog.Show();
	}
	#endregion

	#region DI

	[Inject]
	private VulcanConfiguration VulcanConfiguration { get; set; }

	[Inject]
	private NavigationManager NavigationManager { get; set; }

	[Inject]
	private IDependencyResolver DependencyResolver { get; set; }

	[Inject]
	private ILocalizer Localizer { get; set; }

	[Inject]
	private BrainProvider BrainProvider { get; set; }

	[Inject]
	private VulcanClientInfo ClientInfo { get; set; }

	#endregion
}
