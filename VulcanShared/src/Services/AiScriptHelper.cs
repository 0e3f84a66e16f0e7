/*
 * Runs AI scripts through the chat UI and turns instruction block trees into plain prompt text.
 * ExecuteAsync makes the chat visible if needed, then stores the script as PendingScript on the
 * chat state for this brain and interaction instance. BuildInstructionsFromBlocks walks the blocks
 * recursively. It substitutes built-in variables and then parameter values into each text block,
 * and keeps only the first matching branch of each If/ElseIf/Else chain, as judged by
 * EvaluateCondition. The kept texts are trimmed and joined with blank lines. GetFirstTextPreview
 * returns a one-line summary of the first non-blank text, searching depth-first.
 */
using WelreLio.Client;
using WelreLio.Core.Model;
using VulcanShared.Model;

namespace VulcanShared.Services;

/// <summary>
/// Helper for programmatically executing AI scripts.
/// </summary>
public static class AiScriptHelper
{
    /// <summary>
    /// Executes an AI script on the current thought without requiring user interaction.
    /// This method sets the script as pending and opens/expands the AI chat panel.
    /// </summary>
    /// <param name="script">The AI script to execute.</param>
    /// <param name="brainContext">Welrelio context (for accessing ActiveThought).</param>
    /// <param name="interactionContext">The interaction context (for UI control).</param>
    /// <param name="aiChatStateService">The AI chat state service (for setting the pending script).</param>
    /// <param name="clientInfo">Optional client info for user settings (e.g., preferred display mode).</param>
    public static async Task ExecuteAsync(
        AiScript script,
        BrainContext brainContext,
        IInteractionContext interactionContext,
        AiChatStateService aiChatStateService,
        VulcanClientInfo? clientInfo = null)
    {
        // Missing dependencies end the call quietly, without opening the chat or setting a script.
        if (brainContext == null || interactionContext == null || aiChatStateService == null)
        {
            return;
        }

        // Check if chat is already visible
        bool isChatVisible = interactionContext.AiChatDisplayMode == WelreLio.Core.Model.AiChatDisplayMode.Dialog ||
                             (interactionContext.AiChatDisplayMode == WelreLio.Core.Model.AiChatDisplayMode.Sidebar &&
                              interactionContext.ToolsPanelType == ToolsPanelType.AiChat &&
                              !interactionContext.ToolsPanelHidden);

        // The chat counts as visible in Dialog mode, or in Sidebar mode when the tools panel shows
        // AiChat and is not hidden.
        if (!isChatVisible)
        {
            // Open the AI chat panel in user's preferred display mode
            var preferredMode = GetPreferredDisplayMode(clientInfo);

            // Switching to the preferred mode is what opens the chat. When the mode already
            // matches, the AiChat tools panel is selected instead.
            if (interactionContext.AiChatDisplayMode != preferredMode)
            {
                interactionContext.SetAiChatDisplayMode(preferredMode);
            }
            else
            {
                interactionContext.SetToolsPanel(WelreLio.Core.Model.ToolsPanelType.AiChat);
            }

            // Small delay to allow the UI to update
            await Task.Delay(50);
        }

        // Get the state for this chat session and set the pending script
        var state = aiChatStateService.GetOrCreateState(brainContext.Brain.Id, interactionContext.InstanceId);
        // State is keyed by brain id and interaction instance id, so each instance holds its own
        // pending script.
        state.PendingScript = script;
    }

    /// <summary>
    /// Gets the user's preferred AI chat display mode, with fallback to sensible default.
    /// </summary>
    private static WelreLio.Core.Model.AiChatDisplayMode GetPreferredDisplayMode(VulcanClientInfo? clientInfo)
    {
        var setting = clientInfo?.UserSettings?.AiChatDefaultDisplayMode;

        // Any setting that is empty or fails to parse as a mode name falls back to Sidebar.
        if (!string.IsNullOrEmpty(setting) && Enum.TryParse<WelreLio.Core.Model.AiChatDisplayMode>(setting, out var mode))
        {
            return mode;
        }

        // Default to tools panel on all platforms
        return WelreLio.Core.Model.AiChatDisplayMode.Sidebar;
    }

    /// <summary>
    /// Substitutes template variables in instructions with actual values.
    /// Supports {ActiveThought}, {ActiveThoughtId} and {BrainName}.
    /// </summary>
    public static string SubstituteVariables(string instructions, BrainContext brainContext)
    {
        // Null or empty instructions are returned unchanged, so null stays null.
        if (string.IsNullOrEmpty(instructions) || brainContext == null)
        {
            return instructions;
        }

        var activeThought = brainContext.ActiveThought;
        // Missing values become empty strings. "{ActiveThought}" does not match inside
        // "{ActiveThoughtId}" because the closing brace differs, so the order of these two
        // replacements does not matter.
        var result = instructions
            .Replace("{ActiveThought}", activeThought?.CleanedUpName ?? "")
            .Replace("{ActiveThoughtId}", activeThought?.Id.ToString() ?? "")
            .Replace("{BrainName}", brainContext.Brain?.Name ?? "");

        return result;
    }

    /// <summary>
    /// Builds instructions from blocks, substituting variables and handling conditional logic.
    /// </summary>
    public static string BuildInstructionsFromBlocks(
        List<InstructionBlock> blocks,
        BrainContext brainContext,
        Dictionary<string, string>? parameterValues)
    {
        if (blocks == null || blocks.Count == 0)
        {
            return string.Empty;
        }

        var parts = new List<string>();
        ProcessBlocks(blocks, brainContext, parameterValues, parts);
        // Paragraphs are separated by one blank line, so ["A", "B"] becomes "A\n\nB".
        return string.Join("\n\n", parts);
    }

