/*
 * The command registers the "Select.CopyAsMarkdownList" id, but it is never visible, never
 * enabled, and its Execute does nothing.
 */
namespace VulcanShared.Commands;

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

public class CopyAsMarkdownListCommand : VulcanCommandBase
{
    private static readonly ILogger Logger = LogManager.GetLogger("Vulcan.CopyAsMarkdownListCommand");

    static CopyAsMarkdownListCommand()
    {
        // The id goes into the shared CommandBase.Ids table when the static constructor runs,
        // which happens before the first instance is created.
        CommandBase.Ids[typeof(CopyAsMarkdownListCommand)] = "Select.CopyAsMarkdownList";
    }

    public CopyAsMarkdownListCommand(VulcanInteractionManager interactionManager) : base(interactionManager) {}

    public override bool IsVisible() => false;

    public override bool CanExecute() => false;

    protected override void Execute() {}
}
