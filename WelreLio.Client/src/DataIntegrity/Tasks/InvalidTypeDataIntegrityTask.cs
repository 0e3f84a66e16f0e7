/*
 * Checks a thought's type id and repairs it in the first of three cases that applies. A type id on
 * a thought whose kind is neither Normal nor Type is cleared, and so is a type id that points to a
 * missing thought. If the type exists but has no link to the thought, a child link is created
 * through brainLogic. Two flags record whether data changed and whether the thought itself must be
 * saved. Only a change leads to eviction and a message.
 */
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using static WelreLio.Core.Localization;

namespace WelreLio.Client.DataIntegrity.Tasks;

public sealed class InvalidTypeDataIntegrityTask(BrainLogic brainLogic) : EntityDataIntegrityTask<Thought>
{
#region Fields ____________________________________________________________________________

	private static readonly ILogger logger = LogManager.GetLogger();

#endregion


	public override async Task ProcessAsync(DataIntegrityRunContext runContext, Thought thought)
	{
		// Thoughts without a type id need no check.
		if (!thought.TypeId.HasValue)
			return;

		var typeId = thought.TypeId.Value;

		var dataWasChanged = false;
		var thoughtWasUpdated = false;

		if (thought.Kind is not ThoughtKind.Normal and not ThoughtKind.Type)
		{
			logger.Warn(LogMessage.Create($"Thought {thought.Id} has Type ID {typeId}, but it is not of Kind Normal or Type. Type ID will be set to null."));

			thought.TypeId = null;
			dataWasChanged = true;
			thoughtWasUpdated = true;
		}
		else if (!await runContext.DataConnection.ExistsAsync<Thought>(typeId))
		{
			logger.Warn(LogMessage.Create($"Thought {thought.Id} has Type ID {typeId}, but the Type cannot be found. Type ID will be set to null."));

			thought.TypeId = null;
			dataWasChanged = true;
			thoughtWasUpdated = true;
		}
		else if (await runContext.DataConnection.GetLinkBetweenThoughtsAsync(typeId, thought.Id) is null)
		{
			logger.Warn(LogMessage.Create($"Thought {thought.Id} has Type ID {typeId}, but there is no Link to the Type. A Link to the Type will be created."));

			var linkResponse = await brainLogic.CreateOrMoveLinksAsync(runContext.BrainTransaction, [ typeId ], thought.Id, LinkRelation.Child);

			if (linkResponse.IsSuccess())
			{
				dataWasChanged = true;
				// Creating the link changes data but not the thought, so only eviction and the
				// message follow, without UpdateSyncable.
				thoughtWasUpdated = false;
			}
			else
			{
				// A failed link leaves both flags false, so nothing is evicted and no message is
				// added.
				logger.Error(LogMessage.Create($"Link creation failed for Thought {thought.Id} and Type {typeId}. Error: {string.Join(" | ", linkResponse.Errors)}"));
			}
		}

		if (dataWasChanged)
		{
			if (thoughtWasUpdated)
				runContext.DataConnection.UpdateSyncable(thought);

			runContext.Evictor.WithThoughts(thought.Id);
			runContext.Evictor.WithTypesRefresh();

			runContext.Messages.Add(GetText($"DataIntegrity.InvalidThoughtType"));
		}
	}
}