    private static void ProcessBlocks(
        List<InstructionBlock> blocks,
        BrainContext brainContext,
        Dictionary<string, string>? parameterValues,
        List<string> parts)
    {
        var i = 0;
        while (i < blocks.Count)
        {
            var block = blocks[i];
            if (block.Type == InstructionBlockType.Text)
            {
                // Built-in variables are replaced before parameters, so a parameter named
                // ActiveThought never reaches its placeholder. For example, with tone=formal, "Be
                // {tone}" becomes "Be formal".
                var text = SubstituteVariables(block.Text ?? "", brainContext);

                if (parameterValues != null)
                {
                    foreach (var kvp in parameterValues)
                    {
                        text = text.Replace("{" + kvp.Key + "}", kvp.Value);
                    }
                }

                // Texts that are blank after substitution add no paragraph.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    parts.Add(text.Trim());
                }
                i++;
            }
            else if (block.Type == InstructionBlockType.If)
            {
                i = ProcessConditionalChain(blocks, i, brainContext, parameterValues, parts);
            }
            else
            {
                // An ElseIf or Else with no If before it at this level is skipped along with its
                // children.
                i++;
            }
        }
    }

    private static int ProcessConditionalChain(
        List<InstructionBlock> blocks,
        int startIndex,
        BrainContext brainContext,
        Dictionary<string, string>? parameterValues,
        List<string> parts)
    {
        // The returned end index covers the whole chain, so the caller resumes after the final
        // ElseIf or Else.
        var chainEnd = AiScriptConditionalChain.GetChainEndIndex(blocks, startIndex);
        var branchMatched = false;

        for (var i = startIndex; i < chainEnd; i++)
        {
            var block = blocks[i];
            if (block.Type == InstructionBlockType.If || block.Type == InstructionBlockType.ElseIf)
            {
                if (block.Type == InstructionBlockType.ElseIf && i == startIndex)
                {
                    return Math.Min(startIndex + 1, blocks.Count);
                }

                // After a match, later conditions are not evaluated. With tone=casual, in If
                // tone==formal / ElseIf tone==casual / Else, only the ElseIf children are emitted.
                if (!branchMatched && EvaluateCondition(block.Condition, parameterValues))
                {
                    branchMatched = true;
                    if (block.Children != null && block.Children.Count > 0)
                    {
                        ProcessBlocks(block.Children, brainContext, parameterValues, parts);
                    }
                }
            }
            else if (block.Type == InstructionBlockType.Else)
            {
                // Else contributes only when no earlier branch matched.
                if (!branchMatched && block.Children != null && block.Children.Count > 0)
                {
                    ProcessBlocks(block.Children, brainContext, parameterValues, parts);
                }
            }
        }

        return chainEnd;
    }

    /// <summary>
    /// Null conditions, compounds with no sub-conditions, and compounds whose operator is neither
    /// And nor Or all return false. And stops at the first false and Or at the first true.
    /// </summary>
    public static bool EvaluateCondition(BlockCondition? condition, Dictionary<string, string>? parameterValues)
    {
        if (condition == null)
        {
            return false;
        }

        if (condition.IsCompound)
        {
            if (condition.Conditions == null || condition.Conditions.Count == 0)
            {
                return false;
            }

            if (condition.Operator == ConditionOperator.And)
            {
                foreach (var c in condition.Conditions)
                {
                    if (!EvaluateCondition(c, parameterValues))
                        return false;
                }
                return true;
            }
            else if (condition.Operator == ConditionOperator.Or)
            {
                foreach (var c in condition.Conditions)
                {
                    if (EvaluateCondition(c, parameterValues))
                        return true;
                }
                return false;
            }

            return false;
        }

        if (string.IsNullOrEmpty(condition.ParameterId))
        {
            return false;
        }

        string? paramValue = null;
        // A null dictionary or a missing key leaves paramValue null. So a missing parameter equals
        // a null Value, and NotEquals "x" is true for it.
        parameterValues?.TryGetValue(condition.ParameterId, out paramValue);

        var compareValue = condition.Value;
        // The comparison ignores case, so "Formal" matches "formal".
        var matches = string.Equals(paramValue, compareValue, StringComparison.OrdinalIgnoreCase);

        // A simple condition with the operator And or Or evaluates to false.
        return condition.Operator switch
        {
            ConditionOperator.Equals => matches,
            ConditionOperator.NotEquals => !matches,
            _ => false
        };
    }

    public static string GetFirstTextPreview(List<InstructionBlock> blocks, int maxLength = 80)
    {
        if (blocks == null || blocks.Count == 0)
        {
            return "";
        }

        foreach (var block in blocks)
        {
            if (block.Type == InstructionBlockType.Text && !string.IsNullOrWhiteSpace(block.Text))
            {
                // Line breaks become spaces, so "a\r\nb" becomes "a b".
                var preview = block.Text.Replace("\n", " ").Replace("\r", "");
                // With maxLength 80 and a 100-character text, the first 77 characters plus "..."
                // give 80.
                return preview.Length > maxLength
                    ? preview.Substring(0, maxLength - 3) + "..."
                    : preview;
            }

            // A block's children are searched only when the block itself gave no preview, whatever
            // the branch conditions are.
            if (block.Children != null && block.Children.Count > 0)
            {
                var childPreview = GetFirstTextPreview(block.Children, maxLength);
                if (!string.IsNullOrEmpty(childPreview))
                {
                    return childPreview;
                }
            }
        }

        return "";
    }
}
