/*
 * Two commands move or copy one selected attachment between a brain and the local file system on a
 * Deku desktop client. Both classify the attachment by type the same way: internal or external
 * files and directories go out of the brain into a folder the user picks, while path links and
 * objects go into the brain. That classification drives the menu label, the visibility and
 * enabling checks, and which DesktopBrainContext method ExecuteAsync calls; the classes differ
 * only in ids, log text and the InOutBrainOperation value passed.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Venus;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Commands;

/// <summary>
/// Command for moving attachments in or out of brain
/// </summary>
public class MoveAttachmentInOutBrainCommand : AttachmentCommandBaseFullyAsync
{
    private static readonly ILogger Logger = LogManager.GetLogger("VulcanShared.Commands.Attachment.MoveAttachmentInOutBrainCommand");

    static MoveAttachmentInOutBrainCommand()
    {
        CommandBase.Ids[typeof(MoveAttachmentInOutBrainCommand)] = "Attachment.MoveAttachmentInOutBrain";
    }

    public MoveAttachmentInOutBrainCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    /// <summary>
    /// Builds the label key from two flags. Example: InternalDirectory gives isOut true and isFile
    /// false, so the key is Commands.Attachment.MoveFolderOutOfBrain; PathLink gives isOut false
    /// and isFile true, so MoveFileIntoBrain; Object sets neither, so MoveFolderIntoBrain. With no
    /// attachment the generic MoveFileInOutBrain key is returned.
    /// </summary>
    public override string LocalizationId
    {
        get
        {
            if (Attachment == null)
            {
                return "Commands.Attachment.MoveFileInOutBrain";
            }

            // These four types are the same ones ExecuteAsync sends out of the brain, so the
            // label's direction matches the action taken.
            bool isOut = Attachment.Type == AttachmentType.InternalFile ||
                         Attachment.Type == AttachmentType.ExternalFile ||
                         Attachment.Type == AttachmentType.InternalDirectory ||
                         Attachment.Type == AttachmentType.ExternalDirectory;

            bool isFile = Attachment.Type == AttachmentType.InternalFile ||
                          Attachment.Type == AttachmentType.ExternalFile ||
                          Attachment.Type == AttachmentType.PathLink;

            string direction = isOut ? "OutOfBrain" : "IntoBrain";
            string wording = isFile ? "File" : "Folder";

            return $"Commands.Attachment.Move{wording}{direction}";
        }
    }

    /// <summary>
    /// A fixed key, independent of the selection, unlike the type-dependent LocalizationId above.
    /// </summary>
    public override string LocalizationIdForKeyboardMap =>
        "Commands.Attachment.MoveAttachmentInOutBrain";

    /// <summary>
    /// Shown only on a Deku desktop backend, outside a BrainBox item, for a non-note attachment of
    /// one of the six handled types; notes and any other type hide the command.
    /// </summary>
    public override Task<bool> IsVisibleAsync()
    {
        return Task.FromResult(InteractionManager.BackendPlatformInfo.IsDekuDesktop && 
                              !IsBrainBoxItem &&
                              Attachment is not null && 
                              !Attachment.IsNote && 
                              (Attachment.Type == AttachmentType.InternalFile || 
                               Attachment.Type == AttachmentType.PathLink ||
                               Attachment.Type == AttachmentType.InternalDirectory ||
                               Attachment.Type == AttachmentType.ExternalFile ||
                               Attachment.Type == AttachmentType.ExternalDirectory ||
                               Attachment.Type == AttachmentType.Object));
    }

    /// <summary>
    /// Unlike visibility, this does not test for the desktop platform but does require an available
    /// action item; the platform is checked at run time by the DesktopBrainContext test in
    /// ExecuteAsync.
    /// </summary>
    public override Task<bool> CanExecuteAsync()
    {
        return Task.FromResult(Attachment is not null &&
                              IsActionItemAvailable && 
                              !IsBrainBoxItem &&
                              !Attachment.IsNote &&
                              (Attachment.Type == AttachmentType.InternalFile || 
                               Attachment.Type == AttachmentType.PathLink ||
                               Attachment.Type == AttachmentType.InternalDirectory ||
                               Attachment.Type == AttachmentType.ExternalFile ||
                               Attachment.Type == AttachmentType.ExternalDirectory ||
                               Attachment.Type == AttachmentType.Object));
    }

    /// <summary>
    /// Reports the outcome only through the logger; any exception inside the try is caught and
    /// logged rather than rethrown to the caller.
    /// </summary>
    protected override async Task ExecuteAsync()
    {
        try
        {
            // Requires the desktop brain context
            if (BrainContext is not WelreLio.Client.DesktopBrainContext desktopContext)
            {
                Logger.Error(LogMessage.Create("DesktopBrainContext not available - this command requires Deku"));
                return;
            }

            // Determine operation direction based on attachment type
            GenericResponse<string> response;
            
            // Same four types as isOut in LocalizationId; everything else that passed
            // CanExecuteAsync, path links and objects, goes into the brain.
            if (Attachment.Type == AttachmentType.InternalFile || 
                Attachment.Type == AttachmentType.ExternalFile ||
                Attachment.Type == AttachmentType.InternalDirectory ||
                Attachment.Type == AttachmentType.ExternalDirectory)
            {
                // Moving out of brain - need destination folder
                var fileOpener = InteractionManager.ServiceProvider.GetService<IFileOpener>();
                var destinationFolder = await fileOpener!.PickFolderAsync();
                
                // A null or empty result means no folder was chosen, so the command ends with an
                // info log and no transfer.
                if (string.IsNullOrEmpty(destinationFolder))
                {
                    Logger.Info(LogMessage.Create("Move operation cancelled by user"));
                    return;
                }
                
                // Construct full destination path
                var attachmentLocation = Attachment.Location;
                // The attachment's Location is appended to the chosen folder; for example a folder
                // C:\Export and a location Notes\plan.txt give C:\Export\Notes\plan.txt.
                var destinationPath = System.IO.Path.Combine(destinationFolder, attachmentLocation);
                
                // InOutBrainOperation.Move selects moving in the desktop context; the copy command
                // calls this same method with Copy.
                response = await desktopContext.MoveAttachmentOutOfBrainAsync(Attachment, destinationPath, InOutBrainOperation.Move);
            }
            else
            {
                // Moving into brain - no destination needed
                response = await desktopContext.MoveAttachmentIntoBrainAsync(Attachment, InOutBrainOperation.Move);
            }
            
            // All error messages are joined with commas into one log line; on success only the
            // attachment name is logged.
            if (response.HasErrors())
            {
                Logger.Error(LogMessage.Create($"Failed to move attachment {Attachment.Name}: {string.Join(", ", response.Errors)}"));
            }
            else
            {
                Logger.Info(LogMessage.Create($"Successfully moved attachment {Attachment.Name}"));
            }
        }
        catch (System.Exception ex)
        {
            // Catches failures from the picker and from the desktop context alike, logging only
            // the exception message.
            Logger.Error(LogMessage.Create($"Failed to move attachment {Attachment.Name}: {ex.Message}"));
        }
    }
}

/// <summary>
/// Command for copying attachments in or out of brain
/// </summary>
public class CopyAttachmentInOutBrainCommand : AttachmentCommandBaseFullyAsync
{
    private static readonly ILogger Logger = LogManager.GetLogger("VulcanShared.Commands.Attachment.CopyAttachmentInOutBrainCommand");

    static CopyAttachmentInOutBrainCommand()
    {
        CommandBase.Ids[typeof(CopyAttachmentInOutBrainCommand)] = "Attachment.CopyAttachmentInOutBrain";
    }

    public CopyAttachmentInOutBrainCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    /// <summary>
    /// Same classification as the move command's label, with the Copy prefix; for example
    /// ExternalFile yields Commands.Attachment.CopyFileOutOfBrain.
    /// </summary>
    public override string LocalizationId
    {
        get
        {
            if (Attachment == null)
            {
                return "Commands.Attachment.CopyFileInOutBrain";
            }

            bool isOut = Attachment.Type == AttachmentType.InternalFile ||
                         Attachment.Type == AttachmentType.ExternalFile ||
                         Attachment.Type == AttachmentType.InternalDirectory ||
                         Attachment.Type == AttachmentType.ExternalDirectory;

            bool isFile = Attachment.Type == AttachmentType.InternalFile ||
                          Attachment.Type == AttachmentType.ExternalFile ||
                          Attachment.Type == AttachmentType.PathLink;

            string direction = isOut ? "OutOfBrain" : "IntoBrain";
            string wording = isFile ? "File" : "Folder";

            return $"Commands.Attachment.Copy{wording}{direction}";
        }
    }

    public override string LocalizationIdForKeyboardMap =>
        "Commands.Attachment.CopyAttachmentInOutBrain";

    public override Task<bool> IsVisibleAsync()
    {
        return Task.FromResult(InteractionManager.BackendPlatformInfo.IsDekuDesktop && 
                              !IsBrainBoxItem &&
                              Attachment is not null && 
                              !Attachment.IsNote && 
                              (Attachment.Type == AttachmentType.InternalFile || 
                               Attachment.Type == AttachmentType.PathLink ||
                               Attachment.Type == AttachmentType.InternalDirectory ||
                               Attachment.Type == AttachmentType.ExternalFile ||
                               Attachment.Type == AttachmentType.ExternalDirectory ||
                               Attachment.Type == AttachmentType.Object));
    }

    /// <summary>
    /// Mirrors the move command: no platform test here, since the DesktopBrainContext check in
    /// ExecuteAsync covers it.
    /// </summary>
    public override Task<bool> CanExecuteAsync()
    {
        return Task.FromResult(Attachment is not null &&
                              IsActionItemAvailable && 
                              !IsBrainBoxItem &&
                              !Attachment.IsNote &&
                              (Attachment.Type == AttachmentType.InternalFile || 
                               Attachment.Type == AttachmentType.PathLink ||
                               Attachment.Type == AttachmentType.InternalDirectory ||
                               Attachment.Type == AttachmentType.ExternalFile ||
                               Attachment.Type == AttachmentType.ExternalDirectory ||
                               Attachment.Type == AttachmentType.Object));
    }

    /// <summary>
    /// Same flow as the move command: check for the desktop context, branch on attachment type, log
    /// the response, and catch any exception instead of rethrowing it.
    /// </summary>
    protected override async Task ExecuteAsync()
    {
        try
        {
            // Requires the desktop brain context
            if (BrainContext is not WelreLio.Client.DesktopBrainContext desktopContext)
            {
                Logger.Error(LogMessage.Create("DesktopBrainContext not available - this command requires Deku"));
                return;
            }

            // Determine operation direction based on attachment type
            GenericResponse<string> response;
            
            if (Attachment.Type == AttachmentType.InternalFile || 
                Attachment.Type == AttachmentType.ExternalFile ||
                Attachment.Type == AttachmentType.InternalDirectory ||
                Attachment.Type == AttachmentType.ExternalDirectory)
            {
                // Copying out of brain - need destination folder
                var fileOpener = InteractionManager.ServiceProvider.GetService<IFileOpener>();
                var destinationFolder = await fileOpener!.PickFolderAsync();
                
                // Null or empty means the picker returned no folder, so nothing is copied.
                if (string.IsNullOrEmpty(destinationFolder))
                {
                    Logger.Info(LogMessage.Create("Copy operation cancelled by user"));
                    return;
                }
                
                // Construct full destination path
                var attachmentLocation = Attachment.Location;
                var destinationPath = System.IO.Path.Combine(destinationFolder, attachmentLocation);
                
                // Copying out uses the same MoveAttachmentOutOfBrainAsync call as moving; only
                // InOutBrainOperation.Copy distinguishes the two.
                response = await desktopContext.MoveAttachmentOutOfBrainAsync(Attachment, destinationPath, InOutBrainOperation.Copy);
            }
            else
            {
                // Copying into brain - no destination needed
                response = await desktopContext.MoveAttachmentIntoBrainAsync(Attachment, InOutBrainOperation.Copy);
            }
            
            // The outcome is written only to the log, with multiple errors joined by commas.
            if (response.HasErrors())
            {
                Logger.Error(LogMessage.Create($"Failed to copy attachment {Attachment.Name}: {string.Join(", ", response.Errors)}"));
            }
            else
            {
                Logger.Info(LogMessage.Create($"Successfully copied attachment {Attachment.Name}"));
            }
        }
        catch (System.Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to copy attachment {Attachment.Name}: {ex.Message}"));
        }
    }
}
