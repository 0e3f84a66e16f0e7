namespace WelreLio.Client.AI.Tooling;

/// <summary>
/// The outcome of one tool call: the data handed back to the model, or an error message.
/// </summary>
public class ToolResult
{
    public bool IsSuccess { get; init; }
    public object? Data { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>The full result for the screen's summary, when the data handed to the model is a shortened form.</summary>
    public object? ResponseData { get; init; }

    public static ToolResult Success(object? data, object? responseData = null) => new() { IsSuccess = true, Data = data, ResponseData = responseData ?? data };

    public static ToolResult Error(string message) => new() { IsSuccess = false, ErrorMessage = message };
}
