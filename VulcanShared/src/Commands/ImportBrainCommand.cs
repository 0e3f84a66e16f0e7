/*
 * Opens the shared import/export dialog with one ImportType per command. The base class does all
 * the work; each subclass only registers its id and returns the ImportType handed to the dialog.
 * Unlike the export commands, these do not look at the action brain at all: they are enabled
 * whenever the dialog service exists.
 */
using WelreLio.Core.Model;
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public abstract class ImportBrainCommandBase : VulcanCommandBase
{
    /// <summary>
    /// This is the only choice a subclass makes; its value becomes the first argument of
    /// ShowImportExportDialog.
    /// </summary>
    protected abstract ImportType GetImportType();

    public ImportBrainCommandBase(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool CanExecute()
    {
        // A null GeneralBrainDialogs disables every import, and Execute then dereferences it
        // without a further check.
        return InteractionManager.GeneralBrainDialogs != null;
    }

    protected override void Execute()
    {
        // The export type here is always BrainArchive and the last argument is false, whereas
        // ExportBrainCommandBase passes its own export type and true.
        InteractionManager.GeneralBrainDialogs.ShowImportExportDialog(GetImportType(), ExportType.BrainArchive,
            false);
    }
}

public class ImportBrainCommand : ImportBrainCommandBase
{
    static ImportBrainCommand()
    {
        // Each static constructor in this file runs once, before its type is first used, and adds
        // that command's id to the Ids map keyed by type.
        Ids[typeof(ImportBrainCommand)] = "Brain.ImportBrain";
    }

    public ImportBrainCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override ImportType GetImportType()
    {
        // ImportBrainCommand and ImportBrainArchiveCommand both return BrainArchive, so they open
        // the dialog the same way under two different ids.
        return ImportType.BrainArchive;
    }
}

public class ImportBrainArchiveCommand : ImportBrainCommandBase
{
    static ImportBrainArchiveCommand()
    {
        Ids[typeof(ImportBrainArchiveCommand)] = "Brain.ImportBrainArchive";
    }

    public ImportBrainArchiveCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override ImportType GetImportType()
    {
        return ImportType.BrainArchive;
    }
}

public class ImportTextOutlineCommand : ImportBrainCommandBase
{
    static ImportTextOutlineCommand()
    {
        Ids[typeof(ImportTextOutlineCommand)] = "Brain.ImportTextOutline";
    }

    public ImportTextOutlineCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override ImportType GetImportType()
    {
        // The id says TextOutline, but the value handed to the dialog is ImportType.TextFile.
        return ImportType.TextFile;
    }
}

public class ImportFoldersCommand : ImportBrainCommandBase
{
    static ImportFoldersCommand()
    {
        Ids[typeof(ImportFoldersCommand)] = "Brain.ImportFolders";
    }

    public ImportFoldersCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override ImportType GetImportType()
    {
        return ImportType.Folders;
    }
}

/// <summary>
/// Imports WelreLio 8 XML.
/// </summary>
public class ImportWelreLio8Command : ImportBrainCommandBase
{
    /// <summary>
    /// Registers Brain.ImportWelreLio8, which maps to the WelreLio8XML import type.
    /// </summary>
    static ImportWelreLio8Command()
    {
        Ids[typeof(ImportWelreLio8Command)] = "Brain.ImportWelreLio8";
    }

    public ImportWelreLio8Command(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override ImportType GetImportType()
    {
        return ImportType.WelreLio8XML;
    }
}

public class ImportMindManagerCommand : ImportBrainCommandBase
{
    static ImportMindManagerCommand()
    {
        Ids[typeof(ImportMindManagerCommand)] = "Brain.ImportMindManager";
    }

    public ImportMindManagerCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override ImportType GetImportType()
    {
        return ImportType.MindManager;
    }
}

public class ImportFreeMindCommand : ImportBrainCommandBase
{
    static ImportFreeMindCommand()
    {
        Ids[typeof(ImportFreeMindCommand)] = "Brain.ImportFreeMind";
    }

    public ImportFreeMindCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override ImportType GetImportType()
    {
        return ImportType.FreeMind;
    }
}

public class ImportXMindCommand : ImportBrainCommandBase
{
    static ImportXMindCommand()
    {
        Ids[typeof(ImportXMindCommand)] = "Brain.ImportXMind";
    }

    public ImportXMindCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override ImportType GetImportType()
    {
        return ImportType.XMind;
    }
}

public class ImportOpmlCommand : ImportBrainCommandBase
{
    static ImportOpmlCommand()
    {
        Ids[typeof(ImportOpmlCommand)] = "Brain.ImportOpml";
    }

    public ImportOpmlCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override ImportType GetImportType()
    {
        return ImportType.Opml;
    }
}
