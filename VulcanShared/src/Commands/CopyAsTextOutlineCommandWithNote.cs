/*
 * Same outline copy as CopyAsTextOutlineCommand, but with notes. The base class does the export
 * and the clipboard write; this class only supplies its own command id and sets the notes flag to
 * true.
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

public class CopyAsTextOutlineCommandWithNote : CopyAsTextOutlineCommandBase
{
    private static readonly ILogger Logger = LogManager.GetLogger("Vulcan.CopyAsTextOutlineCommandWithNote");

    static CopyAsTextOutlineCommandWithNote()
    {
        CommandBase.Ids[typeof(CopyAsTextOutlineCommandWithNote)] = "Select.CopyAsTextOutlineWithNote";
    }

    public CopyAsTextOutlineCommandWithNote(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    /// <summary>
    /// True is passed on to GetHierarchyAsStringAsync, so the copied outline carries each thought's
    /// notes.
    /// </summary>
    protected override bool IncludeNotes => true;
}
