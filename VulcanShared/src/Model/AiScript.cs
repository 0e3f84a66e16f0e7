using Newtonsoft.Json;
using WelreLio.Core.AI.ModelRegistry;

namespace VulcanShared.Model;

/// <summary>
/// A user or prebuilt AI script: instruction blocks (text, if / elseif / else) and the parameters
/// their conditions and {placeholders} refer to.
/// </summary>
public class AiScript
{
    public Guid Id { get; set; }

    /// <summary>Key in <see cref="PrebuiltAiScripts.Scripts"/>; null for a user's own script.</summary>
    public string? PrebuiltId { get; set; }

    public string Name { get; set; } = "";

    public string? Icon { get; set; }

    public Guid? CategoryId { get; set; }

    public List<InstructionBlock> InstructionBlocks { get; set; } = [];

    public List<AiScriptParameter> Parameters { get; set; } = [];

    public DateTime CreatedDateTime { get; set; }

    public DateTime ModifiedDateTime { get; set; }

    /// <summary>Null: the chat's own setting is kept.</summary>
    public bool? WebSearchEnabled { get; set; }

    /// <summary>Null: the chat's own setting is kept.</summary>
    public ReasoningEffortLevel? ReasoningEffort { get; set; }

    /// <summary>The script's text as last written in the code editor, if it was edited there.</summary>
    public string? CodeSource { get; set; }

    [JsonIgnore]
    public bool IsPrebuilt => PrebuiltId != null;

    /// <summary>Command ids of scripts (for shortcuts and toolbars) are "AiScript." and the script's id.</summary>
    public const string CommandIdPrefix = "AiScript.";

    [JsonIgnore]
    public string CommandId => CommandIdPrefix + Id;

    public static bool IsScriptCommandId(string? commandId) => commandId?.StartsWith(CommandIdPrefix, StringComparison.Ordinal) == true;

    /// <summary>The script id in a script command id; null for any other id.</summary>
    public static Guid? ParseScriptId(string? commandId) =>
        IsScriptCommandId(commandId) && Guid.TryParse(commandId![CommandIdPrefix.Length..], out var id) ? id : null;
}

/// <summary>A group of scripts in the script menus.</summary>
public class ScriptCategory
{
    public Guid Id { get; set; }

    public string? PrebuiltId { get; set; }

    public string Name { get; set; } = "";

    public string? Icon { get; set; }

    public bool IsBuiltIn { get; set; }

    [JsonIgnore]
    public bool IsPrebuilt => PrebuiltId != null;
}

/// <summary>A value asked of the user when a script runs, named in conditions and {placeholders}.</summary>
public class AiScriptParameter
{
    public string Id { get; set; } = "";

    public string? Label { get; set; }

    public ScriptParameterType Type { get; set; }

    /// <summary>The choices of a <see cref="ScriptParameterType.Choice"/> parameter.</summary>
    public List<string> Options { get; set; } = [];

    public string? DefaultValue { get; set; }

    public bool Required { get; set; }

    public string? Placeholder { get; set; }
}

/// <summary>
/// One block of a script: Text carries <see cref="Text"/>; If and ElseIf carry a
/// <see cref="Condition"/>; If, ElseIf and Else hold the blocks they guard in <see cref="Children"/>.
/// </summary>
public class InstructionBlock
{
    public string? Id { get; set; }

    public InstructionBlockType Type { get; set; }

    public string? Text { get; set; }

    public BlockCondition? Condition { get; set; }

    public List<InstructionBlock>? Children { get; set; }
}

/// <summary>
/// "ParameterId == Value" or "!=", or with And / Or a compound of <see cref="Conditions"/>.
/// </summary>
public class BlockCondition
{
    public ConditionOperator Operator { get; set; }

    public string? ParameterId { get; set; }

    public string? Value { get; set; }

    public List<BlockCondition>? Conditions { get; set; }

    [JsonIgnore]
    public bool IsCompound => Operator is ConditionOperator.And or ConditionOperator.Or;
}
