// :set tabstop=4 : shiftwidth=4 : expandtab :

using Microsoft.AspNetCore.Components;
using Venus;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus.Controls.Dialogs;
using VulcanShared.Pages;
using Services = Venus.Models.Services;
using WelreLio.Cloud.Core.Model;
using VulcanShared.Controls;
using VulcanShared.Controls.PropertiesDisplay;
using WelreLio.Search;
using WelreLio.Cloud.Core;
using WelreLio.Client;
using System.Text;
using Microsoft.JSInterop;

namespace VulcanShared.Controls.Dialogs
{
	/// <summary>
	/// Result of ShowWarnings: whether to warn, the names of the completed thoughts involved, and
	/// the composed message, which stays null when ShowWarning is false.
	/// </summary>
	public class WarningInfo
	{
		public bool ShowWarning { get; set; }
		/// <summary>
		/// Starts as an empty list so the message aggregation can enumerate it without a null
		/// check.
		/// </summary>
		public List<string> CompletedThoughts { get; set; } = new();
		public string? WarningMessage { get; set; }
	}

	/// <summary>
	/// Dialog for editing multiple properties of a thought at once.
	/// </summary>
	public partial class PropertiesDialog
	{
		/// <summary>
		/// Blazor assigns this on component creation because of the Inject attribute; default! only
		/// quiets the nullable warning.
		/// </summary>
		[Inject]
		protected ILocalizer loc { get; set; } = default!;
		
		[Inject]
		protected IJSRuntime jsRuntime { get; set; } = default!;
		
		// References to current property workspaces
		private List<PropertyTargetWorkspace> CurrentWorkspaces = new();
		private Services.Models.Brain? LastBrain;
		
		private Guid? LastSelectedThoughtId;

		private bool PendingBrainChange;

		public bool CanExecute()
		{
			return true;
		}

		public WarningInfo ShowWarnings()
		{
			WarningInfo result = new WarningInfo();
					
			// Builds the message from the localized "Properties.IncludesCompletedThoughts" text,
			// then appends a space and each name in double quotes. For names A and B, this gives
			// that text followed by "A" "B", in list order.
			if (result.ShowWarning)
				result.WarningMessage = result.CompletedThoughts.Aggregate(new StringBuilder(loc["Properties.IncludesCompletedThoughts"]), (sb, t) => sb.Append(" \"").Append(t).Append('\"')).ToString();

			return result;
		}
	}
}
