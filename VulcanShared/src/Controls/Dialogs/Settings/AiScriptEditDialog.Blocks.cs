using System.Collections;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Venus.Controls;
using VulcanShared.Model;

namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// Block-editor members the markup of the visual editor names: block rendering, drag state,
/// block icons and edits made on a condition object.
/// </summary>
public partial class AiScriptEditDialog
{
	private RenderFragment RenderBlock(EditorBlock block, bool isFirst, bool isLast) => builder => BuildBlock(builder, block, isFirst);

	/// <summary>Set by Show until the dialog has rendered, so selection callbacks ignore the initial selection.</summary>
	private bool _isInitializing;

	private BlockDragState _dragState;
	private BlockDragState DragState => _dragState ??= new BlockDragState(this);

	/// <summary>Routes the drag events of a block row to the dialog's drag handlers.</summary>
	private sealed class BlockDragState(AiScriptEditDialog owner)
	{
		public Task StartDrag(EditorBlock block) => owner.OnDragStartAsync(block.Id);

		/// <summary>
		/// An "end-" target with allowNesting drops into that parent's children. A block id drops
		/// below that block when the dragged block comes from above it in the same list, else above.
		/// </summary>
		public void SetDropTarget(string targetId, bool allowNesting = false)
		{
			if (allowNesting && targetId.StartsWith("end-"))
			{
				owner.OnDragOverEndOfParent(targetId.Substring(4));
				return;
			}
			var target = owner.FindBlockById(targetId);
			var list = target == null ? null : owner.GetContainingList(target);
			var draggedIndex = list?.FindIndex(b => b.Id == owner._draggedBlockId) ?? -1;
			owner.OnDragOver(targetId, draggedIndex < 0 || draggedIndex > list.IndexOf(target));
		}
	}

	private Task OnBlockIconChangeAsync(EditorBlock block, string icon)
	{
		block.Icon = icon;
		block.ButtonReference?.HideMenu();
		StateHasChanged();
		return Task.CompletedTask;
	}

	private static IEnumerable<SelectDropDownControl.SelectOption<string>> GetBlockTypeIcons(InstructionBlockType type) =>
		PredefinedIconManager.GetIcons(type).Select(o => new SelectDropDownControl.SelectOption<string>(o.Label, o.Value));

	private static bool GetBlockTypeUsesColor(InstructionBlockType type) => type == InstructionBlockType.Text;

	private static IEnumerable<(string Label, IEnumerable<SelectDropDownControl.SelectOption<object>> Options)> GetPredefinedColorGroups()
	{
		yield return ("Colors", PredefinedIconManager.Colors.Select(c => new SelectDropDownControl.SelectOption<object>(c.Label, c)));
	}

	private Task UpdateConditionParameterAsync(EditorCondition condition, string paramId)
	{
		// As with the block-id variants, a new parameter resets the value to its first option.
		condition.ParameterId = paramId;
		condition.Value = _parameters.FirstOrDefault(p => p.Id == paramId)?.Options.FirstOrDefault() ?? "";
		StateHasChanged();
		return Task.CompletedTask;
	}

	private Task UpdateConditionOperatorAsync(EditorCondition condition, ConditionOperator op)
	{
		condition.Operator = op;
		StateHasChanged();
		return Task.CompletedTask;
	}

	private Task UpdateConditionValueAsync(EditorCondition condition, string value)
	{
		condition.Value = value;
		StateHasChanged();
		return Task.CompletedTask;
	}

	private Task UpdateCompoundOperatorAsync(EditorBlock block, EditorCondition condition, ConditionOperator op)
	{
		SwitchCompoundOperator(block.Id, op.ToString());
		return Task.CompletedTask;
	}

	private void RemoveSubCondition(EditorCondition condition, int index)
	{
		var block = GetAllBlocks().FirstOrDefault(b => b.Condition == condition);
		if (block != null)
			RemoveAdditionalCondition(block.Id, index);
	}

	/// <summary>Per-block scope of the block menu: the dialog, the block and its position.</summary>
	private sealed class BlockMenuScope
	{
		public AiScriptEditDialog owner;
		public EditorBlock block;
		public bool isFirst;
		public bool isLast;

