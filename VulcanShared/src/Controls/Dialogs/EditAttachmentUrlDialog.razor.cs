/*
 * Edits an attachment's location through a text-input dialog: Show stores the attachment and opens
 * the dialog prefilled with its location, and EditLocationAsync saves the new text through a brain
 * context, alerts on error, clears the stored attachment and closes.
 */
using Microsoft.AspNetCore.Components;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;
using Venus.Controls.Dialogs;
using Vulcan.Model;

namespace VulcanShared.Controls.Dialogs
{
	public partial class EditAttachmentUrlDialog : ComponentBase
	{
		[CascadingParameter]
		public IInteractionContext InteractionContext { get; set; }

		private Attachment _attachment;

		private SimpleTextInputDialog _dialog;

		#region Injected Services

		[Inject]
		private MetaBrainManager MetaBrainManager { get; set; }

		[Inject]
		private VenusSession VenusSession { get; set; }
		
		[Inject]
		private ILocalizer Localizer { get; set; }

		#endregion

		#region Locals

		private static readonly WelreLio.Sys.Logging.ILogger logger = WelreLio.Sys.Logging.LogManager.GetLogger("VulcanShared.Controls.Dialogs.EditAttachmentDialog");

		#endregion

		public void Show(Attachment attachment)
		{
			_attachment = attachment;
			_dialog.Show(_attachment.Location);

			InvokeAsync(StateHasChanged);
		}

		private async Task EditLocationAsync(string newLocation)
		{
			// Use nested brain context if needed
			var context = InteractionContext.BrainContext;
			// For an attachment from another brain, the meta brain context for the current brain's
			// user is used instead.
			if (_attachment.BrainId != InteractionContext.BrainContext.BrainId)
			{
				context = await MetaBrainManager.GetMetaBrainContextAsync(InteractionContext.BrainContext.Brain.UserId);
			}
			
			var response = await context.SetAttachmentLocationAsync(newLocation, _attachment.Type, _attachment.Id);
			// Only the first error is shown; the dialog still closes and the attachment is cleared
			// either way.
			if (response.HasErrors())
			{
				VenusSession.DisplayAlert("Error setting location: " + response.Errors[0]);
			}
			
			_attachment = null;
			_dialog.Hide();
		}
	}
}
