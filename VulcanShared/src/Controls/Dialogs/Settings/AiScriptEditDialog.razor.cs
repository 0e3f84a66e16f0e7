/*
 * Backs a dialog that edits an AI script in two interchangeable forms: a visual list of blocks
 * (text blocks and If/ElseIf/Else chains whose conditions test parameters) and a text code editor.
 * Switching to code serializes the blocks with AiScriptCodeSerializer, and switching back parses
 * the text with AiScriptCodeParser; a canonical serialization of the last source text lets
 * unchanged code keep its own formatting. A live HTML preview substitutes placeholders and
 * evaluates conditions against per-parameter preview values. The methods share _blocks,
 * _parameters, _previewValues, the code-editor text fields and several "initialized" flags, which
 * are cleared so the matching editor is set up again on the next render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Text.Json;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Services;

namespace VulcanShared.Controls.Dialogs.Settings;

public partial class AiScriptEditDialog : VenusComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Projects blocks to their types in list order, e.g. [Text, If, Else] gives [Text, If, Else].
    /// </summary>
    private static List<InstructionBlockType> GetBlockTypeSequence(List<EditorBlock> blocks)
    {
        return blocks.Select(b => b.Type).ToList();
    }

    /// <summary>
    /// Returns the If block plus the ElseIf/Else blocks that directly follow it in its containing
    /// list, or an empty list when the block is not an If or cannot be found there. For [Text, If,
    /// ElseIf, Else, ElseIf], starting at the If gives [If, ElseIf, Else]: the walk stops after the
    /// Else, so the trailing ElseIf starts nothing.
    /// </summary>
    private List<EditorBlock> GetConditionalChain(EditorBlock ifBlock)
    {
        var chain = new List<EditorBlock>();
        if (ifBlock.Type != InstructionBlockType.If)
            return chain;

        var containingList = GetContainingList(ifBlock);
        if (containingList == null)
            return chain;

        var startIndex = containingList.IndexOf(ifBlock);
        if (startIndex < 0)
            return chain;

        chain.Add(ifBlock);

        for (var i = startIndex + 1; i < containingList.Count; i++)
        {
            var nextBlock = containingList[i];
            // Any non-ElseIf/Else block ends the chain, so a Text block between an If and an
            // ElseIf detaches the ElseIf.
            if (nextBlock.Type != InstructionBlockType.ElseIf && nextBlock.Type != InstructionBlockType.Else)
                break;
            
            chain.Add(nextBlock);
            if (nextBlock.Type == InstructionBlockType.Else)
                break;
        }

        return chain;
    }

    /// <summary>
    /// Merges built-in variables with the script's parameters and keeps those whose Id or
    /// Description contains the search text, ignoring case; an empty or null search returns
    /// everything.
    /// </summary>
    private IEnumerable<VariableInfo> GetFilteredVariables()
    {
        var searchLower = _insertMenuSearch?.ToLowerInvariant() ?? "";
        // Each parameter is wrapped with its label, or its id when the label is empty, and false
        // as the third argument.
        var allVars = _builtInVariables.Concat(_parameters.Select(p => new VariableInfo(p.Id, string.IsNullOrEmpty(p.Label) ? p.Id : p.Label, false)));
        
        if (string.IsNullOrEmpty(searchLower))
            return allVars;
            
        return allVars.Where(v => v.Id.ToLowerInvariant().Contains(searchLower) || v.Description.ToLowerInvariant().Contains(searchLower));
    }

    /// <summary>
    /// Takes at most two built-ins followed by at most two parameters, so the quick list holds up
    /// to four entries.
    /// </summary>
    private IEnumerable<VariableInfo> GetQuickAddVariables()
    {
        var builtInFirst = _builtInVariables.Take(2);
        var paramFirst = _parameters.Take(2).Select(p => new VariableInfo(p.Id, string.IsNullOrEmpty(p.Label) ? p.Id : p.Label, false));
        
        return builtInFirst.Concat(paramFirst);
    }

    private async Task InsertVariableFromMenu(VariableInfo variable)
    {
        // The insertion is done in the browser: every text block's id is passed to the JS helper
        // together with the variable id and its built-in flag.
        var blockIds = GetAllTextBlocks().Select(b => b.Id).ToArray();
        await VulcanJS.AiChatUtilsInvokeVoidAsync("insertScriptVariableInBlocks", blockIds, variable.Id, variable.IsBuiltIn);
        _insertMenuRef?.HideMenu();
        _insertMenuSearch = "";
        StateHasChanged();
    }

    private void OnInsertMenuOpened()
    {
        _insertMenuSearch = "";
    }

    private void OnInsertMenuClosed()
    {
        _insertMenuSearch = "";
    }

    private void SwitchToInstructionsTab()
    {
        // Only the flag for the currently active editor is cleared, so that editor is initialized
        // again when the Instructions tab renders.
        _activeTab = Tab.Instructions;
        if (_editorMode == EditorMode.Visual)
            _editorInitialized = false;
        else
            _codeEditorInitialized = false;
        _codeGuideExampleInitialized = false;
    }

    private string GetCodeGuideExampleText()
    {
        var encoded = Localizer["AiScriptEditDialog.CodeGuideExampleCode"];
        // The localized example is stored HTML-encoded and is decoded here before being shown.
        return System.Net.WebUtility.HtmlDecode(encoded);
    }

    private async Task ToggleEditorModeAsync()
    {
        if (_editorMode == EditorMode.Visual)
            await SwitchToCodeModeAsync();
        else
            await SwitchToVisualModeAsync();
    }

    private async Task SwitchToCodeModeAsync()
    {
        // DOM text is pulled into _blocks first; without this, text typed since the last sync
        // would be missing from the serialized code.
        await SyncTextBlocksFromDomAsync();
        var instructionBlocks = MapEditorBlocksToInstruction(_blocks);
        var serialized = AiScriptCodeSerializer.Serialize(
            instructionBlocks,
            _parameters,
            formatting: null,
            name: _scriptName,
            webSearchEnabled: _webSearchEnabled ? true : null,
            reasoningEnabled: _reasoningEnabled ? true : null);

        // If the last source text, reduced to canonical form, equals the fresh serialization, the
        // model did not change since that text was parsed, so the user's own layout is restored.
        // Example: code with extra blank lines, switched to visual and back without edits,
        // reappears with its blank lines.
        var sourceCanonical = GetCodeEditorSourceCanonical();
        if (sourceCanonical != null && _codeEditorSourceText != null && string.Equals(sourceCanonical, serialized, StringComparison.Ordinal))
        {
            _codeEditorText = _codeEditorSourceText;
        }
        else
        {
            _codeEditorText = serialized;
            _codeEditorSourceText = serialized;
            _codeEditorSourceCanonical = serialized;
        }

        _codeErrors = [];
        _editorMode = EditorMode.Code;
        _codeEditorInitialized = false;
        _codeGuideExampleInitialized = false;
        StateHasChanged();
    }

    private async Task SwitchToVisualModeAsync()
    {
        // Parse errors are stored either way; on failure the mode stays Code so the errors can be
        // shown and the text is not lost.
        var currentText = await GetCodeEditorTextAsync();
        var result = AiScriptCodeParser.Parse(currentText);
        _codeErrors = result.Errors;

        if (!result.IsValid)
        {
            StateHasChanged();
            return;
        }

        ApplyParsedCodeResult(result);
        _codeEditorSourceText = currentText;
        var instructionBlocks = result.Blocks ?? [];
        // Serialized after ApplyParsedCodeResult, so a name or flags given in the code are already
        // in _scriptName and the flags; this canonical text is what SwitchToCodeModeAsync compares
        // against.
        _codeEditorSourceCanonical = AiScriptCodeSerializer.Serialize(
            instructionBlocks,
            result.Parameters ?? [],
            formatting: null,
            name: _scriptName,
            webSearchEnabled: _webSearchEnabled ? true : null,
            reasoningEnabled: _reasoningEnabled ? true : null);
        _editorMode = EditorMode.Visual;
        _editorInitialized = false;
        StateHasChanged();
    }

    private string GetEditorModeLabelClasses(EditorMode mode)
    {
        return _editorMode == mode
            ? "text-vapp-text-primary font-medium"
            : "text-vapp-text-dim";
    }

    private string GetWordWrapButtonClasses()
    {
        return _codeWordWrapEnabled
            ? "flex items-center gap-1 px-2 py-1 rounded-md border text-xs font-medium transition-colors focus-visible:outline-none border-vapp-accent-primary/50 text-vapp-accent-primary bg-vapp-accent-primary/10"
            : "flex items-center gap-1 px-2 py-1 rounded-md border text-xs font-medium transition-colors focus-visible:outline-none border-vapp-border text-vapp-text-dim hover:text-vapp-text-primary hover:bg-vapp-elevated-3";
    }

    private string GetVimModeButtonClasses()
    {
        return _codeVimEnabled
            ? "flex items-center gap-1 px-1.5 py-0.5 rounded-md border text-xs font-medium transition-colors focus-visible:outline-none border-vapp-accent-primary/50 text-vapp-accent-primary bg-vapp-accent-primary/10"
            : "flex items-center gap-1 px-1.5 py-0.5 rounded-md border text-xs font-medium transition-colors focus-visible:outline-none border-vapp-border text-vapp-text-dim hover:text-vapp-text-primary hover:bg-vapp-elevated-3";
    }

    private string GetCodeGuideButtonClasses()
    {
        return _showCodeGuidePanel
            ? "flex items-center gap-1 px-2 py-1 rounded-md border text-xs font-medium transition-colors focus-visible:outline-none border-vapp-accent-secondary/50 text-vapp-accent-secondary bg-vapp-accent-secondary/10"
            : "flex items-center gap-1 px-2 py-1 rounded-md border text-xs font-medium transition-colors focus-visible:outline-none border-vapp-border text-vapp-text-dim hover:text-vapp-text-primary hover:bg-vapp-elevated-3";
    }

    private string GetVimModeStatusLabel()
    {
        // A null mode counts as insert, and any unrecognized value also falls through to the
        // insert label.
        var normalized = _codeVimMode?.Trim().ToLowerInvariant() ?? "insert";
        return normalized switch
        {
            "normal" => "-- NORMAL --",
            "visual" => "-- VISUAL --",
            "visual-line" => "-- VISUAL LINE --",
            _ => "-- INSERT --"
        };
    }

    private string GetVimStatusTextClasses()
    {
        // Uses the same normalization as GetVimModeStatusLabel, so the label and its color always
        // agree.
        var normalized = _codeVimMode?.Trim().ToLowerInvariant() ?? "insert";
        return normalized switch
        {
            "normal" => "text-vapp-text-primary",
            "visual" => "text-vapp-accent-warning",
            "visual-line" => "text-vapp-accent-warning",
            _ => "text-vapp-accent-primary"
        };
    }

    private async Task ToggleCodeWordWrapAsync()
    {
        // Word wrap only applies to the code editor; the JS call asks it to redo its layout after
        // the change.
        if (_editorMode != EditorMode.Code)
            return;

        _codeWordWrapEnabled = !_codeWordWrapEnabled;
        await VulcanJS.AiChatUtilsInvokeVoidAsync("refreshScriptCodeEditorLayout", CodeEditorElementId);
    }

    private async Task ToggleCodeVimModeAsync()
    {
        if (_editorMode != EditorMode.Code)
            return;

        _codeVimEnabled = !_codeVimEnabled;
        // Enabling vim starts in normal mode; disabling reports insert, which restores the default
        // status label.
        _codeVimMode = _codeVimEnabled ? "normal" : "insert";
        await VulcanJS.AiChatUtilsInvokeVoidAsync("setScriptCodeEditorVimMode", CodeEditorElementId, _codeVimEnabled, _codeVimMode);
        StateHasChanged();
    }

    private void ToggleCodeGuidePanel()
    {
        if (_editorMode != EditorMode.Code)
            return;

        _showCodeGuidePanel = !_showCodeGuidePanel;

        // Opening the panel clears the example's flag so the example is set up again when it
        // renders.
        if (_showCodeGuidePanel)
            _codeGuideExampleInitialized = false;

        StateHasChanged();
    }

    private async Task<string> GetCodeEditorTextAsync()
    {
        // While the dialog is hidden the cached text is used instead of calling into JS; a null
        // reply from JS also falls back to the cache.
        if (!_baseDialog.IsShowing)
            return _codeEditorText;

        return await VulcanJS.AiChatUtilsInvokeAsync<string>("getScriptCodeEditorText", CodeEditorElementId) ?? _codeEditorText;
    }

    /// <summary>
    /// Replaces parameters and blocks wholesale, clears collapse state and block menu references,
    /// and cancels any parameter edit, since old indexes and block ids no longer apply.
    /// </summary>
    private void ApplyParsedCodeResult(AiScriptCodeParseResult result)
    {
        _parameters = result.Parameters?.ToList() ?? [];
        _blocks = MapInstructionBlocksToEditor(result.Blocks ?? [], null);
        _collapsedBlocks.Clear();
        _blockMenuRefs.Clear();
        _editorInitialized = false;
        _editingParameterIndex = -1;
        _editingParameterBackup = null;
        _isEditingNewParameter = false;

        UpdatePreviewValuesForParameters();

        // Name and flags are overwritten only when the parsed code states them; otherwise the
        // dialog's current values stay.
        if (result.Name is not null)
            _scriptName = result.Name;
        if (result.WebSearchEnabled.HasValue)
            _webSearchEnabled = result.WebSearchEnabled.Value;
        if (result.ReasoningEnabled.HasValue)
            _reasoningEnabled = result.ReasoningEnabled.Value;
    }

    /// <summary>
    /// Rebuilds preview values for conditionable parameters only, dropping entries for any others.
    /// A value still equal to its old default follows the new default; a value the user picked is
    /// kept. Example: options [A, B] with preview A (the default) becoming [C, D] gives C, whereas
    /// a user-picked B stays B.
    /// </summary>
    private void UpdatePreviewValuesForParameters()
    {
        var preservedValues = new Dictionary<string, string>();
        var defaultValues = new Dictionary<string, string>();
        foreach (var param in _parameters.Where(IsConditionableParam))
        {
            var defaultValue = GetDefaultConditionValue(param);
            defaultValues[param.Id] = defaultValue;

            if (_previewValues.TryGetValue(param.Id, out var existingValue))
            {
                // With no recorded previous default, the new default stands in, so an existing
                // value equal to it is treated as untouched.
                var previousDefault = _previewDefaults.TryGetValue(param.Id, out var prevDef) ? prevDef : defaultValue;
                if (string.Equals(existingValue, previousDefault, StringComparison.Ordinal))
                    preservedValues[param.Id] = defaultValue;
                else
                    preservedValues[param.Id] = existingValue;
            }
            else
            {
                preservedValues[param.Id] = defaultValue;
            }
        }
        _previewValues = preservedValues;
        _previewDefaults = defaultValues;
    }

    /// <summary>
    /// Regenerates the code text from the model, making it both the source and the canonical text
    /// so no earlier formatting is preserved; does nothing outside code mode.
    /// </summary>
    private void RefreshCodeEditorFromModel()
    {
        if (_editorMode != EditorMode.Code)
            return;

        var instructionBlocks = MapEditorBlocksToInstruction(_blocks);
        _codeEditorText = AiScriptCodeSerializer.Serialize(
            instructionBlocks,
            _parameters,
            formatting: null,
            name: _scriptName,
            webSearchEnabled: _webSearchEnabled ? true : null,
            reasoningEnabled: _reasoningEnabled ? true : null);
        _codeEditorSourceText = _codeEditorText;
        _codeEditorSourceCanonical = _codeEditorText;
        _codeErrors = [];
        _codeEditorInitialized = false;
    }

    /// <summary>
    /// Returns null when there is no source text to preserve, the cached canonical form when
    /// present, and otherwise parses the source and serializes it. Invalid source clears both
    /// fields, so SwitchToCodeModeAsync falls back to the freshly serialized text.
    /// </summary>
    private string GetCodeEditorSourceCanonical()
    {
        if (string.IsNullOrWhiteSpace(_codeEditorSourceText))
            return null;
        if (!string.IsNullOrEmpty(_codeEditorSourceCanonical))
            return _codeEditorSourceCanonical;

        var result = AiScriptCodeParser.Parse(_codeEditorSourceText);
        if (!result.IsValid)
        {
            _codeEditorSourceText = null;
            _codeEditorSourceCanonical = null;
            return null;
        }

        var blocks = result.Blocks ?? [];
        var parameters = result.Parameters ?? [];
        // Name and flags missing from the parsed text fall back to the dialog's current values,
        // matching how they are serialized in SwitchToCodeModeAsync.
        var scriptName = result.Name ?? _scriptName;
        var webSearch = result.WebSearchEnabled ?? (_webSearchEnabled ? true : null);
        var reasoning = result.ReasoningEnabled ?? (_reasoningEnabled ? true : null);
        _codeEditorSourceCanonical = AiScriptCodeSerializer.Serialize(blocks, parameters, formatting: null, name: scriptName, webSearchEnabled: webSearch, reasoningEnabled: reasoning);
        return _codeEditorSourceCanonical;
    }

    private void AddConditionFromMenu()
    {
        AddCondition();
        _insertMenuRef?.HideMenu();
        _insertMenuSearch = "";
    }

    private void AddTextBlockFromMenu()
    {
        AddTextBlock();
        _insertMenuRef?.HideMenu();
        _insertMenuSearch = "";
    }

    /// <summary>
    /// A new empty text block goes at the end of the top-level list, and the visual editor is
    /// flagged for setup again.
    /// </summary>
    private void AddTextBlock()
    {
        _blocks.Add(new EditorBlock
        {
            Type = InstructionBlockType.Text,
            Text = ""
        });
        _editorInitialized = false;
        StateHasChanged();
    }

    private async Task ToggleBlockCollapseAsync(string blockId)
    {
        // Expanding clears the editor flag so the block's content is set up again; collapsing
        // first syncs DOM text so edits made in the block reach the model.
        if (_collapsedBlocks.Contains(blockId))
        {
            _collapsedBlocks.Remove(blockId);
            _editorInitialized = false;
        }
        else
        {
            await SyncTextBlocksFromDomAsync();
            _collapsedBlocks.Add(blockId);
        }
        StateHasChanged();
    }

    private string RenderPreviewHtml()
    {
        var parts = new List<string>();
        RenderPreviewBlocksRecursive(_blocks, parts);
        return string.Join("\n", parts);
    }

    /// <summary>
    /// Walks the list by index: Text blocks render directly, an If hands over to
    /// RenderPreviewConditionalChain, which returns the index just past its chain, and an ElseIf or
    /// Else reached on its own is skipped.
    /// </summary>
    private void RenderPreviewBlocksRecursive(List<EditorBlock> blocks, List<string> parts)
    {
        var i = 0;
        while (i < blocks.Count)
        {
            var block = blocks[i];
            if (block.Type == InstructionBlockType.Text)
            {
                // Text is HTML-encoded before placeholders are replaced, so markup typed into a
                // block shows as text while the inserted highlight spans remain real HTML; the
                // substituted values are encoded too.
                var content = System.Web.HttpUtility.HtmlEncode(block.Text);
                // Placeholder values come from the active thought and brain when available,
                // otherwise from localized or fixed sample values.
                var dummyThought = BrainContext?.ActiveThought?.CleanedUpName ?? Localizer["AiScriptEditDialog.PreviewActiveThought"];
                var dummyThoughtId = BrainContext?.ActiveThought?.Id.ToString() ?? "abc123";
                var dummyBrainName = BrainContext?.Brain?.Name ?? Localizer["AiScriptEditDialog.PreviewBrainName"];
                content = content.Replace("{ActiveThought}", $"<span class=\"text-vapp-accent-primary\">{System.Web.HttpUtility.HtmlEncode(dummyThought)}</span>");
                content = content.Replace("{ActiveThoughtId}", $"<span class=\"text-vapp-accent-primary\">{System.Web.HttpUtility.HtmlEncode(dummyThoughtId)}</span>");
                content = content.Replace("{BrainName}", $"<span class=\"text-vapp-accent-primary\">{System.Web.HttpUtility.HtmlEncode(dummyBrainName)}</span>");

                foreach (var param in _parameters)
                {
                    // Uses the preview value, else the first option, else the parameter id. A
                    // parameter with id "tone" replaces "{tone}"; braces survive HTML encoding, so
                    // the match still works.
                    var value = _previewValues.TryGetValue(param.Id, out var pv) ? pv : (param.Options.Count > 0 ? param.Options.First() : param.Id);
                    content = content.Replace($"{{{param.Id}}}", $"<span class=\"text-vapp-accent-secondary\">{System.Web.HttpUtility.HtmlEncode(value)}</span>");
                }

                // Blank results add nothing; newlines become <br /> so line breaks show in the
                // rendered preview.
                if (!string.IsNullOrWhiteSpace(content))
                {
                    content = content.Replace("\n", "<br />");
                    parts.Add($"<div class=\"text-vapp-text-primary\">{content}</div>");
                }

                i++;
            }
            else if (block.Type == InstructionBlockType.If)
            {
                i = RenderPreviewConditionalChain(blocks, i, parts);
            }
            else
            {
                i++;
            }
        }
    }

    /// <summary>
    /// Renders only the first If/ElseIf whose condition holds, or the Else if none does, and
    /// returns the index after the chain. Example: If(false), ElseIf(true), Else starting at index
    /// 3 renders the ElseIf's children and returns 6.
    /// </summary>
    private int RenderPreviewConditionalChain(List<EditorBlock> blocks, int startIndex, List<string> parts)
    {
        if (startIndex < 0 || startIndex >= blocks.Count || blocks[startIndex].Type != InstructionBlockType.If)
            return Math.Min(startIndex + 1, blocks.Count);

        var chain = GetConditionalChain(blocks[startIndex]);
        if (chain.Count == 0)
            return Math.Min(startIndex + 1, blocks.Count);

        // Clamped so the caller's loop never runs past the list even if the chain length does not
        // fit.
        var nextIndex = Math.Min(startIndex + chain.Count, blocks.Count);
        var branchTaken = false;

        foreach (var chainBlock in chain)
        {
            if (chainBlock.Type == InstructionBlockType.If || chainBlock.Type == InstructionBlockType.ElseIf)
            {
                if (!branchTaken && EvaluatePreviewCondition(chainBlock.Condition))
                {
                    branchTaken = true;
                    if (chainBlock.Children.Count > 0)
                    {
                        parts.Add($"<div class=\"border-l-2 border-vapp-accent-warning/50 pl-3 my-2\">");
                        RenderPreviewBlocksRecursive(chainBlock.Children, parts);
                        parts.Add($"</div>");
                    }
                }
            }
            else if (chainBlock.Type == InstructionBlockType.Else)
            {
                if (!branchTaken && chainBlock.Children.Count > 0)
                {
                    parts.Add($"<div class=\"border-l-2 border-vapp-accent-warning/50 pl-3 my-2\">");
                    RenderPreviewBlocksRecursive(chainBlock.Children, parts);
                    parts.Add($"</div>");
                }
            }
        }

        return nextIndex;
    }

    /// <summary>
    /// Null conditions, compound conditions without sub-conditions, and operators other than the
    /// handled ones all evaluate to false.
    /// </summary>
    private bool EvaluatePreviewCondition(EditorCondition condition)
    {
        if (condition == null)
            return false;

        if (condition.IsCompound)
        {
            if (condition.SubConditions == null || condition.SubConditions.Count == 0)
                return false;

            // And needs every sub-condition to hold, Or needs at least one; sub-conditions are
            // evaluated by this same method, so nesting is allowed.
            if (condition.Operator == ConditionOperator.And)
                return condition.SubConditions.All(EvaluatePreviewCondition);
            if (condition.Operator == ConditionOperator.Or)
                return condition.SubConditions.Any(EvaluatePreviewCondition);
            
            return false;
        }

        if (string.IsNullOrEmpty(condition.ParameterId))
            return false;

        string previewValue = null;
        if (_previewValues.TryGetValue(condition.ParameterId, out var pv))
        {
            previewValue = pv;
        }
        else
        {
            // Without a stored preview value, the parameter's first option is used; an unknown
            // parameter leaves the value null, which only NotEquals against a non-null value can
            // satisfy.
            var param = _parameters.FirstOrDefault(p => p.Id == condition.ParameterId);
            previewValue = param?.Options.FirstOrDefault();
        }

        // Comparison ignores case, e.g. preview "Formal" against value "formal" satisfies Equals.
        var match = string.Equals(previewValue, condition.Value, StringComparison.OrdinalIgnoreCase);
        return condition.Operator switch
        {
            ConditionOperator.Equals => match,
            ConditionOperator.NotEquals => !match,
            _ => false
        };
    }

    private IEnumerable<SelectDropDownControl.SelectOption<object>> GetPreviewParameterOptions(AiScriptParameter param)
    {
        // Blank options are skipped; each remaining option string is passed as both constructor
        // arguments.
        foreach (var opt in param.Options.Where(o => !string.IsNullOrWhiteSpace(o)))
            yield return new SelectDropDownControl.SelectOption<object>(opt, opt);
    }

    private void UpdatePreviewValue(string paramId, string value)
    {
        _previewValues[paramId] = value;
        StateHasChanged();
    }

    private void AddParameter()
    {
        // The id is built from the count, so with two parameters the new one is "param3"; it
        // starts as a required Choice with no options.
        _parameters.Add(new AiScriptParameter
        {
            Id = $"param{_parameters.Count + 1}",
            Label = "",
            Type = ScriptParameterType.Choice,
            Options = new List<string>(),
            Required = true
        });
        StartEditingParameter(_parameters.Count - 1);
        // Must follow StartEditingParameter, which resets this flag to false.
        _isEditingNewParameter = true;
        // Keeps the code editor in step when the parameter is added while in code mode.
        RefreshCodeEditorFromModel();
    }

    private void CreateParameterFromMenu()
    {
        _insertMenuRef?.HideMenu();
        _insertMenuSearch = "";
        _activeTab = Tab.Parameters;
        AddParameter();
    }

    private void CreateParameterFromCondition()
    {
        _activeTab = Tab.Parameters;
        AddParameter();
    }

    private void EditFirstParameterChoices()
    {
        _activeTab = Tab.Parameters;
        // Prefers the first Choice parameter with no options, then any Choice parameter, then the
        // first parameter; with no parameters it only switches tab.
        var index = _parameters.FindIndex(p => p.Type == ScriptParameterType.Choice && (p.Options == null || p.Options.Count == 0));
        if (index < 0)
            index = _parameters.FindIndex(p => p.Type == ScriptParameterType.Choice);
        if (index < 0 && _parameters.Count > 0)
            index = 0;

        if (index >= 0)
            StartEditingParameter(index);
    }

    /// <summary>
    /// An existing condition is left alone; otherwise an Equals test on the first conditionable
    /// parameter and its default value is set, and the block stays without a condition when no
    /// parameter qualifies.
    /// </summary>
    private void EnsureBlockHasCondition(EditorBlock block)
    {
        if (block.Condition != null)
            return;

        var param = GetFirstConditionableParam();
        if (param == null)
            return;

        block.Condition = new EditorCondition
        {
            Operator = ConditionOperator.Equals,
            ParameterId = param.Id,
            Value = GetDefaultConditionValue(param)
        };
    }

    /// <summary>
    /// Text parameters can always be tested; Choice parameters only once they have options.
    /// </summary>
    private bool IsConditionableParam(AiScriptParameter param) =>
        param.Type == ScriptParameterType.Text || (param.Type == ScriptParameterType.Choice && param.Options.Count > 0);

    private AiScriptParameter GetFirstConditionableParam() =>
        _parameters.FirstOrDefault(IsConditionableParam);

    private bool HasConditionableParams() =>
        _parameters.Any(IsConditionableParam);

    /// <summary>
    /// Choice parameters use DefaultValue only when it is one of the options, else the first
    /// option; e.g. options [Low, High] with default "Medium" gives "Low". Other types use
    /// DefaultValue or an empty string.
    /// </summary>
    private string GetDefaultConditionValue(AiScriptParameter param)
    {
        if (param.Type == ScriptParameterType.Choice && param.Options.Count > 0)
        {
            if (!string.IsNullOrEmpty(param.DefaultValue) && param.Options.Contains(param.DefaultValue))
                return param.DefaultValue;
            return param.Options.First();
        }
        return param.DefaultValue ?? "";
    }

    /// <summary>
    /// Out-of-range indexes are ignored. The backup gets its own options list, so later edits to
    /// the parameter's options do not change the copy kept for undoing the edit.
    /// </summary>
    private void StartEditingParameter(int index)
    {
        if (index < 0 || index >= _parameters.Count)
            return;

        _isEditingNewParameter = false;
        var param = _parameters[index];
        _editingParameterBackup = new AiScriptParameter
        {
            Id = param.Id,
            Label = param.Label,
            Type = param.Type,
            Options = new List<string>(param.Options ?? []),
            DefaultValue = param.DefaultValue,
            Required = param.Required,
            Placeholder = param.Placeholder
        };
        _editingParameterIndex = index;
        StateHasChanged();
    }
}
