namespace WelreLio.Client.AI.Tooling;

/// <summary>
/// What an <see cref="IToolExecutor"/> reports for one call: the tool's result, or that the user declined it.
/// </summary>
public class ToolExecutionResult
{
    public ToolResult? Result { get; init; }
    public bool WasDeclined { get; init; }
    public bool IsSuccess => !WasDeclined && Result?.IsSuccess == true;
}
