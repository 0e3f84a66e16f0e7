// :set tabstop=4 : shiftwidth=4 : expandtab :

using Microsoft.AspNetCore.Components;

using WelreLio.Cloud.Core.Model;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using Models = WelreLio.Cloud.Core.Model;
using Microsoft.JSInterop;
using WelreLio.Core;
using VulcanShared.Controls;
using WelreLio.Sys;

namespace VulcanShared.Controls.Dialogs
{
	/// <summary>
	/// Holds one note entry plus the id of the note before it. The ids default to Guid.Empty and
	/// the text defaults to null until they are assigned.
	/// </summary>
	public class NoteHistory
	{
		public Guid NoteId { get; set; } = Guid.Empty;
		public Guid PreviousNoteId { get; set; } = Guid.Empty;
		public string? NoteText { get; set; } = null;
	}

	/// <summary>
	/// Dialog for viewing and editing notes attached to thoughts.
	/// </summary>
	public partial class NotesDialog
	{
		/// <summary>
		/// Blazor assigns this on component creation because of the Inject attribute; default! only
		/// quiets the nullable warning until then.
		/// </summary>
		[Inject]
		protected ILocalizer loc { get; set; } = default!;
		
		[Inject]
		protected IJSRuntime jsRuntime { get; set; } = default!;
		
		/// <summary>
		/// Returns true unconditionally, so this dialog adds no gate of its own.
		/// </summary>
		public bool CanExecute()
		{
			return true;
		}
	}
}
