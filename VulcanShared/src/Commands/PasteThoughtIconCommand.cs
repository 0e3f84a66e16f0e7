/*
 * Replaces the action thought's icon with the image on the clipboard. CanExecuteAsync requires
 * visibility (action thought present and IsDekuDesktop), an image on the clipboard, and a
 * writeable thought of kind Normal, Type or Tag. ExecuteAsync fetches the image bytes through the
 * IDekuBridge service and uploads them with SetThoughtIconAsync. It then evicts the old icon from
 * ImageRequestManager's cache and from HeroImageHelper. Both clipboard helpers resolve IDekuBridge
 * from the service provider on each call, and they log and turn a missing service or an exception
 * into false or null.
 */
using Venus;
using VulcanShared.Pages;
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Sys.Logging;
using VulcanShared.Services;
using VulcanShared.Model;
using VulcanShared.Helpers;

namespace VulcanShared.Commands
{
	/// <summary>
	/// Paste Thought Icon command - pastes clipboard image as the active thought's icon
	/// </summary>
	public class PasteThoughtIconCommand : VulcanCommandBaseFullyAsync
	{
		private static readonly ILogger Logger = LogManager.GetLogger("VulcanShared.Commands.Thought.PasteThoughtIconCommand");
		
		static PasteThoughtIconCommand() {
			CommandBase.Ids[typeof(PasteThoughtIconCommand)] = "Thought.PasteThoughtIcon";
		}

		public PasteThoughtIconCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
		{
		}

		public override async Task<bool> IsVisibleAsync()
		{
			return IsThoughtAvailable && IsDekuDesktop;
		}

		public override async Task<bool> CanExecuteAsync()
		{
			bool isVisible = await IsVisibleAsync();
			// Both awaits run before the combined check, so the clipboard is queried even when the
			// command is not visible.
			bool hasClipboardImage = await HasImageInClipboardAsync();
			bool canExecute = isVisible && hasClipboardImage && IsActionThoughtWriteable;
			if (canExecute)
			{
				var kind = Thought.Kind;
				// Any other thought kind leaves the command disabled, even when an image is on the
				// clipboard.
				canExecute = kind == WelreLio.Core.Model.ThoughtKind.Normal || 
				             kind == WelreLio.Core.Model.ThoughtKind.Type ||
				             kind == WelreLio.Core.Model.ThoughtKind.Tag;
			}
			
			return canExecute;
		}

		protected override async Task ExecuteAsync()
		{
			try
			{
				byte[]? clipboardImageData = await GetClipboardImageAsync();

				// A null result means there is no image or the bridge failed, which
				// GetClipboardImageAsync has already logged; the command then ends without
				// changes.
				if (clipboardImageData != null)
				{
					// The stream is disposed when this block exits, after SetThoughtIconAsync has
					// been awaited.
					using var imageStream = new MemoryStream(clipboardImageData);
					
					// Set the clipboard image as the thought's icon
					await BrainContext.SetThoughtIconAsync(Thought.Id, imageStream);
					
					// Invalidate image cache so new icon loads immediately
					var imageRequestManager = InteractionManager.ServiceProvider.GetService<ImageRequestManager>();
					if (imageRequestManager == null)
					{
						Logger.Error(LogMessage.Create("Failed to get IDekuBridge service"));	
						return;
					}
					// Eviction runs only after the upload completes. It is keyed by client ID, the
					// thought's icon request and the brain's visibility.
					imageRequestManager.RemoveFromCache(InteractionManager.ClientInfo.ClientId, Thought.IconImageRequest, BrainContext.Brain.BrainVisibility);
					HeroImageHelper.InvalidateForSource(BrainContext.Brain.Id, Thought.Id);
				}
			}
			catch (Exception ex)
			{
				// Exceptions from the upload or the cache eviction are logged and not rethrown.
				Logger.Error(LogMessage.Create($"Failed to paste clipboard image as thought icon: {ex.Message}"));
			}
		}

		private async Task<bool> HasImageInClipboardAsync()
		{
			try
			{

				IDekuBridge? dekuBridge = InteractionManager.ServiceProvider.GetService<IDekuBridge>();
				if (dekuBridge == null)
				{
					Logger.Error(LogMessage.Create("Failed to get IDekuBridge service"));
					return false;
				}
				return await dekuBridge.HasImageInClipboardAsync();
			}
			catch (Exception ex)
			{
				Logger.Error(LogMessage.Create($"Failed to check clipboard for image: {ex.Message}"));
				return false;
			}
		}

		private async Task<byte[]?> GetClipboardImageAsync()
		{
			try
			{
				IDekuBridge? dekuBridge = InteractionManager.ServiceProvider.GetService<IDekuBridge>();
				if (dekuBridge == null)
				{
					Logger.Error(LogMessage.Create("Failed to get IDekuBridge service"));
					return null;
				}

				return await dekuBridge.GetClipboardImageAsync();
			}
			catch (Exception ex)
			{
				Logger.Error(LogMessage.Create($"Failed to get clipboard image: {ex.Message}"));
				return null;
			}
		}
	}
}
