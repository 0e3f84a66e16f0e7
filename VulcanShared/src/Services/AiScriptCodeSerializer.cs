/*
 * Turns script blocks and parameters back into script-editor text. Serialize writes optional name,
 * websearch and reasoning directives, then one param line per parameter, then the block tree, with
 * a blank line between sections that are both present. AppendBlocks walks one block list and
 * writes text blocks itself. For an If block it calls AppendConditionalChain, which uses
 * AiScriptConditionalChain.GetChainEndIndex to find the If/ElseIf/Else run and recurses into each
 * branch's children one indent level deeper. Quote escapes every string value.
 */
using System.Text;
using VulcanShared.Model;

namespace VulcanShared.Services;

/// <summary>
/// Converts AI script blocks and parameters into the canonical script editor representation.
/// </summary>
public static class AiScriptCodeSerializer
{
    private const int IndentSize = 2;
    /// <summary>
    /// Used when the caller passes no formatting: puts a blank line between a text block and a
    /// neighbouring if chain.
    /// </summary>
    private static readonly AiScriptCodeFormattingOptions DefaultFormatting = new()
    {
        SeparateTextAndConditions = true
    };

    /// <summary>
    /// Serializes the given blocks and parameters to the script editor format.
    /// </summary>
    public static string Serialize(
        List<InstructionBlock> blocks,
        List<AiScriptParameter> parameters,
        AiScriptCodeFormattingOptions? formatting = null,
        string? name = null,
        bool? webSearchEnabled = null,
        bool? reasoningEnabled = null)
    {
        formatting ??= DefaultFormatting;

        var sb = new StringBuilder();
        var directivesWritten = false;

        if (!string.IsNullOrEmpty(name))
        {
            sb.Append("name ").Append(Quote(name!)).AppendLine();
            directivesWritten = true;
        }

        if (webSearchEnabled.HasValue)
        {
            sb.Append("websearch ").Append(webSearchEnabled.Value ? "true" : "false").AppendLine();
            directivesWritten = true;
        }

        if (reasoningEnabled.HasValue)
        {
            sb.Append("reasoning ").Append(reasoningEnabled.Value ? "true" : "false").AppendLine();
            directivesWritten = true;
        }

        // The blank line after the directives is written only when parameters or blocks follow it.
        if (directivesWritten && (parameters.Count > 0 || blocks.Count > 0))
        {
            sb.AppendLine();
        }

        foreach (var param in parameters)
        {
            sb.Append("param ");
            // Every type other than Choice is written as text.
            sb.Append(param.Type == ScriptParameterType.Choice ? "choice " : "text ");
            sb.Append(param.Id);

            if (!string.IsNullOrEmpty(param.Label))
            {
                sb.Append(" label ").Append(Quote(param.Label!));
            }

            if (param.Type == ScriptParameterType.Choice)
            {
                // An options list is always written for a choice parameter, so one with no options
                // gives "options []".
                sb.Append(" options [");
                for (var i = 0; i < param.Options.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(Quote(param.Options[i]));
                }
                sb.Append(']');
            }

            // Required is the default, so only false is written.
            if (!param.Required)
            {
                sb.Append(" required false");
            }

            if (!string.IsNullOrEmpty(param.DefaultValue))
            {
                sb.Append(" default ").Append(Quote(param.DefaultValue!));
            }

            if (!string.IsNullOrEmpty(param.Placeholder))
            {
                sb.Append(" placeholder ").Append(Quote(param.Placeholder!));
            }

            sb.AppendLine();
        }

        if (parameters.Count > 0 && blocks.Count > 0)
        {
            sb.AppendLine();
        }

        AppendBlocks(sb, blocks, 0, formatting);

        // TrimEnd drops the newline left by the last AppendLine and any trailing blank lines.
        return sb.ToString().TrimEnd();
    }

