using System.Text.Json;

namespace WelreLio.Client.AI.Tooling;

/// <summary>
/// Runs a tool for the agent: service-aware tools get the service provider first, and a tool
/// that needs confirmation (by its own flag or the user's permission settings) runs only when the
/// confirmation handler agrees.
/// </summary>
public class BrainToolExecutor : IToolExecutor
{
    private readonly IServiceProvider serviceProvider;
    private readonly AiToolPermissionManager permissionManager;

    public BrainToolExecutor(IServiceProvider serviceProvider, AiToolPermissionManager permissionManager)
    {
        this.serviceProvider = serviceProvider;
        this.permissionManager = permissionManager;
    }

    public async Task<ToolExecutionResult> ExecuteAsync(IBrainTool tool, JsonElement parameters, BrainContext context,
        Func<string, JsonElement, Task<bool>>? confirmationHandler = null)
    {
        if (tool is IServiceAwareBrainTool serviceAwareTool)
            serviceAwareTool.SetServiceProvider(serviceProvider);

        bool needsConfirmation = tool.RequiresConfirmation || permissionManager.ShouldPromptForTool(tool);
        if (needsConfirmation && confirmationHandler != null && !await confirmationHandler(tool.Name, parameters))
            return new ToolExecutionResult { WasDeclined = true };

        return new ToolExecutionResult { Result = await tool.ExecuteAsync(parameters, context) };
    }
}
