using WelreLio.Core;
using WelreLio.Core.Model;
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Shared base for export commands. Each subclass supplies only the export format, and all of them
/// open the same import/export dialog in export mode.
/// </summary>
public abstract class ExportBrainCommandBase : VulcanCommandBase
{
    protected abstract ExportType GetExportType();

    public ExportBrainCommandBase(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        // No need for Export's on the MetaBrain, the import and export options are hidden anyway
        return IsActionBrainAvailable && !UserMetaBrainHelper.IsUserMetaBrainId(ActionBrain.Id, ActionBrain.UserId);
    }

    public override bool CanExecute()
    {
        // Exporting needs admin rights on welrelio, and welrelio must not be the user's
        // MetaBrain.
        return IsActionBrainAdminable && IsVisible();
    }

    protected override void Execute()
    {
        // The import type is a placeholder here. The final true puts the dialog in export mode, so
        // only GetExportType matters.
        InteractionManager.GeneralBrainDialogs.ShowImportExportDialog(ImportType.BrainArchive, GetExportType(), true);
    }
}

/// <summary>
/// Exports welrelio as a brain file.
/// </summary>
public class ExportBrainCommand : ExportBrainCommandBase
{
    static ExportBrainCommand()
    {
        Ids[typeof(ExportBrainCommand)] = "Brain.ExportBrain";
    }

    public ExportBrainCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override ExportType GetExportType()
    {
        return ExportType.BrainArchive;
    }
}

/// <summary>
/// Exports welrelio as a gzip-compressed brain file.
/// </summary>
public class ExportBrainArchiveCommand : ExportBrainCommandBase
{
    static ExportBrainArchiveCommand()
    {
        Ids[typeof(ExportBrainArchiveCommand)] = "Brain.ExportBrainArchive";
    }

    public ExportBrainArchiveCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override ExportType GetExportType()
    {
        return ExportType.BrainArchive;
    }
}

/// <summary>
/// Exports welrelio as a text outline.
/// </summary>
public class ExportTextOutlineCommand : ExportBrainCommandBase
{
    static ExportTextOutlineCommand()
    {
        Ids[typeof(ExportTextOutlineCommand)] = "Brain.ExportTextOutline";
    }

    public ExportTextOutlineCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override ExportType GetExportType()
    {
        return ExportType.TextOutline;
    }
}

/// <summary>
/// Exports welrelio as text folders.
/// </summary>
public class ExportFoldersCommand : ExportBrainCommandBase
{
    static ExportFoldersCommand()
    {
        Ids[typeof(ExportFoldersCommand)] = "Brain.ExportFolders";
    }

    public ExportFoldersCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override ExportType GetExportType()
    {
        return ExportType.Folders;
    }
}

/// <summary>
/// Exports welrelio as Markdown files.
/// </summary>
public class ExportMarkdownFilesCommand : ExportBrainCommandBase
{
    static ExportMarkdownFilesCommand()
    {
        Ids[typeof(ExportMarkdownFilesCommand)] = "Brain.ExportMarkdownFiles";
    }

    public ExportMarkdownFilesCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override ExportType GetExportType()
    {
        return ExportType.MarkdownFiles;
    }
}

/// <summary>
/// Exports welrelio as JSON files.
/// </summary>
public class ExportJsonFilesCommand : ExportBrainCommandBase
{
    static ExportJsonFilesCommand()
    {
        Ids[typeof(ExportJsonFilesCommand)] = "Brain.ExportJsonFiles";
    }

    public ExportJsonFilesCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override ExportType GetExportType()
    {
        return ExportType.JsonFiles;
    }
}
