using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core.Model;
using Xunit;

namespace Deku.Tests.Core;

public class UndoRedoTests
{
    /// <summary>Undo and redo asked for more steps than are left on their stacks.</summary>
    [Fact]
    public async Task UndoAndRedoOfMoreStepsThanTheStacksHold_ShiftEveryStep()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Orchard");
        var apples = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Apple trees", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        var undoSteps = (await brain.GetUndoRedoStackAsync()).UndoItems.Count;

        await brain.UndoRedoShiftAsync(-(undoSteps + 1));

        var stack = await brain.GetUndoRedoStackAsync();
        Assert.Empty(stack.UndoItems);
        Assert.Equal(undoSteps, stack.RedoItems.Count);
        Assert.Null((await brain.GetThoughtAsync(apples.Id)).Thought);

        await brain.UndoRedoShiftAsync(undoSteps + 1);

        stack = await brain.GetUndoRedoStackAsync();
        Assert.Empty(stack.RedoItems);
        Assert.Equal(undoSteps, stack.UndoItems.Count);
        Assert.Equal("Apple trees", (await brain.GetThoughtAsync(apples.Id)).Thought?.Name);
    }
}