		internal Task InsertTextBelowAsync() => owner.InsertTextBlockAfterAsync(block.Id);
		internal Task InsertConditionBelowAsync() => owner.InsertIfBlockAfterAsync(block.Id);
		internal Task MoveUpAsync() => owner.MoveBlockUpAsync(block.Id);
		internal Task MoveDownAsync() => owner.MoveBlockDownAsync(block.Id);
		internal Task DeleteAsync() => owner.DeleteBlockAsync(block.Id);
	}

	private sealed partial class BlockScope
	{
		public BlockMenuScope menuScope;
		public bool canDelete;
	}

	/// <summary>
	/// Rest of the parameter-options sequence (see GetParameterOptions): yields each option of the
	/// parameter and marks the stored preview value, else the first option, as selected.
	/// </summary>
	private sealed partial class PreviewOptionsIterator
	{
		SelectDropDownControl.SelectOption<object> IEnumerator<SelectDropDownControl.SelectOption<object>>.Current => currentOption;

		object IEnumerator.Current => currentOption;

		bool IEnumerator.MoveNext()
		{
			if (state == 0)
			{
				optionValue = owner._previewValues.GetValueOrDefault(param.Id, param.Options.FirstOrDefault() ?? "");
				optionEnumerator = param.Options.GetEnumerator();
				state = -3;
			}
			else if (state != 1)
			{
				return false;
			}
			if (!optionEnumerator.MoveNext())
			{
				ReleaseOptionEnumerator();
				return false;
			}
			var option = optionEnumerator.Current;
			currentOption = new SelectDropDownControl.SelectOption<object>(option, option, null) { IsSelected = option == optionValue };
			state = 1;
			return true;
		}

		private void ReleaseOptionEnumerator()
		{
			state = -1;
			optionEnumerator.Dispose();
		}

		void IEnumerator.Reset() => throw new NotSupportedException();

		IEnumerator<SelectDropDownControl.SelectOption<object>> IEnumerable<SelectDropDownControl.SelectOption<object>>.GetEnumerator()
		{
			var iterator = state == -2 && initialThreadId == Environment.CurrentManagedThreadId ? this : new PreviewOptionsIterator(0) { owner = owner };
			iterator.state = 0;
			iterator.param = paramArgument;
			return iterator;
		}

		IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<SelectDropDownControl.SelectOption<object>>)this).GetEnumerator();
	}
}

/// <summary>The icons and colours a script block can be given in the visual editor.</summary>
public static class PredefinedIconManager
{
	public record IconOption(string Value, string Label);

	/// <summary>A coloured list icon: base icon class plus foreground and background classes.</summary>
	public record ColorOption(string Label, string BaseIcon, string FgClass, string BgClass, bool IsDefault = false);

	private static readonly IconOption[] TextIcons =
	[
		new("fa-solid fa-align-left", "Text"),
		new("fa-solid fa-lightbulb", "Idea"),
		new("fa-solid fa-circle-info", "Info"),
		new("fa-solid fa-triangle-exclamation", "Warning"),
		new("fa-solid fa-star", "Important"),
	];

	private static readonly IconOption[] ConditionIcons =
	[
		new("fa-solid fa-code-branch", "Branch"),
		new("fa-solid fa-filter", "Filter"),
		new("fa-solid fa-question", "Question"),
	];

	public static readonly ColorOption[] Colors =
	[
		new("Default", "fa-solid fa-list", "", "", true),
		new("Red", "fa-solid fa-list", "text-red-500", "bg-red-500/10"),
		new("Amber", "fa-solid fa-list", "text-amber-500", "bg-amber-500/10"),
		new("Green", "fa-solid fa-list", "text-green-500", "bg-green-500/10"),
		new("Blue", "fa-solid fa-list", "text-blue-500", "bg-blue-500/10"),
		new("Purple", "fa-solid fa-list", "text-purple-500", "bg-purple-500/10"),
	];

	public static IEnumerable<IconOption> GetIcons(InstructionBlockType type) => type == InstructionBlockType.Text ? TextIcons : ConditionIcons;

	public static bool IsIconOption(string icon) => TextIcons.Concat(ConditionIcons).Any(o => o.Value == icon);
}
