using System.Text.Json;
using Venus;
using Venus.Controls;
using WelreLio.Core.AI.ModelRegistry;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace VulcanShared.Controls.Dialogs.Settings;

public partial class AiScriptEditDialog : VenusComponentBase, IAsyncDisposable
{
    [Inject] private VulcanClientInfo ClientInfo { get; set; }
    [Inject] private VulcanJS VulcanJS { get; set; }
    [Inject] private WelreLio.Sys.ILocalizer Localizer { get; set; }

    private AiScript _currentScript = new();
    private bool _isNew = true;
    private string _scriptName = "";
    private string _selectedIcon = "wand-magic-sparkles";

    // Insert menu search
    private string _insertMenuSearch = "";

    // Collapsed child blocks
    private HashSet<string> _collapsedBlocks = new();

    // Preview values for condition testing
    private Dictionary<string, string> _previewValues = new();
    private Dictionary<string, string> _previewDefaults = new();

    // Built-in variables
    private readonly List<VariableInfo> _builtInVariables = new()
    {
        new("ActiveThought", "Current thought name", isBuiltIn: true),
        new("ActiveThoughtId", "Current thought ID", isBuiltIn: true),
        new("BrainName", "Current brain name", isBuiltIn: true)
    };

    // Parameter editing
    private List<AiScriptParameter> _parameters = new();
    private int _editingParameterIndex = -1;

    // Code editor state
    private bool _codeWordWrapEnabled = true;
    private string _codeVimMode = "insert";
    private string _codeEditorText = "";
    private List<AiScriptCodeError> _codeErrors = new();
    private List<EditorBlock> _blocks = new();

    // Per-block menu references
    private Dictionary<string, MenuControl> _blockMenuRefs = new();

    // Drag-to-delete state
    private bool _isDropValid = true;

    /// <summary>
    /// Updates the first condition's operator by block ID.
    /// </summary>
    private void UpdateFirstConditionOperator(string blockId, string operatorValue)
    {
        var block = FindBlockById(blockId);
        if (block?.Condition == null) return;

        if (!Enum.TryParse<ConditionOperator>(operatorValue, out var op)) return;

        if (block.Condition.IsCompound)
        {
            // Update SubConditions[0]
            if (block.Condition.SubConditions != null && block.Condition.SubConditions.Count > 0)
                block.Condition.SubConditions[0].Operator = op;
        }
        else
        {
            block.Condition.Operator = op;
        }
        StateHasChanged();
    }

    /// <summary>
    /// Updates the first condition's value by block ID.
    /// </summary>
    private void UpdateFirstConditionValue(string blockId, string value)
    {
        var block = FindBlockById(blockId);
        if (block?.Condition == null) return;

        if (block.Condition.IsCompound)
        {
            if (block.Condition.SubConditions != null && block.Condition.SubConditions.Count > 0)
                block.Condition.SubConditions[0].Value = value;
        }
        else
        {
            block.Condition.Value = value;
        }
        StateHasChanged();
    }

    /// <summary>
    /// Adds a new condition with the specified compound operator (AND or OR).
    /// If the current condition is not compound, converts it to compound first.
    /// </summary>
    private void AddConditionWithOperator(string blockId, ConditionOperator compoundOperator)
    {
        var block = FindBlockById(blockId);
        if (block?.Condition == null) return;

        // Find the first choice parameter for the new condition
        var firstChoiceParam = _parameters.FirstOrDefault(p => p.Type == ScriptParameterType.Choice);

        // For a condition that is already compound, the new operator replaces AND/OR for all
        // existing sub-conditions, not just the one being added.
        if (!block.Condition.IsCompound)
        {
            // Convert to compound condition
            var originalCondition = new EditorCondition
            {
                Operator = block.Condition.Operator,
                ParameterId = block.Condition.ParameterId,
                Value = block.Condition.Value
            };

            // Set compound operator and create sub-conditions list
            block.Condition.Operator = compoundOperator;
            // The original simple condition becomes the first sub-condition, which is why the
            // UpdateFirstCondition methods target SubConditions[0] on compound conditions.
            block.Condition.SubConditions = new List<EditorCondition> { originalCondition };
            // A compound condition keeps its operands only in SubConditions; leaving these set
            // would leave stale simple-condition data on the parent.
            block.Condition.ParameterId = null; // Clear simple condition fields
            block.Condition.Value = null;
        }
        else
        {
            // Just update the compound operator
            block.Condition.Operator = compoundOperator;
        }

        // Add new equality condition with first choice parameter
        block.Condition.SubConditions.Add(new EditorCondition
        {
            Operator = ConditionOperator.Equals,
            ParameterId = firstChoiceParam?.Id,
            Value = firstChoiceParam?.Options.FirstOrDefault() ?? ""
        });

        StateHasChanged();
    }

