/*
 * Copies the selected thoughts to the clipboard as a plain-text outline without notes.
 * CopyAsTextOutlineCommandBase does all the work; this class only sets the command id and the
 * notes flag.
 */
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Control;
using VulcanShared.Pages;
using VulcanShared.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Venus;

namespace VulcanShared.Commands;

public class CopyAsTextOutlineCommand : CopyAsTextOutlineCommandBase
{
    private static readonly ILogger Logger = LogManager.GetLogger("Vulcan.CopyAsTextOutlineCommand");

    static CopyAsTextOutlineCommand()
    {
        CommandBase.Ids[typeof(CopyAsTextOutlineCommand)] = "Select.CopyAsTextOutline";
    }

    public CopyAsTextOutlineCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    /// <summary>
    /// False makes the exporter output thought names only. CopyAsTextOutlineCommandWithNote sets
    /// this flag to true.
    /// </summary>
    protected override bool IncludeNotes => false;
}
