using WelreLio.Client.AI.Tooling;
using VulcanShared.Model;
using VulcanShared.Services;

namespace VulcanShared.Controls;

/// <summary>The user's answer to an inline tool permission request.</summary>
public enum ToolConfirmationResult
{
    AllowOnce,
    AllowAlways,
    DenyOnce,
    DenyAlways
}

/// <summary>
/// Inline permission request shown in the streaming reply while the agent waits to run a tool.
/// The agent's confirmation handler awaits <see cref="Completion"/>; the user's choice sets it.
/// </summary>
public class ToolConfirmationContentItem : AiChatContentItem
{
    public IBrainTool Tool { get; set; } = null!;
    public string ToolDisplayName { get; set; } = "";
    public string? DetailsHtml { get; set; }
    public bool IsResolved { get; set; }
    public ToolConfirmationResult Result { get; set; }
    public TaskCompletionSource<bool> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>
/// Input card for a slash script that has parameters; it stands alone in the display list
/// (no message) until the user runs or cancels the script.
/// </summary>
public class ScriptParameterContentItem : AiChatContentItem
{
    public AiScript Script { get; set; } = null!;
    public List<ScriptParameterValue> Parameters { get; set; } = [];
}

/// <summary>One parameter of a pending script run and the value the user gave it.</summary>
public class ScriptParameterValue
{
    public AiScriptParameter Parameter { get; set; } = null!;
    public string? Value { get; set; }
    public bool IsOtherSelected { get; set; }
    public string? OtherValue { get; set; }

    /// <summary>With "other" chosen, the free text stands in for the option.</summary>
    public string? EffectiveValue => IsOtherSelected ? OtherValue : Value;
}