    private static void AppendBlocks(StringBuilder builder, List<InstructionBlock> blocks, int indentLevel, AiScriptCodeFormattingOptions formatting)
    {
        var i = 0;
        while (i < blocks.Count)
        {
            var block = blocks[i];
            if (block.Type == InstructionBlockType.Text)
            {
                // Whitespace-only or null text is written as text "".
                var text = string.IsNullOrWhiteSpace(block.Text) ? string.Empty : block.Text!;
                builder.Append(Indent(indentLevel)).Append("text ").Append(Quote(text)).AppendLine();
                // The blank line goes only between text and a following if; two text blocks in a
                // row stay on adjacent lines.
                if (formatting.SeparateTextAndConditions && i + 1 < blocks.Count && blocks[i + 1].Type == InstructionBlockType.If)
                {
                    builder.AppendLine();
                }
                i++;
            }
            else if (block.Type == InstructionBlockType.If)
            {
                // chainEnd is exclusive, so the loop goes on at the first block after the chain.
                var chainEnd = AppendConditionalChain(builder, blocks, i, indentLevel, formatting);
                if (formatting.SeparateTextAndConditions && chainEnd < blocks.Count && blocks[chainEnd].Type == InstructionBlockType.Text)
                {
                    builder.AppendLine();
                }
                i = chainEnd;
            }
            else
            {
                // Blocks of other types at this position, such as an ElseIf or Else with no If
                // before it, are not written.
                i++;
            }
        }
    }

    private static int AppendConditionalChain(StringBuilder builder, List<InstructionBlock> blocks, int startIndex, int indentLevel, AiScriptCodeFormattingOptions formatting)
    {
        // For [If, ElseIf, Else, Text] starting at 0 this returns 3: the chain takes following
        // ElseIf blocks, stops before a new If, and ends after at most one Else.
        var chainEnd = AiScriptConditionalChain.GetChainEndIndex(blocks, startIndex);
        var isFirstBranch = true;
        for (var i = startIndex; i < chainEnd; i++)
        {
            var block = blocks[i];
            if (block.Type == InstructionBlockType.If || block.Type == InstructionBlockType.ElseIf)
            {
                builder.Append(Indent(indentLevel));
                // Every branch after the first, including those from ElseIf blocks, is written as
                // "else if".
                if (!isFirstBranch)
                {
                    builder.Append("else ");
                }
                builder.Append("if ");
                builder.Append(ConditionToString(block.Condition));
                builder.AppendLine(" {");
                // Null children are written as an empty body, and nested lines get two more
                // spaces.
                AppendBlocks(builder, block.Children ?? new List<InstructionBlock>(), indentLevel + 1, formatting);
                builder.Append(Indent(indentLevel)).AppendLine("}");
                isFirstBranch = false;
            }
            else if (block.Type == InstructionBlockType.Else)
            {
                builder.Append(Indent(indentLevel)).AppendLine("else {");
                AppendBlocks(builder, block.Children ?? new List<InstructionBlock>(), indentLevel + 1, formatting);
                builder.Append(Indent(indentLevel)).AppendLine("}");
            }
            else
            {
                break;
            }
        }

        return chainEnd;
    }

    private static string ConditionToString(BlockCondition? condition)
    {
        if (condition == null)
        {
            // A missing condition is written as the literal false.
            return "false";
        }

        // Sub-conditions are written in simple form only, and a compound with no sub-conditions
        // falls through to the simple form using its own fields. Any operator other than And joins
        // with ||.
        if (condition.IsCompound && condition.Conditions != null && condition.Conditions.Count > 0)
        {
            var op = condition.Operator == ConditionOperator.And ? " && " : " || ";
            return string.Join(op, condition.Conditions.Select(SimpleConditionToString));
        }

        return SimpleConditionToString(condition);
    }

    private static string SimpleConditionToString(BlockCondition condition)
    {
        // Any operator other than NotEquals is written as ==. For example, ParameterId tone with
        // Value formal gives tone == "formal".
        var op = condition.Operator == ConditionOperator.NotEquals ? "!=" : "==";
        return $"{condition.ParameterId} {op} {Quote(condition.Value ?? string.Empty)}";
    }

    private static string Quote(string value)
    {
        if (value == null)
        {
            value = string.Empty;
        }

        // Backslashes are escaped first so the backslashes added before quotes are not doubled
        // again. For example, a"b\ becomes "a\"b\\".
        value = value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        return "\"" + value + "\"";
    }

    /// <summary>
    /// Level 2 gives four spaces.
    /// </summary>
    private static string Indent(int level) => new(' ', level * IndentSize);
}

/// <summary>
/// Layout switches passed to Serialize.
/// </summary>
public sealed class AiScriptCodeFormattingOptions
{
    public bool SeparateTextAndConditions { get; init; }
}
