/*
 * Renders a square brain thumbnail into a caller-supplied stream. It reads the brain settings,
 * looks for a "brainIcon.png" attachment and falls back to "wallpaper.png", and copies the chosen
 * blob to a temp file. It then builds a stage and a BrainThumbnailStageController over it and
 * wraps both in an offscreen renderer. RelayoutAsync has to run before RenderToStreamAsync,
 * because it sets the wallpaper and name layout that the renderer draws. The temp file is deleted
 * only after rendering.
 */
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.OffscreenStage;
using WelreLio.Graphics;
using WelreLio.OffscreenStage;
using WelreLio.Sys.Logging;

namespace WelreLio.Core.OffscreenStage;

public class BrainThumbnailGenerator
{
	private readonly BrainLogic brainLogic;
	private readonly ICoreBlobStore blobStore;
	private readonly IGraphicsManager graphicsManager;
	private readonly CoreFilePathResolver coreFilePathResolver;
	private readonly BackendPlatformInfo _backendPlatformInfo;
	/// <summary>
	/// Used as both width and height: 256 when IsVulcan is set, otherwise 512.
	/// </summary>
	public int ThumbnailSize => _backendPlatformInfo.IsVulcan ? 256 : 512;

	private static readonly ILogger logger = LogManager.GetLogger(typeof(BrainThumbnailGenerator).FullName!);

	/// <summary>
	/// Static, so it is shared by every instance; it serves only to number the debug log lines.
	/// </summary>
	private static int counter = 0;

	public BrainThumbnailGenerator(BrainLogic brainLogic, ICoreBlobStore blobStore, IGraphicsManager graphicsManager, CoreFilePathResolver coreFilePathResolver, BackendPlatformInfo backendPlatformInfo)
	{
		this.brainLogic = brainLogic;
		this.blobStore = blobStore;
		this.graphicsManager = graphicsManager;
		this.coreFilePathResolver = coreFilePathResolver;
		this._backendPlatformInfo = backendPlatformInfo;
	}

	public async Task GenerateBrainThumbnailAsync(AccessContext accessContext, Stream outputStream, bool useWebp = false)
	{
		counter++;
		logger.Debug($"GBT #{counter}");
		var brainSettings = (await brainLogic.GetBrainSettingsAsync(accessContext)).BrainSettings;
		var blankBrainInfo = Model.Transient.BrainInfo.FromSettings(accessContext.BrainId, brainSettings);
		// When no BrainInfo can be built from the settings, the method returns without writing
		// anything to outputStream.
		if (blankBrainInfo == null) return;
		
		Attachment? imageAttachment;

		var attachmentsResponse = await brainLogic.GetAttachmentsByNameAsync(accessContext, accessContext.BrainId, Attachment.EntityType.Brain, "brainIcon.png");
		imageAttachment = attachmentsResponse.Data.Attachments.FirstOrDefault();
		// The icon is used only if it exists, is at most 20,000,000 bytes and the blob store
		// reports it present. isBrainIcon later tells the controller to draw nothing over the
		// image.
		var isBrainIcon = imageAttachment != null && imageAttachment.DataLength <= 20000000 && blobStore.AttachmentExists(accessContext, imageAttachment);
		if (!isBrainIcon)
		{
			attachmentsResponse = await brainLogic.GetAttachmentsByNameAsync(accessContext, accessContext.BrainId, Attachment.EntityType.Brain, "wallpaper.png");
			imageAttachment = attachmentsResponse.Data.Attachments.FirstOrDefault();
			// The wallpaper fallback gets the same size cap; its presence is only tested when
			// ReadAttachmentAsync reports BlobExists.
			if (imageAttachment != null && imageAttachment.DataLength > 20000000) imageAttachment = null;
		}
		// An empty path means "no image": the controller checks it with IsNullOrEmpty and the
		// cleanup at the end compares it with "".
		var tempImageFilePath = "";
		try
		{
			if (imageAttachment != null)
			{
				var blobResponse = await blobStore.ReadAttachmentAsync(accessContext, imageAttachment);
				if (blobResponse.BlobExists)
				{
					tempImageFilePath = coreFilePathResolver.GetTempFilePath();
					await using (var blobStream = blobResponse.Stream)
						await using (var outputFileStream = File.OpenWrite(tempImageFilePath))
							await blobResponse.Stream.CopyToAsync(outputFileStream);
				}
			}
		}
		catch (Exception ex)
		{
			logger.Error($"Exception loading image for brain ({imageAttachment.Location}) : {ex}");
			// Resetting the path makes the thumbnail render with no wallpaper instead of failing.
			tempImageFilePath = "";
		}

		var stage = graphicsManager.CreateStage();
		// The controller reads the image by path during RelayoutAsync, so the temp file must
		// outlive that call.
		var stageController = new BrainThumbnailStageController(brainSettings, isBrainIcon, tempImageFilePath, stage);

		var offscreenStageRenderer = graphicsManager.CreateOffscreenStageRenderer(stageController, ThumbnailSize, ThumbnailSize);

		await stageController.RelayoutAsync();

		await offscreenStageRenderer.RenderToStreamAsync(outputStream, useWebp);
		if (tempImageFilePath != "" && File.Exists(tempImageFilePath)) File.Delete(tempImageFilePath);
	}
}
