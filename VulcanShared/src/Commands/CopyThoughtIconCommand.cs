/*
 * Copies the current thought's icon image to the clipboard on Deku desktop by turning its image
 * request into a file path and passing that path to the clipboard service. Visibility and
 * CanExecute share one check: the thought must be available, must get an icon, and its request
 * type must be Internal, Thought or Attachment, the same three types that ResolveIconPath maps to
 * a path. A missing path, a false result from the clipboard and any exception are logged rather
 * than shown.
 */
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Client;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Commands;

public class CopyThoughtIconCommand(VulcanInteractionManager interactionManager) : VulcanCommandBaseFullyAsync(interactionManager)
{
    static CopyThoughtIconCommand()
    {
        Ids[typeof(CopyThoughtIconCommand)] = "Thought.CopyThoughtIcon";
    }

    private static readonly ILogger Logger = LogManager.GetLogger("VulcanShared.Commands.Thought.CopyThoughtIconCommand");

    public override Task<bool> IsVisibleAsync()
    {
        if (!InteractionManager.BackendPlatformInfo.IsDekuDesktop
            || !IsThoughtAvailable
            || !Thought.WillHaveIcon())
        {
            return Task.FromResult(false);
        }

        return Task.FromResult(Thought.IconImageRequest.RequestType is ImageRequestType.Internal
            or ImageRequestType.Thought or ImageRequestType.Attachment);
    }

    public override Task<bool> CanExecuteAsync() => IsVisibleAsync();

    protected override async Task ExecuteAsync()
    {
        try
        {
            var path = ResolveIconPath();
            // A null or empty path, for example an attachment icon without a source id, ends the
            // command with a warning.
            if (string.IsNullOrEmpty(path))
            {
                Logger.Warn(LogMessage.Create("Could not resolve icon path for thought"));
                return;
            }

            var success = await InteractionManager.ServiceProvider.GetRequiredService<IClipboardService>().SetImageFromFileAsync(path);
            if (!success)
            {
                Logger.Warn(LogMessage.Create("Failed to copy image to clipboard from path: " + path));
            }
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create("Failed to copy thought icon to clipboard: " + ex.Message));
        }
    }

    private string? ResolveIconPath()
    {
        var factory = InteractionManager.ServiceProvider.GetService<IBrainFilePathResolverFactory>();
        // GetService returns null when no factory is registered, and the null-conditional call
        // then leaves resolver null.
        BrainFilePathResolver? resolver = factory?.CreateWithAccessContext(BrainContext.Brain.AccessContext);
        if (resolver is null)
        {
            return null;
        }

        var icon = Thought.IconImageRequest;
        switch (icon.RequestType)
        {
            case ImageRequestType.Thought:
                {
                    // With an empty SourceId, the path falls back to this thought's own id.
                    var thoughtId = icon.SourceId != Guid.Empty ? icon.SourceId : Thought.Id;
                    return resolver.ResolveThoughtIconFilePath(thoughtId);
                }

            case ImageRequestType.Attachment:
                // Both the relative path and the source id are needed to locate the attachment
                // file; if either is missing, no path is returned.
                if (!string.IsNullOrEmpty(icon.Path) && icon.SourceId != Guid.Empty)
                {
                    return resolver.ResolveFullAttachmentLocation(icon.SourceId, AttachmentType.BrainResourceForCurrentPlatform, icon.Path);
                }
                return null;

            case ImageRequestType.Internal:
                return icon.Path;

            default:
                return null;
        }
    }
}
