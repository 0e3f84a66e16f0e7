using System.Net;
using System.Text.Json;
using Deku.Services;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Model;
using WelreLio.Client;
using WelreLio.Client.AI;
using WelreLio.Client.AI.Tooling.BrainTools;
using WelreLio.Cloud.Core.Model;
using WelreLio.Core.AI;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using Xunit;

namespace Deku.Tests.Cloud;

public class AiChatTests
{
    // The AI chat job: the app's agent sends the question with the brain's tools through the server
    // proxy, reads the streamed answer, runs the tool call it holds once the user allows it (a thought
    // is created) and sends the result back for the closing answer; a declined call changes nothing.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AskedToCreateAThought_TheAgentRunsTheStreamedToolCall_OnlyWhenAllowed(bool allow)
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var app = await StartSignedInAppAsync(server);
        using var brain = await TestEnvironment.OpenNewBrainAsync(app, "Garden");
        var asked = new List<string>();
        var context = new AgentContext
        {
            BrainContext = brain,
            ConfirmationHandler = (tool, _) =>
            {
                asked.Add(tool);
                return Task.FromResult(allow);
            }
        };

        var events = await AskAsync(app, "Please create a thought named \"Apples\"", context);

        Assert.True(events.OfType<AgentTextDeltaEvent>().Count() > 1);
        Assert.Equal(["create_thought"], asked);
        var execution = Assert.Single(events.OfType<AgentToolExecutionCompleteEvent>());
        Assert.Equal(allow, execution.IsSuccess);
        var complete = Assert.Single(events.OfType<AgentCompleteEvent>());
        Assert.Equal(2, complete.TotalIterations);
        Assert.Equal([AiMessageRole.User, AiMessageRole.Assistant, AiMessageRole.Tool, AiMessageRole.Assistant],
            complete.UpdatedHistory.Select(m => m.Role));
        var call = Assert.Single(complete.UpdatedHistory[1].ToolCalls);
        Assert.Equal("Apples", call.Parameters.GetProperty("name").GetString());
        Assert.Equal(call.Id, complete.UpdatedHistory[2].ToolCallId);
        var result = (string)complete.UpdatedHistory[2].Content;
        if (allow)
        {
            var thoughtId = Guid.Parse(JsonDocument.Parse(result).RootElement.GetProperty("thoughtId").GetString()!);
            Assert.Equal("Apples", (await brain.GetThoughtAsync(thoughtId)).Thought.Name);
        }
        else
        {
            Assert.Equal("The user declined this action.", result);
        }
        // The closing answer is made from the tool result the agent sent back.
        Assert.Contains(allow ? "name Apples" : "declined", (string)complete.UpdatedHistory[3].Content);
    }

    // A second question goes with the conversation so far; the conversation is stored on the
    // server, listed for its brain and loaded back with its tool call.
    [Fact]
    public async Task SecondQuestion_CarriesTheHistory_AndTheSavedConversationIsListedAndLoads()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var app = await StartSignedInAppAsync(server);
        using var brain = await TestEnvironment.OpenNewBrainAsync(app, "Garden");
        var context = new AgentContext { BrainContext = brain, ConfirmationHandler = (_, _) => Task.FromResult(true) };
        context.MessageHistory = Assert.Single((await AskAsync(app, "Create a thought called Pears", context)).OfType<AgentCompleteEvent>()).UpdatedHistory;

        var history = Assert.Single((await AskAsync(app, "What did I just ask?", context)).OfType<AgentCompleteEvent>()).UpdatedHistory;

        Assert.Contains("before it you asked “Create a thought called Pears”", (string)history[^1].Content);
        var clientInfo = app.GetRequiredService<VulcanClientInfo>();
        var connector = await app.GetRequiredService<IClientLogic>().GetServerLogicConnectorAsync(clientInfo.UserId);
        var conversationId = Guid.NewGuid();
        await connector.SaveAiConversationAsync(conversationId, brain.BrainId, history, "model-a");
        var listed = Assert.Single(await connector.ListAiConversationsAsync(brain.BrainId, 30, 0));
        Assert.Equal((conversationId, "Create a thought called Pears", history.Count, "model-a"),
            (listed.Id, listed.Title, listed.MessageCount, listed.LastModelId));
        Assert.Empty(await connector.ListAiConversationsAsync(Guid.NewGuid(), 30, 0));
        var loaded = await connector.LoadAiConversationAsync(conversationId);
        Assert.Equal(history.Select(m => m.Role), loaded.Select(m => m.Role));
        Assert.Equal("Pears", Assert.Single(loaded[1].ToolCalls).Parameters.GetProperty("name").GetString());
    }

    // The delete tool's result names each deleted thought beside its own id, also when the model
    // passes an id twice for thoughts the brain has already read.
    [Fact]
    public async Task DeleteThoughtTool_NamesEachDeletedThoughtBesideItsOwnId()
    {
        await using var app = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(app, "Garden");
        var roses = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Roses", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        var tulips = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Tulips", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        await brain.GetThoughtsAsync([roses.Id, tulips.Id], false, false);

        var result = await new DeleteThoughtTool().ExecuteAsync(JsonSerializer.SerializeToElement(new { thoughtIds = new[] { roses.Id, roses.Id, tulips.Id } }), brain);

        var deleted = JsonSerializer.SerializeToElement(result.Data).GetProperty("deletedThoughts").EnumerateArray();
        Assert.Equal([(roses.Id.ToString(), "Roses"), (tulips.Id.ToString(), "Tulips")],
            deleted.Select(t => (t.GetProperty("id").GetString()!, t.GetProperty("name").GetString()!)));
    }

    // A script saved from the script editor while signed in goes into the user's meta brain; the
    // save's own change event must not wait for the save to finish.
    [Fact(Timeout = 60000)]
    public async Task ScriptSavedWhileSignedIn_SaveReturnsAndTheScriptIsListed()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var app = await StartSignedInAppAsync(server);
        var clientInfo = app.GetRequiredService<VulcanClientInfo>();
        var config = await clientInfo.GetAiScriptsConfigAsync();
        var script = new AiScript { Id = Guid.NewGuid(), Name = "Short summary",
            InstructionBlocks = [new InstructionBlock { Type = InstructionBlockType.Text, Text = "Summarize {ActiveThought}." }] };
        config.SetScript(script);

        await clientInfo.UpdateAiScriptsConfigAsync(config);

        Assert.Contains((await clientInfo.GetAiScriptsConfigAsync()).Scripts, s => s.Id == script.Id);
    }

    private static async Task<List<AgentStreamEvent>> AskAsync(IServiceProvider app, string question, AgentContext context)
    {
        var events = new List<AgentStreamEvent>();
        await foreach (var evt in app.GetRequiredService<IAiAgent>().SendMessageStreamingAsync(question, context))
            events.Add(evt);
        return events;
    }

    /// <summary>The app signed in on the server stand-in as its login page does it (CoreAppActions).</summary>
    private static async Task<ServiceProvider> StartSignedInAppAsync(Microsoft.AspNetCore.Builder.WebApplication server)
    {
        var app = await CloudServerSignInTests.StartAppAsync(server);
        var userManager = app.GetRequiredService<DekuUserManager>();
        await CloudServerSignInTests.CreateAccountAsync(userManager);
        var login = await userManager.AuthenticateAsync(UserSession.NewVulcanSession("127.0.0.1", Guid.NewGuid()), "ann",
            CloudServerSignInTests.Password, "", IPAddress.Loopback, AuthenticationSourceType.AppBrowser);
        Assert.True(login.IsSuccess(), string.Join(", ", login.Errors));
        app.GetRequiredService<VulcanClientInfo>().CreateAccount(login);
        return app;
    }
}
