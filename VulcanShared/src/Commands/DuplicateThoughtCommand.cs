/*
 * Duplicates the action thought by copying it into a clipboard bundle and pasting that bundle back
 * onto the same thought. ExecuteAsync builds the bundle with all its links and makes sure the
 * bundle's attachments are available locally before pasting. Error responses and paste conflicts
 * are turned into exceptions, so the single catch logs every failure.
 */
using VulcanShared.Pages;
using VulcanShared.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;
using Venus.CommandManager;

namespace VulcanShared.Commands;

[ModifierUpdate]
public class DuplicateThoughtCommand : VulcanCommandBaseAsync
{
    private static readonly ILogger logger = LogManager.GetLogger("Vulcan.DuplicateThoughtCommand");
    
    static DuplicateThoughtCommand()
    {
        Ids[typeof(DuplicateThoughtCommand)] = "Thought.DuplicateThought";
    }
    
    public DuplicateThoughtCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    /// <summary>
    /// The menu entry appears only with alternate commands on, while the toolbar entry and
    /// CanExecute skip that test. Type and system thoughts are excluded in all three.
    /// </summary>
    public override bool IsVisible() => IsActionThoughtWriteable && Thought.Kind != ThoughtKind.Type && Thought.Kind != ThoughtKind.System && ShowAlternateCommands;
    public override bool IsVisibleForToolbar() => IsActionThoughtWriteable && Thought.Kind != ThoughtKind.Type && Thought.Kind != ThoughtKind.System;
    public override bool IsAlternativeShowing() => ShowAlternateCommands;
    public override bool CanExecute() => IsActionThoughtWriteable && Thought.Kind != ThoughtKind.Type && Thought.Kind != ThoughtKind.System;
    
    protected override async Task ExecuteAsync()
    {
        try
        {
            var result = await BrainContext.GetThoughtClipboardBundleAsync(new List<Guid> { Thought.Id }, onlyTagAndTypeLinks: false);
            
            var bundle = result.Item;

            var logic = InteractionManager.ServiceProvider.GetRequiredService<IClientLogic>();
            var attachmentDownloadHelper = new AttachmentDownloadHelper(InteractionManager.ServiceProvider, InteractionManager.ClientInfo, Localizer, InteractionManager.BackendPlatformInfo, logic);
            
            // If the attachments could not be made local, the method returns without pasting and
            // without logging here.
            var attachmentSuccesful = await attachmentDownloadHelper.EnsureBundleAttachmentsLocalAsync(bundle, BrainContext);
            if (!attachmentSuccesful)
            {
                return;
            }

            var response = await BrainContext.PasteThoughtsAsync(Thought.Id, bundle, false, true);
            // Only the first error is carried into the exception message.
            if(response.HasErrors()) throw new Exception(response.Errors[0]);
            if(response.Item.ContainsConflicts) throw new Exception("Paste conflict detected...");
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to duplicate thought {Thought.Id}: {ex.Message}"));
        }
    }
}
