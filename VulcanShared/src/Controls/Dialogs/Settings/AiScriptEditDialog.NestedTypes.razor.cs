/*
 * Nested helpers for the AI script edit dialog. Small scope objects carry a condition, its index
 * and its block into UI handlers. A renderer draws a block's context menu, and enumerable state
 * machines produce dropdown option lists. Sub-condition handlers reach the dialog through
 * blockScope.menuScope.owner and forward each edit keyed by block Id and sub-condition index. Each
 * option iterator keeps its inputs in *Argument fields, copies them into working fields in
 * GetEnumerator, and yields SelectOption items from MoveNext, marking the one that matches the
 * current value as selected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VulcanShared.Model;
using Venus;
using Venus.Controls;


namespace VulcanShared.Controls.Dialogs.Settings;

public partial class AiScriptEditDialog : VenusComponentBase, IAsyncDisposable
{

	/// <summary>
	/// Holds a block's first condition so that MatchesParameter can serve as a predicate over
	/// parameters. The test is string equality of Id and ParameterId, which is ordinal and
	/// case-sensitive, and two null ids count as equal.
	/// </summary>
	private sealed class FirstConditionScope
	{
		public EditorCondition firstCondition;

		internal bool MatchesParameter(VulcanShared.Model.AiScriptParameter p)
		{
			return p.Id == this.firstCondition.ParameterId;
		}

		public FirstConditionScope()
		{
		}
	}

	/// <summary>
	/// Per-row context for one additional condition: sub is the condition being shown, subIndex is
	/// its position in the block, and blockScope leads to the menu scope that holds the block and
	/// the owning dialog.
	/// </summary>
	private sealed class SubConditionScope
	{
		public EditorCondition sub;

		/// <summary>
		/// Captured position. The handlers below pass this index together with the block Id to the
		/// dialog, not the sub reference, so the dialog finds the condition by position.
		/// </summary>
		public int subIndex;

		public AiScriptEditDialog.BlockScope blockScope;

		internal bool MatchesParameter(VulcanShared.Model.AiScriptParameter p)
		{
			return p.Id == this.sub.ParameterId;
		}

		/// <summary>
		/// The selection handlers return at once while the dialog's _isInitializing flag is set, so
		/// selection events during initialization are ignored. Otherwise the selected value's
		/// ToString() is passed on. The work is synchronous, so Task.CompletedTask is returned.
		/// </summary>
		internal Task OnParameterSelected(object val)
		{
			if (this.blockScope.menuScope.owner._isInitializing)
			{
				return Task.CompletedTask;
			}
			this.blockScope.menuScope.owner.UpdateSubConditionParameter(this.blockScope.menuScope.block.Id, this.subIndex, val.ToString());
			return Task.CompletedTask;
		}

		internal Task OnOperatorSelected(object val)
		{
			if (this.blockScope.menuScope.owner._isInitializing)
			{
				return Task.CompletedTask;
			}
			this.blockScope.menuScope.owner.UpdateSubConditionOperator(this.blockScope.menuScope.block.Id, this.subIndex, val.ToString());
			return Task.CompletedTask;
		}

		/// <summary>
		/// Text-input path: converts the raw event value with the dialog's GetStringValue and
		/// forwards it on every input event, without the _isInitializing check that the selection
		/// handlers make.
		/// </summary>
		internal void OnValueInput(ChangeEventArgs e)
		{
			this.blockScope.menuScope.owner.UpdateSubConditionValue(this.blockScope.menuScope.block.Id, this.subIndex, this.blockScope.menuScope.owner.GetStringValue(e.Value));
		}

		/// <summary>
		/// Same update as OnValueInput, but for a value picked from the dropdown, and skipped
		/// during initialization.
		/// </summary>
		internal Task OnValueSelected(object val)
		{
			if (this.blockScope.menuScope.owner._isInitializing)
			{
				return Task.CompletedTask;
			}
			this.blockScope.menuScope.owner.UpdateSubConditionValue(this.blockScope.menuScope.block.Id, this.subIndex, val.ToString());
			return Task.CompletedTask;
		}

		/// <summary>
		/// Asks the dialog to remove the additional condition at subIndex in this block. No
		/// initialization check applies here.
		/// </summary>
		internal void OnRemove()
		{
			this.blockScope.menuScope.owner.RemoveAdditionalCondition(this.blockScope.menuScope.block.Id, this.subIndex);
		}
	}

	private sealed partial class BlockScope
	{
		/// <summary>
		/// Builds the block's popup menu as one div with five buttons: insert text below, insert
		/// condition below, move up, move down and delete, with divider lines between the groups.
		/// The numbers passed to each builder call are sequence ids that Blazor's diffing relies
		/// on. They must stay constant and ascending in source order, so new elements need fresh
		/// numbers rather than reused ones.
		/// </summary>
		internal void RenderBlockMenu(RenderTreeBuilder __builder2)
		{
			__builder2.OpenElement(740, "div");
			__builder2.AddAttribute(741, "class", "py-1 bg-vapp-elevated-2 rounded-lg border border-vapp-border-strong min-w-[160px]");
			__builder2.OpenElement(742, "button");
			__builder2.AddAttribute(743, "type", "button");
			// Each callback is created with the dialog as receiver, so Blazor re-renders the
			// dialog after the handler completes. The handlers themselves live on menuScope.
			__builder2.AddAttribute(744, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this.menuScope.owner, this.menuScope.InsertTextBelowAsync));
			__builder2.AddAttribute(745, "class", "w-full px-3 py-1.5 text-left text-sm hover:bg-vapp-elevated-3 transition-colors flex items-center gap-2");
			__builder2.AddMarkupContent(746, "<i class=\"fa-solid fa-plus text-xs w-4\"></i>\n\t\t\t\t\t\t\t\t");
			__builder2.OpenElement(747, "span");
			// Labels come from the owner's Localizer by fixed key, so the shown text follows the
			// dialog's resources rather than these literals.
			__builder2.AddContent(748, this.menuScope.owner.Localizer["AiScriptEditDialog.InsertTextBelow"]);
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.AddMarkupContent(749, "\n\t\t\t\t\t\t\t");
			__builder2.OpenElement(750, "button");
			__builder2.AddAttribute(751, "type", "button");
			__builder2.AddAttribute(752, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this.menuScope.owner, this.menuScope.InsertConditionBelowAsync));
			__builder2.AddAttribute(753, "class", "w-full px-3 py-1.5 text-left text-sm text-vapp-accent-warning hover:bg-vapp-elevated-3 transition-colors flex items-center gap-2");
			__builder2.AddMarkupContent(754, "<i class=\"fa-solid fa-code-branch text-xs w-4\"></i>\n\t\t\t\t\t\t\t\t");
			__builder2.OpenElement(755, "span");
			__builder2.AddContent(756, this.menuScope.owner.Localizer["AiScriptEditDialog.InsertConditionBelow"]);
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.AddMarkupContent(757, "\n\t\t\t\t\t\t\t<div class=\"border-t border-vapp-border my-1\"></div>\n\t\t\t\t\t\t\t");
			__builder2.OpenElement(758, "button");
			__builder2.AddAttribute(759, "type", "button");
			__builder2.AddAttribute(760, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this.menuScope.owner, this.menuScope.MoveUpAsync));
			// Move up is disabled for the first block and move down for the last, so this menu
			// cannot push a block past either end of the list.
			__builder2.AddAttribute(761, "disabled", this.menuScope.isFirst);
			__builder2.AddAttribute(762, "class", "w-full px-3 py-1.5 text-left text-sm hover:bg-vapp-elevated-3 transition-colors flex items-center gap-2 disabled:opacity-40 disabled:cursor-not-allowed");
			__builder2.AddMarkupContent(763, "<i class=\"fa-solid fa-arrow-up text-xs w-4\"></i>\n\t\t\t\t\t\t\t\t");
			__builder2.OpenElement(764, "span");
			__builder2.AddContent(765, this.menuScope.owner.Localizer["AiScriptEditDialog.MoveUp"]);
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.AddMarkupContent(766, "\n\t\t\t\t\t\t\t");
			__builder2.OpenElement(767, "button");
			__builder2.AddAttribute(768, "type", "button");
			__builder2.AddAttribute(769, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this.menuScope.owner, this.menuScope.MoveDownAsync));
			__builder2.AddAttribute(770, "disabled", this.menuScope.isLast);
			__builder2.AddAttribute(771, "class", "w-full px-3 py-1.5 text-left text-sm hover:bg-vapp-elevated-3 transition-colors flex items-center gap-2 disabled:opacity-40 disabled:cursor-not-allowed");
			__builder2.AddMarkupContent(772, "<i class=\"fa-solid fa-arrow-down text-xs w-4\"></i>\n\t\t\t\t\t\t\t\t");
			__builder2.OpenElement(773, "span");
			__builder2.AddContent(774, this.menuScope.owner.Localizer["AiScriptEditDialog.MoveDown"]);
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.AddMarkupContent(775, "\n\t\t\t\t\t\t\t<div class=\"border-t border-vapp-border my-1\"></div>\n\t\t\t\t\t\t\t");
			__builder2.OpenElement(776, "button");
			__builder2.AddAttribute(777, "type", "button");
			__builder2.AddAttribute(778, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this.menuScope.owner, this.menuScope.DeleteAsync));
			__builder2.AddAttribute(779, "disabled", !this.canDelete);
			__builder2.AddAttribute(780, "class", "w-full px-3 py-1.5 text-left text-sm text-vapp-accent-danger hover:bg-vapp-accent-danger/10 transition-colors flex items-center gap-2 disabled:opacity-40 disabled:cursor-not-allowed");
			__builder2.AddMarkupContent(781, "<i class=\"fa-solid fa-trash text-xs w-4\"></i>\n\t\t\t\t\t\t\t\t");
			__builder2.OpenElement(782, "span");
			__builder2.AddContent(783, this.menuScope.owner.Localizer["AiScriptEditDialog.DeleteBlock"]);
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.CloseElement();
		}
	}

	/// <summary>
	/// Yields exactly two options, AND then OR, and marks as selected the one equal to
	/// currentOperator. Example: with currentOperatorArgument set to ConditionOperator.Or, the
	/// first MoveNext yields AND with IsSelected false, the second yields OR with IsSelected true,
	/// and the third returns false.
	/// </summary>
	private sealed class OperatorOptionsIterator : IEnumerable<SelectDropDownControl.SelectOption<object>>, IEnumerable, IEnumerator<SelectDropDownControl.SelectOption<object>>, IEnumerator, IDisposable
	{
		/// <summary>
		/// State codes used by every iterator here: 0 means ready for the first MoveNext, and
		/// positive values are resume points after a yield. -1 means running or finished, and -2
		/// marks an instance that GetEnumerator may hand out as itself. In iterators that wrap
		/// another enumerator, -3 means that inner enumerator is open.
		/// </summary>
		private int state;

		/// <summary>
		/// Last yielded option. It is null before the first MoveNext and still holds the last item
		/// after enumeration ends.
		/// </summary>
		private SelectDropDownControl.SelectOption<object> currentOption;

		/// <summary>
		/// Thread that created the instance. GetEnumerator reuses this object only on that thread,
		/// so an enumeration from another thread gets its own iterator and shares no state.
		/// </summary>
		private int initialThreadId;

		/// <summary>
		/// Input set by the creator. GetEnumerator copies it into currentOperator, so changing it
		/// afterwards does not affect an enumeration already handed out.
		/// </summary>
		public ConditionOperator currentOperatorArgument;

		SelectDropDownControl.SelectOption<object> IEnumerator<SelectDropDownControl.SelectOption<object>>.Current
		{
			get
			{
				return this.currentOption;
			}
		}

		object IEnumerator.Current
		{
			get
			{
				return this.currentOption;
			}
		}

		private ConditionOperator currentOperator;

		[DebuggerHidden]
		public OperatorOptionsIterator(int initialState)
		{
			this.state = initialState;
			this.initialThreadId = Environment.CurrentManagedThreadId;
		}

		[DebuggerHidden]
		void IDisposable.Dispose()
		{
			this.state = -2;
		}

		bool IEnumerator.MoveNext()
		{
			switch (this.state)
			{
			case 0:
				// State is -1 while the option is built, then set to the next resume point just
				// before yielding.
				this.state = -1;
				this.currentOption = new SelectDropDownControl.SelectOption<object>("AND", "And", null)
				{
					IsSelected = (currentOperator == ConditionOperator.And)
				};
				this.state = 1;
				return true;
			case 1:
				this.state = -1;
				this.currentOption = new SelectDropDownControl.SelectOption<object>("OR", "Or", null)
				{
					IsSelected = (currentOperator == ConditionOperator.Or)
				};
				this.state = 2;
				return true;
			// After the OR option, one more call reports the end and leaves state at -1. From then
			// on the default branch keeps returning false.
			case 2:
				this.state = -1;
				return false;
			default:
				return false;
			}
		}

		[DebuggerHidden]
		void IEnumerator.Reset()
		{
			// Rewinding is not supported; call GetEnumerator again for a fresh pass.
			throw new NotSupportedException();
		}

		[DebuggerHidden]
		IEnumerator<SelectDropDownControl.SelectOption<object>> IEnumerable<SelectDropDownControl.SelectOption<object>>.GetEnumerator()
		{
			AiScriptEditDialog.OperatorOptionsIterator iterator;
			// Hands back this instance only if its state is -2 and the caller is on the creating
			// thread. Otherwise it makes a new iterator at state 0, so two loops over the same
			// object each keep their own position.
			if (this.state == -2 && this.initialThreadId == Environment.CurrentManagedThreadId)
			{
				this.state = 0;
				iterator = this;
			}
			else
			{
				iterator = new AiScriptEditDialog.OperatorOptionsIterator(0);
			}
			iterator.currentOperator = this.currentOperatorArgument;
			return iterator;
		}

		[DebuggerHidden]
		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable<SelectDropDownControl.SelectOption<object>>)this).GetEnumerator();
		}
	}

	/// <summary>
	/// Yields one option per entry of the dialog's _parameters that passes IsConditionableParam,
	/// using the parameter Id for both strings of the option. The option whose Id equals
	/// currentParameterId is marked selected. The filter is lazy, so the list is read from the
	/// first MoveNext onward, not when GetEnumerator is called.
	/// </summary>
	private sealed class ParameterOptionsIterator : IEnumerable<SelectDropDownControl.SelectOption<object>>, IEnumerable, IEnumerator<SelectDropDownControl.SelectOption<object>>, IEnumerator, IDisposable
	{
		private int state;

		private SelectDropDownControl.SelectOption<object> currentOption;

		private int initialThreadId;

		public AiScriptEditDialog owner;

		public string currentParameterIdArgument;

		/// <summary>
		/// Filtered enumerator over _parameters. It is opened on the first MoveNext and disposed
		/// when it runs out or when this iterator is disposed.
		/// </summary>
		private IEnumerator<VulcanShared.Model.AiScriptParameter> parameterEnumerator;

		SelectDropDownControl.SelectOption<object> IEnumerator<SelectDropDownControl.SelectOption<object>>.Current
		{
			get
			{
				return this.currentOption;
			}
		}

		object IEnumerator.Current
		{
			get
			{
				return this.currentOption;
			}
		}

		private string currentParameterId;

		[DebuggerHidden]
		public ParameterOptionsIterator(int initialState)
		{
			this.state = initialState;
			this.initialThreadId = Environment.CurrentManagedThreadId;
		}

		[DebuggerHidden]
		void IDisposable.Dispose()
		{
			// States -3 and 1 mean the inner enumerator is open, either inside MoveNext or paused
			// after a yield. Only then is it released, before the state becomes -2.
			int num = this.state;
			if (num == -3 || num == 1)
			{
				this.DisposeEnumerator();
			}
			this.parameterEnumerator = null;
			this.state = -2;
		}

		bool IEnumerator.MoveNext()
		{
			// handled stays false only if an exception escapes, for example from
			// IsConditionableParam or from the inner MoveNext. The finally block then disposes
			// this iterator so the inner enumerator is not left open.
			bool handled = false;
			try
			{
				switch (this.state)
				{
				case 0:
					{
						this.state = -1;
						this.parameterEnumerator = (from p in this.owner._parameters
						where this.owner.IsConditionableParam(p)
						select p).GetEnumerator();
						this.state = -3;
						break;
					}
				case 1:
					this.state = -3;
					break;
				default:
					handled = true;
					return false;
				}
				// When the parameters run out, the inner enumerator is disposed and cleared at
				// once. A later Dispose then finds state -1 and does nothing more.
				if (!this.parameterEnumerator.MoveNext())
				{
					this.DisposeEnumerator();
					this.parameterEnumerator = null;
					handled = true;
					return false;
				}
				VulcanShared.Model.AiScriptParameter current = this.parameterEnumerator.Current;
				string value = current.Id;
				this.currentOption = new SelectDropDownControl.SelectOption<object>(value, current.Id, null)
				{
					IsSelected = (current.Id == this.currentParameterId)
				};
				// State 1 records that an item was yielded. The next MoveNext resumes by moving to
				// -3 and advancing the same inner enumerator.
				this.state = 1;
				handled = true;
				return true;
			}
			finally
			{
				if (!handled)
				{
					((IDisposable)this).Dispose();
				}
			}
		}

		/// <summary>
		/// Sets state to -1 before releasing the inner enumerator, so a following Dispose sees
		/// neither -3 nor 1 and does not release it a second time.
		/// </summary>
		private void DisposeEnumerator()
		{
			this.state = -1;
			if (this.parameterEnumerator != null)
			{
				this.parameterEnumerator.Dispose();
			}
		}

		[DebuggerHidden]
		void IEnumerator.Reset()
		{
			throw new NotSupportedException();
		}

		[DebuggerHidden]
		IEnumerator<SelectDropDownControl.SelectOption<object>> IEnumerable<SelectDropDownControl.SelectOption<object>>.GetEnumerator()
		{
			AiScriptEditDialog.ParameterOptionsIterator iterator;
			if (this.state == -2 && this.initialThreadId == Environment.CurrentManagedThreadId)
			{
				this.state = 0;
				iterator = this;
			}
			else
			{
				iterator = new AiScriptEditDialog.ParameterOptionsIterator(0);
				iterator.owner = this.owner;
			}
			// The selected id is captured here, once per enumeration. owner is copied only into a
			// new instance, because a reused one already has it.
			iterator.currentParameterId = this.currentParameterIdArgument;
			return iterator;
		}

		[DebuggerHidden]
		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable<SelectDropDownControl.SelectOption<object>>)this).GetEnumerator();
		}
	}

	/// <summary>
	/// Yields the choice strings of the parameter whose Id equals parameterId, using each string
	/// for both parts of the option and selecting it when it equals currentValue. If no parameter
	/// has that Id, the first MoveNext returns false and nothing is yielded. Example: with Options
	/// ["low", "high"] and currentValue "high", the iterator yields low (not selected), then high
	/// (selected).
	/// </summary>
	private sealed class ValueOptionsIterator : IEnumerable<SelectDropDownControl.SelectOption<object>>, IEnumerable, IEnumerator<SelectDropDownControl.SelectOption<object>>, IEnumerator, IDisposable
	{
		private int state;

		private SelectDropDownControl.SelectOption<object> currentOption;

		private int initialThreadId;

		public string parameterIdArgument;

		public AiScriptEditDialog owner;

		public string currentValueArgument;

		/// <summary>
		/// List&lt;string&gt;.Enumerator is a struct, so it is held in this field and advanced in
		/// place; a copy would not move the stored position. Because it is the list's own
		/// enumerator, changing Options during enumeration makes MoveNext throw
		/// InvalidOperationException.
		/// </summary>
		private List<string>.Enumerator optionEnumerator;

		SelectDropDownControl.SelectOption<object> IEnumerator<SelectDropDownControl.SelectOption<object>>.Current
		{
			get
			{
				return this.currentOption;
			}
		}

		object IEnumerator.Current
		{
			get
			{
				return this.currentOption;
			}
		}

		private string parameterId;

		private string currentValue;

		[DebuggerHidden]
		public ValueOptionsIterator(int initialState)
		{
			this.state = initialState;
			this.initialThreadId = Environment.CurrentManagedThreadId;
		}

		[DebuggerHidden]
		void IDisposable.Dispose()
		{
			int num = this.state;
			if (num == -3 || num == 1)
			{
				this.DisposeEnumerator();
			}
			// Resetting to default drops the reference to the list. The struct can never be null,
			// which is why DisposeEnumerator has no null check.
			this.optionEnumerator = default(List<string>.Enumerator);
			this.state = -2;
		}

		bool IEnumerator.MoveNext()
		{
			bool handled = false;
			try
			{
				switch (this.state)
				{
				case 0:
					{
						this.state = -1;
						// The id is copied into a local that the lambda captures. FirstOrDefault
						// takes the first match, so with duplicate ids only the first parameter's
						// options appear.
						string text = this.parameterId;
						VulcanShared.Model.AiScriptParameter param = this.owner._parameters.FirstOrDefault((VulcanShared.Model.AiScriptParameter p) => p.Id == text);
						if (param == null)
						{
							handled = true;
							return false;
						}
						this.optionEnumerator = param.Options.GetEnumerator();
						this.state = -3;
						break;
					}
				case 1:
					this.state = -3;
					break;
				default:
					handled = true;
					return false;
				}
				if (!this.optionEnumerator.MoveNext())
				{
					this.DisposeEnumerator();
					this.optionEnumerator = default(List<string>.Enumerator);
					handled = true;
					return false;
				}
				string current = this.optionEnumerator.Current;
				this.currentOption = new SelectDropDownControl.SelectOption<object>(current, current, null)
				{
					IsSelected = (current == this.currentValue)
				};
				this.state = 1;
				handled = true;
				return true;
			}
			finally
			{
				if (!handled)
				{
					((IDisposable)this).Dispose();
				}
			}
		}

		private void DisposeEnumerator()
		{
			this.state = -1;
			this.optionEnumerator.Dispose();
		}

		[DebuggerHidden]
		void IEnumerator.Reset()
		{
			throw new NotSupportedException();
		}

		[DebuggerHidden]
		IEnumerator<SelectDropDownControl.SelectOption<object>> IEnumerable<SelectDropDownControl.SelectOption<object>>.GetEnumerator()
		{
			AiScriptEditDialog.ValueOptionsIterator iterator;
			if (this.state == -2 && this.initialThreadId == Environment.CurrentManagedThreadId)
			{
				this.state = 0;
				iterator = this;
			}
			else
			{
				iterator = new AiScriptEditDialog.ValueOptionsIterator(0);
				iterator.owner = this.owner;
			}
			iterator.parameterId = this.parameterIdArgument;
			iterator.currentValue = this.currentValueArgument;
			return iterator;
		}

		[DebuggerHidden]
		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable<SelectDropDownControl.SelectOption<object>>)this).GetEnumerator();
		}
	}

	/// <summary>
	/// Yields the two parameter types, Choice then Text, with display strings from the owner's
	/// Localizer, and selects the one equal to currentType. It needs owner, so GetEnumerator copies
	/// owner into any new instance.
	/// </summary>
	private sealed class TypeOptionsIterator : IEnumerable<SelectDropDownControl.SelectOption<object>>, IEnumerable, IEnumerator<SelectDropDownControl.SelectOption<object>>, IEnumerator, IDisposable
	{
		private int state;

		private SelectDropDownControl.SelectOption<object> currentOption;

		private int initialThreadId;

		public AiScriptEditDialog owner;

		public ScriptParameterType currentTypeArgument;

		SelectDropDownControl.SelectOption<object> IEnumerator<SelectDropDownControl.SelectOption<object>>.Current
		{
			get
			{
				return this.currentOption;
			}
		}

		object IEnumerator.Current
		{
			get
			{
				return this.currentOption;
			}
		}

		private ScriptParameterType currentType;

		[DebuggerHidden]
		public TypeOptionsIterator(int initialState)
		{
			this.state = initialState;
			this.initialThreadId = Environment.CurrentManagedThreadId;
		}

		[DebuggerHidden]
		void IDisposable.Dispose()
		{
			this.state = -2;
		}

		bool IEnumerator.MoveNext()
		{
			switch (this.state)
			{
			case 0:
				this.state = -1;
				// The Localizer lookup runs here, when enumeration reaches this item, not when the
				// iterator is created.
				this.currentOption = new SelectDropDownControl.SelectOption<object>(this.owner.Localizer["AiScriptEditDialog.ParameterTypeChoice"], "Choice", null)
				{
					IsSelected = (currentType == ScriptParameterType.Choice)
				};
				this.state = 1;
				return true;
			case 1:
				this.state = -1;
				this.currentOption = new SelectDropDownControl.SelectOption<object>(this.owner.Localizer["AiScriptEditDialog.ParameterTypeText"], "Text", null)
				{
					IsSelected = (currentType == ScriptParameterType.Text)
				};
				this.state = 2;
				return true;
			case 2:
				this.state = -1;
				return false;
			default:
				return false;
			}
		}

		[DebuggerHidden]
		void IEnumerator.Reset()
		{
			throw new NotSupportedException();
		}

		[DebuggerHidden]
		IEnumerator<SelectDropDownControl.SelectOption<object>> IEnumerable<SelectDropDownControl.SelectOption<object>>.GetEnumerator()
		{
			AiScriptEditDialog.TypeOptionsIterator iterator;
			if (this.state == -2 && this.initialThreadId == Environment.CurrentManagedThreadId)
			{
				this.state = 0;
				iterator = this;
			}
			else
			{
				iterator = new AiScriptEditDialog.TypeOptionsIterator(0);
				iterator.owner = this.owner;
			}
			iterator.currentType = this.currentTypeArgument;
			return iterator;
		}

		[DebuggerHidden]
		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable<SelectDropDownControl.SelectOption<object>>)this).GetEnumerator();
		}
	}

	private sealed partial class PreviewOptionsIterator : IEnumerable<SelectDropDownControl.SelectOption<object>>, IEnumerable, IEnumerator<SelectDropDownControl.SelectOption<object>>, IEnumerator, IDisposable
	{
		private int state;

		private SelectDropDownControl.SelectOption<object> currentOption;

		private int initialThreadId;

		public AiScriptEditDialog owner;

		public AiScriptParameter paramArgument;

		private AiScriptParameter param;

		private string optionValue;

		/// <summary>
		/// Struct enumerator over a List&lt;string&gt;, kept in a field so it advances in place, as
		/// in ValueOptionsIterator.
		/// </summary>
		private List<string>.Enumerator optionEnumerator;

		[DebuggerHidden]
		public PreviewOptionsIterator(int initialState)
		{
			this.state = initialState;
			this.initialThreadId = Environment.CurrentManagedThreadId;
		}

		[DebuggerHidden]
		void IDisposable.Dispose()
		{
			// As in the other wrapping iterators, states -3 and 1 mean the option enumerator is
			// open, and ReleaseOptionEnumerator runs only then. Afterwards optionValue and the
			// enumerator field are cleared and the state becomes -2.
			int num = this.state;
			if (num == -3 || num == 1)
			{
				this.ReleaseOptionEnumerator();
			}
			this.optionValue = null;
			this.optionEnumerator = default(List<string>.Enumerator);
			this.state = -2;
		}
	}
}
