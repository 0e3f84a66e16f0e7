namespace WelreLio.Client.AI.Tooling;

/// <summary>
/// The outcome of one tool call: the data handed back to the model, or an error message.
/// </summary>
public class ToolResult
{
    public bool IsSuccess { get; init; }
    public object? Data { get; init; }
    public string? ErrorMessage { get; init; }

    public static ToolResult Success(object? data) => new() { IsSuccess = true, Data = data };

    public static ToolResult Error(string message) => new() { IsSuccess = false, ErrorMessage = message };
}
