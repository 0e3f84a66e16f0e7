/*
 * Adds a batch of child thoughts named with random English words under the action item. The
 * command is never shown, never bound to keys and reports that it cannot run. Execute checks that
 * the action item is a thought, then starts a background task that creates up to BATCH_SIZE
 * children one by one, skipping any empty name and logging progress.
 */
using VulcanShared.Pages;
using System;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using Venus.CommandManager;

namespace VulcanShared.Commands;

public class CreateBatchThoughtsCommand : VulcanCommandBase
{
    private static readonly ILogger logger = LogManager.GetLogger("Vulcan.CreateBatchThoughtsCommand");
    private static int BATCH_SIZE = 100;

    static CreateBatchThoughtsCommand()
    {
        Ids[typeof(CreateBatchThoughtsCommand)] = "Thought.CreateBatchThoughts";
    }

    public CreateBatchThoughtsCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override bool IsVisible() => false;
    public override bool IsKeyboardBindable => false;
    public override bool CanExecute() => false;

    protected override void Execute()
    {
        try
        {
            var actionThought = ActionItem as Thought;
            
            if( actionThought is null)
            {
                logger.Error(LogMessage.Create($"Action thought {Thought.Id} not found."));
                return;
            }
            
            const LinkRelation linkRelation = LinkRelation.Child;
            
            // Execute returns as soon as the task is queued. The thoughts are created afterwards,
            // one awaited call at a time, so they are added in sequence.
            Task task = Task.Run(async () =>
            {
                for (int i = 0; i < BATCH_SIZE; i++)
                {
                    var thoughtName = CoreUtilities.GetRandomEnglishWord();
                    
                    if (string.IsNullOrEmpty(thoughtName))
                    {
                        logger.Error(LogMessage.Create($"Failed to get random English word."));
                        continue;
                    }
                    
                    // BATCH_SIZE / 10 is 10, so with a batch of 100 progress is logged and control
                    // yielded at i = 0, 10, ..., 90, ten times in all. An empty name skips this
                    // check for its index, because the continue comes first.
                    if (i % (BATCH_SIZE / 10) == 0)
                    {
                        logger.Info(LogMessage.Create($"Creating batch thoughts. Progress: {i}/{BATCH_SIZE}"));
                        await Task.Yield();
                    }

                    await BrainContext.CreateThoughtAsync(actionThought.Id, linkRelation, thoughtName, ThoughtKind.Normal, null, false, false, false);
                }
            });
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to create batch thoughts for {Thought.Id}. \nException: {ex.Message}"));
        }
    }
}
