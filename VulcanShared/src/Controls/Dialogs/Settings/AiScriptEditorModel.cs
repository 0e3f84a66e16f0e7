using VulcanShared.Model;

namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// The script editor's working copy of an <see cref="InstructionBlock"/>: always has an id and a
/// child list, and knows its parent so a block can be found in its containing list.
/// </summary>
public class EditorBlock
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];

    public InstructionBlockType Type { get; set; }

    public string Text { get; set; } = "";

    public EditorCondition? Condition { get; set; }

    public List<EditorBlock> Children { get; set; } = [];

    public EditorBlock? Parent { get; set; }

    /// <summary>Icon classes chosen for the block in the editor ("" or null: none).</summary>
    public string? Icon { get; set; }

    /// <summary>The block's icon menu, captured when it renders.</summary>
    public Venus.Controls.MenuControl? ButtonReference { get; set; }

    /// <summary>Nesting level: 0 for a top-level block.</summary>
    public int Depth => Parent == null ? 0 : Parent.Depth + 1;
}

/// <summary>The editor's working copy of a <see cref="BlockCondition"/>.</summary>
public class EditorCondition
{
    public ConditionOperator Operator { get; set; }

    public string? ParameterId { get; set; }

    public string? Value { get; set; }

    public List<EditorCondition>? SubConditions { get; set; }

    public bool IsCompound => Operator is ConditionOperator.And or ConditionOperator.Or;
}

/// <summary>A {placeholder} the editor offers: a built-in one or a script parameter.</summary>
public class VariableInfo(string id, string description, bool isBuiltIn)
{
    public string Id { get; } = id;

    public string Description { get; } = description;

    public bool IsBuiltIn { get; } = isBuiltIn;
}
