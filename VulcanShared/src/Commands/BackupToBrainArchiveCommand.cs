/*
 * Opens the import/export dialog set to brain-archive format. It is shown only on Vulcan desktop
 * or Deku, for local or synced brains other than the user's meta brain, and is enabled only for
 * admins.
 */
using WelreLio.Client;
using WelreLio.Core.Model;
using Venus;
using VulcanShared.Pages;
using static WelreLio.Core.UserMetaBrainHelper;

namespace VulcanShared.Commands;

public class BackupToBrainArchiveCommand : VulcanCommandBase
{
    static BackupToBrainArchiveCommand() => CommandBase.Ids[typeof(BackupToBrainArchiveCommand)] = "Brain.BackupToBrainArchive";

    public BackupToBrainArchiveCommand (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
    }

    public override bool IsVisible ()
    {
        // Because of short-circuiting, the meta-brain check on the next line reads ActionBrain
        // only when it is available.
        var isAvailableHere = IsActionBrainAvailable && IsActionBrainLocalOrSynced && ( IsVulcanDesktop || IsDeku );
        return isAvailableHere && !IsUserMetaBrainId ( ActionBrain.Id , ActionBrain.UserId );
    }

    public override bool CanExecute ()
    {
        return IsVisible () && IsActionBrainAdminable;
    }

    protected override void Execute ()
    {
        // Opens the import/export dialog preset to welrelio archive format for both directions.
        InteractionManager.GeneralBrainDialogs.ShowImportExportDialog ( ImportType.BrainArchive , ExportType.BrainArchive , false );
    }
}