    /// <summary>
    /// Removes an additional condition at the specified index.
    /// </summary>
    private void RemoveAdditionalCondition(string blockId, int index)
    {
        var block = FindBlockById(blockId);
        // Index 0 is the original first condition and cannot be removed here; only the additional
        // ones from index 1 upward can.
        if (block?.Condition?.SubConditions == null || index <= 0) return;

        if (index < block.Condition.SubConditions.Count)
        {
            block.Condition.SubConditions.RemoveAt(index);

            // If only one condition remains, convert back to simple condition
            if (block.Condition.SubConditions.Count == 1)
            {
                // Collapsing back to a simple condition keeps the remaining sub-condition's
                // fields, so a single-item compound never persists.
                var remaining = block.Condition.SubConditions[0];
                block.Condition.Operator = remaining.Operator;
                block.Condition.ParameterId = remaining.ParameterId;
                block.Condition.Value = remaining.Value;
                block.Condition.SubConditions = null;
            }
            StateHasChanged();
        }
    }

    /// <summary>
    /// Switches the compound operator between AND and OR.
    /// </summary>
    private void SwitchCompoundOperator(string blockId, string operatorValue)
    {
        var block = FindBlockById(blockId);
        if (block?.Condition == null || !block.Condition.IsCompound) return;

        if (Enum.TryParse<ConditionOperator>(operatorValue, out var op))
        {
            // Only AND and OR are accepted as a compound operator; Equals or NotEquals would
            // corrupt the compound structure.
            if (op == ConditionOperator.And || op == ConditionOperator.Or)
            {
                block.Condition.Operator = op;
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Gets operator options for compound conditions (AND/OR).
    /// </summary>
    private IEnumerable<SelectDropDownControl.SelectOption<object>> GetCompoundOperatorOptions(ConditionOperator currentOperator)
    {
        yield return new SelectDropDownControl.SelectOption<object>(Localizer["AiScriptEditDialog.OperatorAnd"].ToString(), ConditionOperator.And) { IsSelected = currentOperator == ConditionOperator.And };
        yield return new SelectDropDownControl.SelectOption<object>(Localizer["AiScriptEditDialog.OperatorOr"].ToString(), ConditionOperator.Or) { IsSelected = currentOperator == ConditionOperator.Or };
    }

    /// <summary>
    /// Gets simple operator options (= or ≠).
    /// </summary>
    private IEnumerable<SelectDropDownControl.SelectOption<object>> GetSimpleOperatorOptions(ConditionOperator currentOperator)
    {
        yield return new SelectDropDownControl.SelectOption<object>("=", ConditionOperator.Equals) { IsSelected = currentOperator == ConditionOperator.Equals };
        yield return new SelectDropDownControl.SelectOption<object>("≠", ConditionOperator.NotEquals) { IsSelected = currentOperator == ConditionOperator.NotEquals };
    }

    /// <summary>
    /// Gets the parameter ID for display.
    /// </summary>
    private string GetConditionParameterLabel(string parameterId)
    {
        var param = _parameters.FirstOrDefault(p => p.Id == parameterId);
        // An id with no matching parameter, such as one that was renamed or deleted, is still
        // shown as-is, so dangling references stay visible.
        if (param == null) return parameterId ?? "";
        return param.Id;
    }

    /// <summary>
    /// Gets the label for an operator.
    /// </summary>
    private string GetOperatorLabel(ConditionOperator op) => op switch
    {
        ConditionOperator.Equals => "=",
        ConditionOperator.NotEquals => "≠",
        ConditionOperator.And => "AND",
        ConditionOperator.Or => "OR",
        _ => "="
    };

    /// <summary>
    /// Gets parameter options for condition parameter dropdown.
    /// </summary>
    private IEnumerable<SelectDropDownControl.SelectOption<object>> GetConditionParameterOptions(string currentParameterId)
    {
        foreach (var param in _parameters)
        {
            yield return new SelectDropDownControl.SelectOption<object>(param.Id, param.Id) { IsSelected = param.Id == currentParameterId };
        }
    }

    /// <summary>
    /// Gets value options for condition value dropdown based on selected parameter.
    /// </summary>
    private IEnumerable<SelectDropDownControl.SelectOption<object>> GetConditionValueOptions(string parameterId, string currentValue)
    {
        var param = _parameters.FirstOrDefault(p => p.Id == parameterId);
        if (param?.Type == ScriptParameterType.Choice)
        {
            foreach (var option in param.Options)
            {
                yield return new SelectDropDownControl.SelectOption<object>(option, option) { IsSelected = option == currentValue };
            }
        }
        else
        {
            // Text parameters have no fixed values, so a single placeholder option with an empty
            // value is offered.
            yield return new SelectDropDownControl.SelectOption<object>(Localizer["AiScriptEditDialog.TextValue"].ToString(), "");
        }
    }

    /// <summary>
    /// Keeps only letters, digits and underscores, e.g. "my-param 1" becomes "myparam1"; an id made
    /// entirely of other characters becomes empty and then fails the save check.
    /// </summary>
    private string SanitizeParameterId(string id) => string.IsNullOrEmpty(id) ? "" : new string(id.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());

    private string GetStringValue(object value) => value?.ToString() ?? string.Empty;

    /// <summary>
    /// Gets display text for parameter type.
    /// </summary>
    private string GetParameterTypeDisplay(ScriptParameterType type)
    {
        return type switch
        {
            ScriptParameterType.Choice => Localizer["AiScriptEditDialog.ParameterTypeChoice"].ToString(),
            ScriptParameterType.Text => Localizer["AiScriptEditDialog.ParameterTypeText"].ToString(),
            _ => type.ToString()
        };
    }

    /// <summary>
    /// Gets parameter type options for the select dropdown.
    /// </summary>
    private IEnumerable<SelectDropDownControl.SelectOption<object>> GetParameterTypeOptions(ScriptParameterType currentType)
    {
        yield return new SelectDropDownControl.SelectOption<object>(GetParameterTypeDisplay(ScriptParameterType.Choice), ScriptParameterType.Choice) { IsSelected = currentType == ScriptParameterType.Choice };
        yield return new SelectDropDownControl.SelectOption<object>(GetParameterTypeDisplay(ScriptParameterType.Text), ScriptParameterType.Text) { IsSelected = currentType == ScriptParameterType.Text };
    }

    /// <summary>
    /// Returns true to keep the dialog open and false only after OnSave has been invoked; every
    /// validation failure returns true without reporting which check failed.
    /// </summary>
    private async Task<bool> OnSubmitAsync()
    {
        if (string.IsNullOrWhiteSpace(_scriptName))
        {
            return true;
        }

        // If in code mode, parse the code first to update blocks and parameters
        if (_editorMode == EditorMode.Code)
        {
            var parseResult = AiScriptCodeParser.Parse(await GetCodeEditorTextAsync());
            _codeErrors = parseResult.Errors;

            if (!parseResult.IsValid)
            {
                return true;
            }

            // Replaces blocks and parameters with the parsed result, so the parameter checks below
            // run against what the code defines rather than stale block-mode state.
            ApplyParsedCodeResult(parseResult);
        }

        // Validate parameters
        foreach (var p in _parameters)
        {
            if (string.IsNullOrWhiteSpace(p.Id)) return true;
            // A choice parameter with no options could never satisfy an equality condition, so it
            // blocks the save.
            if (p.Type == ScriptParameterType.Choice && p.Options.Count == 0) return true;
        }

        // Sync text blocks from DOM before reading block structure
        if (_editorMode == EditorMode.Visual)
        {
            // Text block content lives in the DOM while editing, so it must be pulled back before
            // GetAllTextBlocks and MapEditorBlocksToInstruction read it, or the latest edits would
            // be lost.
            await SyncTextBlocksFromDomAsync();
        }

        // Validate text blocks only (parameters are optional placeholders)
        var hasTextContent = GetAllTextBlocks().Any(b => !string.IsNullOrWhiteSpace(b.Text));
        // At least one text block must hold non-whitespace text; a script of only conditions and
        // parameters is rejected.
        if (!hasTextContent)
        {
            return true;
        }

        // Map editor blocks to business model
        var instructionBlocks = MapEditorBlocksToInstruction(_blocks);

        // Serialize to code source
        var serializedCode = AiScriptCodeSerializer.Serialize(
            instructionBlocks, _parameters,
            null,
            _scriptName,
            _webSearchEnabled ? true : null,
            _reasoningEnabled ? true : null);
        // Read before the prebuilt branch replaces _currentScript, so the comparison below still
        // reflects the source that was loaded into the editor.
        var normalizedSource = GetCodeEditorSourceCanonical();

        // Update script
        // If editing a prebuilt, create a new script instead of modifying the read-only one
        if (IsEditingPrebuilt)
        {
            // A prebuilt script is read-only, so a fresh script with a new Id and cleared
            // PrebuiltId is saved instead; only the category carries over, and every other field
            // is set below.
            _currentScript = new AiScript
            {
                Id = Guid.NewGuid(),
                PrebuiltId = null,
                CategoryId = _currentScript.CategoryId, // Keep same category
                CreatedDateTime = DateTime.UtcNow
            };
            // Marks the copy as new so the caller treats the save as an insert rather than an
            // update of the prebuilt.
            _isNew = true;
        }

        _currentScript.Name = _scriptName.Trim();
        _currentScript.Icon = _selectedIcon;
        _currentScript.InstructionBlocks = instructionBlocks;
        // Disabled options are stored as null rather than false, matching the serialised code,
        // which also receives null when they are off.
        _currentScript.WebSearchEnabled = _webSearchEnabled ? true : null;
        // Turning reasoning on always stores Medium; no other effort level is set from this
        // dialog.
        _currentScript.ReasoningEffort = _reasoningEnabled ? ReasoningEffortLevel.Medium : null;
        // Copies the list so later edits in the dialog do not change the saved script.
        _currentScript.Parameters = _parameters.ToList();
        // In block mode, keep the original source verbatim when it is canonically
        // unchanged, so its formatting is not lost on save.
        // In code mode the typed text is stored as-is. In block mode the previous source text is
        // kept only when its canonical form equals the freshly serialised code, so a save with no
        // structural change preserves the user's formatting; otherwise the reserialised code
        // replaces it.
        _currentScript.CodeSource = _editorMode == EditorMode.Code
            ? _codeEditorText
            : (normalizedSource != null
               && _codeEditorSourceText != null
               && string.Equals(normalizedSource, serializedCode, StringComparison.Ordinal)
                ? _codeEditorSourceText
                : serializedCode);
        _currentScript.ModifiedDateTime = DateTime.UtcNow;

        await OnSave.InvokeAsync(_currentScript);

        return false;
    }

    public async ValueTask DisposeAsync()
    {
        _dotNetRef?.Dispose();
        _dotNetRef = null;
        // Releases the drag-scroll handlers attached to the editor container after the .NET
        // reference is dropped, so no further callbacks reach this component.
        await VulcanJS.VulcanUtilsInvokeVoidAsync("cleanupDragScroll", "script-editor-container");
    }
}
