/*
 * Copies the background and foreground colors of a thought on the clipboard onto one or more
 * target thoughts. Visibility and executability both need a target (the action thought or a
 * selection), IsDekuDesktop, and clipboard data in the ThoughtTransferTypeId format, which is
 * checked through ClipboardContainsThoughtsAsync. ExecuteAsync reads the clipboard bytes,
 * deserializes a ThoughtClipboardBundle, takes the first thought of the first group as the color
 * source, and sends one PasteThoughtColorsAsync call for all target IDs. Failures are logged
 * rather than thrown.
 */
using Venus;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VulcanShared.Commands
{
	/// <summary>
	/// Paste Thought Colors command - Applies thought colors from clipboard to the active thought
	/// </summary>
	public class PasteThoughtColorsCommand : VulcanCommandBaseFullyAsync
	{
		private static readonly ILogger Logger = LogManager.GetLogger("VulcanShared.Commands.Thought.PasteThoughtColorsCommand");
		
		static PasteThoughtColorsCommand() {
			// Registers the command's string ID in the shared CommandBase.Ids map when the type is
			// first used.
			CommandBase.Ids[typeof(PasteThoughtColorsCommand)] = "Thought.PasteThoughtColors";
		}

		public PasteThoughtColorsCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
		{
		}

		public override async Task<bool> IsVisibleAsync()
		{
			bool baseVisible = (IsThoughtAvailable || HasSelectedThoughts) && IsDekuDesktop;
			if (!baseVisible) return false;
			
			bool hasClipboard = await ClipboardContainsThoughtsAsync();
			return hasClipboard;
		}

		public override async Task<bool> CanExecuteAsync()
		{
			bool hasTarget = IsThoughtAvailable || HasSelectedThoughts;
			// The write check depends on the target: with an action thought available, only that
			// thought must be writeable; otherwise the brain as a whole must be.
			bool canWrite = IsThoughtAvailable ? IsActionThoughtWriteable : IsBrainWriteable;
			bool baseCanExecute = hasTarget && IsDekuDesktop && canWrite;
			if (!baseCanExecute) return false;
			
			bool hasClipboard = await ClipboardContainsThoughtsAsync();
			return hasClipboard;
		}

		private async Task<bool> ClipboardContainsThoughtsAsync()
		{
			try
			{
				return await DekuBridge.ClipboardContainsFormatAsync(ThoughtTransferTypeId);
			}
			catch
			{
				// Any exception from the clipboard probe counts as "no thought data", so the
				// command is hidden or disabled instead of failing.
				return false;
			}
		}

		protected override async Task ExecuteAsync()
		{
			try
			{
				// Retrieve the clipboard data from DekuBridge
				byte[]? dekuClipboardData = await DekuBridge.GetClipboardDataAsync(ThoughtTransferTypeId);
				
				if (dekuClipboardData == null)
				{
					Logger.Warn(LogMessage.Create("No thought data found in clipboard"));
					return;
				}
				
				// Deserialize the ThoughtClipboardBundle from the clipboard data
				ThoughtClipboardBundle? clipboardBundle = ThoughtClipboardBundle.DeserializeFromBytes(dekuClipboardData);
				
				// Guards the indexing below: a null bundle, null or empty ThoughtGroups, or an
				// empty first group all end the command here.
				if (clipboardBundle?.ThoughtGroups == null || !clipboardBundle.ThoughtGroups.Any() || !clipboardBundle.ThoughtGroups[0].Any())
				{
					Logger.Warn(LogMessage.Create("Invalid or empty ThoughtClipboardBundle"));
					return;
				}
				
				// Get the first thought from the first group (the thought that was copied with settings)
				var sourceThought = clipboardBundle.ThoughtGroups[0].First();
				
				// Get target thought IDs
				List<Guid> targetThoughtIds;
				// A selection takes priority over the action thought: with three selected
				// thoughts, all three IDs are sent even when an action thought is also available.
				if (HasSelectedThoughts && SelectedThoughts.Count > 0)
				{
					targetThoughtIds = SelectedThoughts.Select(t => t.Id).ToList();
				}
				else if (IsThoughtAvailable)
				{
					targetThoughtIds = new List<Guid> { Thought.Id };
				}
				else
				{
					Logger.Warn(LogMessage.Create("No target thoughts available for pasting colors"));
					return;
				}
				
				// Call the BrainContext method to paste the thought colors
				var response = await BrainContext.PasteThoughtColorsAsync(BrainContext.BrainId, targetThoughtIds, sourceThought.BackgroundColor, sourceThought.ForegroundColor);
				
				// Errors in the response are only logged; no retry follows.
				if (response.HasErrors())
				{
					Logger.Error(LogMessage.Create($"Failed to paste thought colors: {response.Errors}"));
				}
			}
			catch (Exception ex)
			{
				Logger.Error(LogMessage.Create($"Exception pasting thought colors: {ex.Message}"));
			}
		}
	}
}
