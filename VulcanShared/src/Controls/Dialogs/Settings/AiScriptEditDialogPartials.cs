/*
 * Renders one row of the block editor in the AI script dialog by writing the Blazor render tree
 * directly. Each row has three parts: a draggable handle that opens an icon and colour menu, a
 * content area, and a delete button. The content area is a contenteditable text area for Text
 * blocks, or a collapsible card for If, ElseIf and Else blocks. The card holds condition editors
 * and its nested children, which it renders through RenderBlock. Drag fields (_draggedBlockId,
 * _dropTargetBlockId, _dropAbove, _isDropValid) and _collapsedBlocks are only read here for
 * styling and structure, apart from the inline collapse toggle. Changes go through DragState and
 * the component's handler methods.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using Venus.Controls;
using VulcanShared.Model;

namespace VulcanShared.Controls.Dialogs.Settings;

public partial class AiScriptEditDialog
{
	/// <summary>
	/// Writes one block's row into the caller's builder. isFirst only affects which placeholder an
	/// empty Text block shows. Each event callback is created with this component as receiver, so
	/// Blazor re-renders the dialog after a handler runs. Sequence numbers are fixed per code
	/// location and are reused on every loop pass, as Blazor diffing expects.
	/// </summary>
	private void BuildBlock(RenderTreeBuilder __builder, EditorBlock block, bool isFirst)
	{
		// Non-text blocks can always be deleted. A Text block can be deleted only while more than
		// one Text block exists, so with a single Text block left the delete button at the end is
		// disabled.
		var canDelete = block.Type != VulcanShared.Model.InstructionBlockType.Text || GetAllTextBlocks().Count() > 1;

		// Computed once per row and used in the condition header to choose between the value
		// editors and the "add choices" prompt.
		var hasConditionableParams = HasConditionableParams();
		__builder.OpenElement(723, "div");
		// Builds the row's classes from shared drag state. The dragged row is dimmed to 50%
		// opacity. On the drop target, a 0.5-height line is drawn with a before pseudo-element at
		// the top when _dropAbove is true, or with an after pseudo-element at the bottom
		// otherwise. An invalid target also gets a not-allowed cursor.
		__builder.AddAttribute(724, "class", $"flex gap-1 items-start group relative {(_draggedBlockId == block.Id ? "opacity-50" : "")} {(_dropTargetBlockId == block.Id && _dropAbove ? "before:absolute before:top-0 before:left-0 before:right-0 before:h-0.5 " + GetDropIndicatorColor() : "")} {(_dropTargetBlockId == block.Id && !_dropAbove ? "after:absolute after:bottom-0 after:left-0 after:right-0 after:h-0.5 " + GetDropIndicatorColor() : "")} {(!_isDropValid && _dropTargetBlockId == block.Id ? "cursor-not-allowed" : "")}");
		// Under HTML drag and drop, a drop event only fires on an element whose dragover default
		// was prevented, so this makes the whole row a drop target.
		__builder.AddEventPreventDefaultAttribute(725, "ondragover", true);
		// Stopping propagation keeps rows of enclosing condition blocks from also reacting when
		// this nested row is dragged over or dropped on.
		__builder.AddEventStopPropagationAttribute(726, "ondragover", true);
		__builder.AddAttribute(727, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, OnDrop));
		__builder.AddEventStopPropagationAttribute(728, "ondrop", true);
		// Entering the row marks this block's Id as the current drop target. The visual indicators
		// on the next render read it back through _dropTargetBlockId.
		__builder.AddAttribute(729, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () => DragState.SetDropTarget(block.Id)));
		__builder.AddEventStopPropagationAttribute(730, "ondragenter", true);

		// Block icon button + menu
		__builder.OpenElement(731, "div");
		__builder.AddAttribute(732, "class", "relative flex-shrink-0 pt-1");
		// Only the icon handle is draggable. Dragging therefore starts from the grip rather than
		// from the editable text beside it.
		__builder.AddAttribute(733, "draggable", "true");
		// Starting a drag hands the whole block to DragState. OnDragEnd runs when the drag
		// finishes, whether or not a drop happened.
		__builder.AddAttribute(734, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => DragState.StartDrag(block)));
		__builder.AddAttribute(735, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, OnDragEnd));
		// The MenuControl's button fragment is the grip icon. Its menu fragment lists the icon
		// choices and, for some block types, the colour choices.
		__builder.OpenComponent<MenuControl>(736);
		__builder.AddAttribute(737, "ButtonFragment", (RenderFragment)(__button =>
		{
			__button.AddMarkupContent(738, "<div class=\"w-6 h-6 flex items-center justify-center rounded cursor-grab hover:bg-vapp-elevated-3 text-vapp-text-dim hover:text-vapp-text-muted transition-colors\"><i class=\"fa-solid fa-grip-dots-vertical text-sm\"></i></div>");
		}));
		__builder.AddAttribute(739, "MenuFragment", (RenderFragment)(__menu =>
		{
			__menu.OpenElement(740, "button");
			__menu.AddAttribute(741, "type", "button");
			// The "no icon" entry passes null as the new icon.
			__menu.AddAttribute(742, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnBlockIconChangeAsync(block, null)));
			__menu.AddEventStopPropagationAttribute(743, "onclick", true);
			// The "no icon" entry is highlighted when Icon is blank or is not one of
			// PredefinedIconManager's options. A block carrying an unrecognised icon string is
			// therefore shown as having no icon.
			__menu.AddAttribute(744, "class", $"flex items-center gap-2 w-full px-3 py-1.5 text-xs text-left transition-colors hover:bg-vapp-elevated-3 {(string.IsNullOrWhiteSpace(block.Icon) || !PredefinedIconManager.IsIconOption(block.Icon) ? "text-vapp-accent-primary/70" : "text-vapp-text-muted")}");
			__menu.AddMarkupContent(745, "<i class=\"fa-solid fa-times w-4 text-[10px]\"></i>");
			__menu.OpenElement(746, "span");
			__menu.AddContent(747, Localizer["AiScriptEditDialog.NoIcon"]);
			__menu.CloseElement();
			if (string.IsNullOrWhiteSpace(block.Icon) || !PredefinedIconManager.IsIconOption(block.Icon))
			{
				__menu.AddMarkupContent(748, "<i class=\"fa-solid fa-check text-vapp-accent-primary text-[10px] ml-auto\"></i>");
			}
			__menu.CloseElement();
			__menu.AddMarkupContent(749, "<div class=\"w-rasp_stica_50 mx-2 my-1 border-t border-vapp-border\"></div>");
			// The icon choices depend on the block type. An entry is selected only when its Value
			// equals block.Icon exactly.
			foreach (var iconOption in GetBlockTypeIcons(block.Type))
			{
				var isSelected = block.Icon == iconOption.Value;
				__menu.OpenElement(750, "button");
				__menu.AddAttribute(751, "type", "button");
				// Each closure captures its own iconOption, because a foreach variable is scoped
				// per iteration in C#.
				__menu.AddAttribute(752, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnBlockIconChangeAsync(block, iconOption.Value)));
				__menu.AddEventStopPropagationAttribute(753, "onclick", true);
				__menu.AddAttribute(754, "class", $"flex items-center gap-2 w-full px-3 py-1.5 text-xs text-left transition-colors hover:bg-vapp-elevated-3 {(isSelected ? "text-vapp-accent-primary" : "text-vapp-text-muted")}");
				__menu.OpenElement(755, "i");
				__menu.AddAttribute(756, "class", $"{iconOption.Value} w-4");
				__menu.CloseElement();
				__menu.OpenElement(757, "span");
				__menu.AddContent(758, iconOption.Label);
				__menu.CloseElement();
				if (isSelected)
				{
					__menu.AddMarkupContent(759, "<i class=\"fa-solid fa-check text-vapp-accent-primary text-[10px] ml-auto\"></i>");
				}
				__menu.CloseElement();
			}
			// The colour section only appears for block types where GetBlockTypeUsesColor is true.
			// The options come grouped and the groups are flattened into one list.
			if (GetBlockTypeUsesColor(block.Type))
			{
				__menu.AddMarkupContent(760, "<div class=\"w-40 mx-2 my-1 border-t border-vapp-border\"></div>");
				foreach (var colorGroup in GetPredefinedColorGroups())
				{
					foreach (var colorOption in colorGroup.Options)
					{
						// Options whose Value is not a ColorOption are skipped, so a group may
						// contribute fewer buttons than it has options.
						if (colorOption.Value is not PredefinedIconManager.ColorOption colorVal) { continue; }
						// The default colour counts as selected only when Icon is exactly
						// "fa-solid fa-list". Any other colour counts as selected when Icon
						// contains both its BaseIcon and its FgClass as substrings, so the BgClass
						// is not compared.
						var isSelected = colorVal.IsDefault
							? (block.Icon == "fa-solid fa-list")
							: (block.Icon?.Contains(colorVal.BaseIcon) == true && block.Icon?.Contains(colorVal.FgClass) == true);
						// The stored icon is the three class strings joined by spaces. If BaseIcon
						// is "b", FgClass is "f" and BgClass is "g", choosing it sets Icon to "b f
						// g". That value then passes the Contains test above on the next render.
						var newIcon = $"{colorVal.BaseIcon} {colorVal.FgClass} {colorVal.BgClass}";
						__menu.OpenElement(761, "button");
						__menu.AddAttribute(762, "type", "button");
						__menu.AddAttribute(763, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnBlockIconChangeAsync(block, newIcon)));
						__menu.AddEventStopPropagationAttribute(764, "onclick", true);
						__menu.AddAttribute(765, "class", $"flex items-center gap-2 w-full px-3 py-1.5 text-xs text-left transition-colors hover:bg-vapp-elevated-3 {(isSelected ? "text-vapp-accent-primary" : "text-vapp-text-muted")}");
						__menu.OpenElement(766, "i");
						// The default option previews as a plain list icon without a foreground
						// class. Other options preview with their base icon tinted by FgClass.
						__menu.AddAttribute(767, "class", $"{(colorVal.IsDefault ? "fa-solid fa-list" : colorVal.BaseIcon)} {(colorVal.IsDefault ? "" : colorVal.FgClass)} w-4");
						__menu.CloseElement();
						__menu.OpenElement(768, "span");
						__menu.AddContent(769, colorOption.Label);
						__menu.CloseElement();
						if (isSelected)
						{
							__menu.AddMarkupContent(770, "<i class=\"fa-solid fa-check text-vapp-accent-primary text-[10px] ml-auto\"></i>");
						}
						__menu.CloseElement();
					}
				}
			}
		}));
		// Stores the rendered MenuControl instance on the block itself, so code holding the block
		// can reach its menu. The capture runs again whenever the component instance is created.
		__builder.AddComponentReferenceCapture(784, component => block.ButtonReference = (MenuControl)component);
		__builder.CloseComponent();
		__builder.CloseElement();

		// Content area
		__builder.OpenElement(786, "div");
		__builder.AddAttribute(787, "class", "flex-1 min-w-0");
		// A Text block renders as an empty contenteditable div; no text content is written into it
		// here. Its id "block-{Id}" and data-block-id attribute are what tie the DOM element back
		// to the block.
		if (block.Type == VulcanShared.Model.InstructionBlockType.Text)
		{
			__builder.OpenElement(788, "div");
			__builder.AddAttribute(789, "id", $"block-{block.Id}");
			__builder.AddAttribute(790, "contenteditable", "true");
			__builder.AddAttribute(791, "data-block-id", block.Id);
			// Only the first block at depth 0 gets the localised base-instruction placeholder.
			// Every other Text block gets the fixed English text. The placeholder is shown by the
			// CSS empty:before rule that reads the data-placeholder attribute.
			__builder.AddAttribute(792, "data-placeholder", isFirst && block.Depth == 0 ? Localizer["AiScriptEditDialog.BaseInstructionPlaceholder"] : "Add more instructions...");
			// Browser spellchecking follows the user's EnableSpellcheck setting, written as the
			// string "true" or "false" because HTML expects those values.
			__builder.AddAttribute(793, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
			__builder.AddAttribute(794, "class", "min-h-[1.5em] py-1 text-sm leading-relaxed text-vapp-text-primary focus:outline-none empty:before:content-[attr(data-placeholder)] empty:before:text-vapp-text-dim");
			__builder.AddAttribute(795, "style", "white-space: pre-wrap; word-break: break-word;");
			__builder.CloseElement();
		}
		else if (block.Type == VulcanShared.Model.InstructionBlockType.If || block.Type == VulcanShared.Model.InstructionBlockType.ElseIf || block.Type == VulcanShared.Model.InstructionBlockType.Else)
		{
			// Collapse state lives in _collapsedBlocks, keyed by block Id, so it persists across
			// renders without being stored on the block.
			var collapsed = _collapsedBlocks.Contains(block.Id);
			var isIf = block.Type == VulcanShared.Model.InstructionBlockType.If;
			var isElseIf = block.Type == VulcanShared.Model.InstructionBlockType.ElseIf;
			// These two checks decide whether the connector line is drawn. They also decide how
			// far the line reaches up and down, linking this card to neighbouring If/ElseIf/Else
			// cards.
			var hasFollowingBlock = IsFollowedByChainBlock(block);
			var hasPrecedingBlock = IsPrecededByChainBlock(block);

			__builder.OpenElement(796, "div");
			__builder.AddAttribute(797, "class", "relative mt-2");
			if (hasPrecedingBlock || hasFollowingBlock)
			{
				// Vertical line connecting to previous/next condition blocks
				__builder.OpenElement(798, "div");
				__builder.AddAttribute(799, "class", "absolute left-0 top-0 bottom-0 w-6 pointer-events-none");
				__builder.AddAttribute(800, "style", "z-index: 1;");
				__builder.OpenElement(801, "div");
				__builder.AddAttribute(802, "class", "absolute left-[11px] w-[2px] bg-[rgb(var(--vapp-accent-warning)/40%)]");
				// The line starts at the top of the card when a chain block precedes it, or at
				// 21px otherwise. That is level with the dot and the stub drawn at top 21px. It
				// ends 8px past the bottom when a chain block follows, bridging the mt-2 gap, or
				// at 21px from the top otherwise. An If followed only by an Else therefore gets a
				// line from 21px down past its bottom edge.
				__builder.AddAttribute(803, "style", $"top: {(hasPrecedingBlock ? "0px" : "21px")}; bottom: {(hasFollowingBlock ? "-8px" : "calc(100% - 21px)")};");
				__builder.CloseElement();
				__builder.AddMarkupContent(804, "<div class=\"absolute left-[5px] top-[15px] w-[14px] h-[14px] rounded-full border-2 border-[rgb(var(--vapp-accent-warning))] bg-vapp-elevated-1 shadow-[0_0_10px_rgb(var(--vapp-accent-warning)/60%)]\"></div>\n<div class=\"absolute left-[19px] top-[21px] w-[5px] h-[2px] bg-[rgb(var(--vapp-accent-warning)/40%)]\"></div>");
				__builder.CloseElement();
			}
			__builder.OpenElement(805, "div");
			__builder.AddAttribute(806, "class", $"ml-6 rounded-xl overflow-hidden transition-all border {(collapsed ? "border-vapp-border bg-vapp-elevated-2/30" : "border-vapp-accent-warning/30 bg-gradient-to-r from-[rgb(var(--vapp-accent-warning)/4%)] to-transparent")}");
			__builder.OpenElement(807, "div");
			__builder.AddAttribute(808, "class", $"flex items-center gap-2 px-4 py-2.5 cursor-pointer select-none {(collapsed ? "" : "bg-[rgb(var(--vapp-accent-warning)/5%)]")}");
			// Clicking the header toggles collapse. Remove returns false when the Id was absent,
			// and only then is it added, so one set serves as the toggle.
			__builder.AddAttribute(809, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
			{
				if (!_collapsedBlocks.Remove(block.Id))
				{
					_collapsedBlocks.Add(block.Id);
				}
			}));
			__builder.OpenElement(810, "i");
			__builder.AddAttribute(811, "class", $"fa-solid fa-chevron-right text-xs transition-transform {(collapsed ? "" : "rotate-90")} {(collapsed ? "text-vapp-text-dim" : "text-vapp-accent-warning")}");
			__builder.CloseElement();
			__builder.OpenElement(813, "span");
			__builder.AddAttribute(814, "class", $"font-semibold text-sm {(collapsed ? "text-vapp-text-dim" : "text-vapp-accent-warning")}");
			// The header label is IF, ELSE IF or ELSE, chosen from the two flags above; any block
			// that is neither If nor ElseIf is labelled ELSE.
			__builder.AddContent(815, isIf ? "IF" : (isElseIf ? "ELSE IF" : "ELSE"));
			__builder.CloseElement();

			// Else blocks have no condition, so their header holds only the chevron and label.
			if (block.Type != VulcanShared.Model.InstructionBlockType.Else)
			{
				// With no script parameters there is nothing to test, so the header offers to
				// create a parameter instead of showing condition editors.
				if (_parameters.Count == 0)
				{
					__builder.OpenElement(816, "button");
					__builder.AddAttribute(817, "type", "button");
					__builder.AddAttribute(818, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateParameterFromCondition));
					// Stopping the click keeps it from reaching the header's collapse toggle.
					__builder.AddEventStopPropagationAttribute(819, "onclick", true);
					__builder.AddAttribute(820, "class", "flex items-center gap-1.5 px-2 py-1 text-xs bg-vapp-accent-secondary/10 hover:bg-vapp-accent-secondary/20 text-vapp-accent-secondary rounded-lg transition-colors");
					__builder.AddMarkupContent(821, "<i class=\"fa-solid fa-plus\"></i>\n");
					__builder.OpenElement(822, "span");
					__builder.AddContent(823, Localizer["AiScriptEditDialog.CreateParameter"]);
					__builder.CloseElement();
					__builder.CloseElement();
				}
				else if (!hasConditionableParams)
				{
					__builder.OpenElement(824, "button");
					__builder.AddAttribute(825, "type", "button");
					__builder.AddAttribute(826, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EditFirstParameterChoices));
					__builder.AddEventStopPropagationAttribute(827, "onclick", true);
					__builder.AddAttribute(828, "class", "flex items-center gap-1.5 px-2 py-1 text-xs bg-vapp-accent-secondary/10 hover:bg-vapp-accent-secondary/20 text-vapp-accent-secondary rounded-lg transition-colors");
					__builder.AddMarkupContent(829, "<i class=\"fa-solid fa-list\"></i>\n");
					__builder.OpenElement(830, "span");
					__builder.AddContent(831, Localizer["AiScriptEditDialog.AddChoicesToParameter"]);
					__builder.CloseElement();
					__builder.CloseElement();
				}
				else
				{
					// Ensure condition exists
					EnsureBlockHasCondition(block);

					// Get first condition to show in collapsed view
					EditorCondition? firstCondition = block.Condition.IsCompound ? block.Condition.SubConditions?.FirstOrDefault() : block.Condition;
					// isFirstConditionTextParam is true only when the parameter is found and is of
					// Text type. An unknown ParameterId therefore falls through to the dropdown
					// value editor.
					var firstConditionParam = firstCondition != null ? _parameters.FirstOrDefault(p => p.Id == firstCondition.ParameterId) : null;
					var isFirstConditionTextParam = firstConditionParam?.Type == ScriptParameterType.Text;

					if (collapsed)
					{
						// Collapsed view - condition summary (read-only)
						if (firstCondition != null)
						{
							__builder.OpenElement(832, "span");
							__builder.AddAttribute(833, "class", "text-sm text-vapp-text-muted");
							__builder.AddContent(834, GetConditionParameterLabel(firstCondition.ParameterId));
							__builder.AddContent(835, " ");
							__builder.AddContent(836, GetOperatorLabel(firstCondition.Operator));
							__builder.AddContent(837, " \"");
							__builder.AddContent(838, firstCondition.Value);
							__builder.AddContent(839, "\"");
							__builder.CloseElement();
							// The summary counts the hidden sub-conditions. With three
							// sub-conditions it reads the first one followed by "(+2 more)".
							if (block.Condition.IsCompound && (block.Condition.SubConditions?.Count ?? 0) > 1)
							{
								__builder.OpenElement(840, "span");
								__builder.AddAttribute(841, "class", "text-xs text-vapp-text-dim");
								__builder.AddContent(842, "(+");
								__builder.AddContent(843, block.Condition.SubConditions!.Count - 1);
								__builder.AddContent(844, " more)");
								__builder.CloseElement();
							}
						}
					}
					else
					{
						// Expanded view - interactive dropdowns
						if (firstCondition != null)
						{
							__builder.OpenComponent<SelectDropDownControl>(845);
							__builder.AddComponentParameter(846, "Label", GetConditionParameterLabel(firstCondition.ParameterId));
							__builder.AddComponentParameter(847, "ButtonBgClasses", "bg-vapp-elevated-2 hover:bg-vapp-elevated-3");
							__builder.AddComponentParameter(848, "Options", GetConditionParameterOptions(firstCondition.ParameterId));
							// The parameter dropdown only acts on string values. Any other
							// selected value completes without changing the condition.
							__builder.AddComponentParameter(849, "OnValueSelectedAsync", new Func<object, Task>(val => val is string pid ? UpdateConditionParameterAsync(firstCondition, pid) : Task.CompletedTask));
							__builder.CloseComponent();
							__builder.OpenComponent<SelectDropDownControl>(851);
							__builder.AddComponentParameter(852, "Label", GetOperatorLabel(firstCondition.Operator));
							__builder.AddComponentParameter(853, "ButtonBgClasses", "bg-vapp-elevated-2 hover:bg-vapp-elevated-3");
							__builder.AddComponentParameter(854, "Options", GetSimpleOperatorOptions(firstCondition.Operator));
							__builder.AddComponentParameter(855, "OnValueSelectedAsync", new Func<object, Task>(val => val is VulcanShared.Model.ConditionOperator op ? UpdateConditionOperatorAsync(firstCondition, op) : Task.CompletedTask));
							__builder.CloseComponent();

							// A Text parameter gets a free-text box updated on every keystroke.
							// Other parameter types get a dropdown of the values from
							// GetConditionValueOptions.
							if (isFirstConditionTextParam)
							{
								__builder.OpenElement(856, "input");
								__builder.AddAttribute(857, "type", "text");
								__builder.AddAttribute(858, "value", firstCondition.Value ?? "");
								__builder.AddAttribute(859, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, x => UpdateConditionValueAsync(firstCondition, x.Value?.ToString())));
								// The input sits inside the clickable header, so clicks must not
								// bubble up and collapse the card while the user is typing.
								__builder.AddEventStopPropagationAttribute(860, "onclick", true);
								__builder.AddAttribute(861, "placeholder", Localizer["AiScriptEditDialog.ConditionValuePlaceholder"]);
								__builder.AddAttribute(862, "class", "px-2 py-1 text-sm bg-vapp-elevated-2 hover:bg-vapp-elevated-3 border border-vapp-border rounded-lg focus:outline-none focus:border-vapp-accent-primary min-w-[100px]");
								__builder.CloseElement();
							}
							else
							{
								__builder.OpenComponent<SelectDropDownControl>(863);
								__builder.AddComponentParameter(864, "Label", firstCondition.Value ?? "");
								__builder.AddComponentParameter(865, "ButtonBgClasses", "bg-vapp-elevated-2 hover:bg-vapp-elevated-3");
								__builder.AddComponentParameter(866, "Options", GetConditionValueOptions(firstCondition.ParameterId, firstCondition.Value));
								__builder.AddComponentParameter(867, "OnValueSelectedAsync", new Func<object, Task>(val => val is string s ? UpdateConditionValueAsync(firstCondition, s) : Task.CompletedTask));
								__builder.CloseComponent();
							}
						}
					}
				}
			}
			__builder.CloseElement();

			// The card body, with the condition editor, children and add buttons, exists only
			// while the card is expanded.
			if (!collapsed)
			{
				__builder.OpenElement(868, "div");
				__builder.AddAttribute(869, "class", "px-4 py-3 border-t border-vapp-accent-warning/15");
				// The body accepts dragover itself so that drops between nested rows are not
				// refused by the browser.
				__builder.AddEventPreventDefaultAttribute(870, "ondragover", true);
				__builder.AddEventStopPropagationAttribute(871, "ondragover", true);
				// Condition editor for If and ElseIf
				if (block.Condition != null && block.Type != VulcanShared.Model.InstructionBlockType.Else)
				{
					// Additional sub-conditions (index 1+) shown separately
					if (block.Condition.IsCompound && block.Condition.SubConditions != null && block.Condition.SubConditions.Count > 1)
					{
						__builder.OpenElement(872, "div");
						__builder.AddAttribute(873, "class", "mb-3 pb-3 border-b border-vapp-border/50");
						for (int i = 1; i < block.Condition.SubConditions.Count; i++)
						{
							var sub = block.Condition.SubConditions[i];
							// A copy of the loop counter is taken because a C# for variable is
							// shared by all iterations. A closure capturing i directly would see
							// Count when clicked.
							var subIndex = i;
							var subConditionParam = _parameters.FirstOrDefault(p => p.Id == sub.ParameterId);
							var isTextParam = subConditionParam?.Type == ScriptParameterType.Text;

							__builder.OpenElement(874, "div");
							__builder.AddAttribute(875, "class", "flex items-center gap-2 mb-2");
							__builder.OpenComponent<SelectDropDownControl>(876);
							// Every row shows the same AND/OR label, because the compound
							// condition holds a single Operator. Changing it from any row goes
							// through UpdateCompoundOperatorAsync for the whole condition.
							__builder.AddComponentParameter(877, "Label", block.Condition.Operator == VulcanShared.Model.ConditionOperator.And ? "AND" : "OR");
							__builder.AddComponentParameter(878, "ButtonBgClasses", "bg-vapp-accent-warning/10 hover:bg-vapp-accent-warning/20");
							__builder.AddComponentParameter(879, "ButtonTextColorClasses", "text-vapp-accent-warning hover:text-vapp-accent-warning");
							__builder.AddComponentParameter(880, "ButtonBorderClasses", "border-vapp-accent-warning/15 focus:border-vapp-accent-warning/25");
							__builder.AddComponentParameter(881, "ButtonRingClasses", "focus:ring-1 focus:ring-offset-0 focus:ring-offset-vapp-accent-warning focus:ring-vapp-accent-warning");
							__builder.AddComponentParameter(882, "Options", GetCompoundOperatorOptions(block.Condition.Operator));
							__builder.AddComponentParameter(883, "OnValueSelectedAsync", new Func<object, Task>(val => val is VulcanShared.Model.ConditionOperator op ? UpdateCompoundOperatorAsync(block, block.Condition, op) : Task.CompletedTask));
							__builder.CloseComponent();
							__builder.OpenComponent<SelectDropDownControl>(885);
							__builder.AddComponentParameter(886, "Label", GetConditionParameterLabel(sub.ParameterId));
							__builder.AddComponentParameter(887, "ButtonBgClasses", "bg-vapp-elevated-2 hover:bg-vapp-elevated-3");
							__builder.AddComponentParameter(888, "Options", GetConditionParameterOptions(sub.ParameterId));
							__builder.AddComponentParameter(889, "OnValueSelectedAsync", new Func<object, Task>(val => val is string pid ? UpdateConditionParameterAsync(sub, pid) : Task.CompletedTask));
							__builder.CloseComponent();
							__builder.OpenComponent<SelectDropDownControl>(891);
							__builder.AddComponentParameter(892, "Label", GetOperatorLabel(sub.Operator));
							__builder.AddComponentParameter(893, "ButtonBgClasses", "bg-vapp-elevated-2 hover:bg-vapp-elevated-3");
							__builder.AddComponentParameter(894, "Options", GetSimpleOperatorOptions(sub.Operator));
							__builder.AddComponentParameter(895, "OnValueSelectedAsync", new Func<object, Task>(val => val is VulcanShared.Model.ConditionOperator op ? UpdateConditionOperatorAsync(sub, op) : Task.CompletedTask));
							__builder.CloseComponent();

							if (isTextParam)
							{
								__builder.OpenElement(896, "input");
								__builder.AddAttribute(897, "type", "text");
								__builder.AddAttribute(898, "value", sub.Value ?? "");
								__builder.AddAttribute(899, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, x => UpdateConditionValueAsync(sub, x.Value?.ToString())));
								__builder.AddAttribute(900, "placeholder", Localizer["AiScriptEditDialog.ConditionValuePlaceholder"]);
								__builder.AddAttribute(901, "class", "px-2 py-1 text-sm bg-vapp-elevated-2 hover:bg-vapp-elevated-3 border border-vapp-border rounded-lg focus:outline-none focus:border-vapp-accent-primary min-w-[100px]");
								__builder.CloseElement();
							}
							else
							{
								__builder.OpenComponent<SelectDropDownControl>(902);
								__builder.AddComponentParameter(903, "Label", sub.Value ?? "");
								__builder.AddComponentParameter(904, "ButtonBgClasses", "bg-vapp-elevated-2 hover:bg-vapp-elevated-3");
								__builder.AddComponentParameter(905, "Options", GetConditionValueOptions(sub.ParameterId, sub.Value));
								__builder.AddComponentParameter(906, "OnValueSelectedAsync", new Func<object, Task>(val => val is string s ? UpdateConditionValueAsync(sub, s) : Task.CompletedTask));
								__builder.CloseComponent();
							}

							// Remove this condition
							__builder.OpenElement(907, "button");
							__builder.AddAttribute(908, "type", "button");
							// Removes the sub-condition at this row's captured index.
							__builder.AddAttribute(909, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveSubCondition(block.Condition!, subIndex)));
							__builder.AddAttribute(910, "class", "p-1 text-vapp-text-dim hover:text-vapp-accent-error transition-colors");
							__builder.AddMarkupContent(911, "<i class=\"fa-solid fa-xmark text-xs\"></i>");
							__builder.CloseElement();
							__builder.CloseElement();
						}
						__builder.CloseElement();
					}

					// Add AND/OR buttons
					__builder.OpenElement(912, "div");
					__builder.AddAttribute(913, "class", "flex gap-2 mb-3");
					__builder.OpenElement(914, "button");
					__builder.AddAttribute(915, "type", "button");
					__builder.AddAttribute(916, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddConditionWithOperator(block.Id, VulcanShared.Model.ConditionOperator.And)));
					__builder.AddAttribute(917, "class", "px-2 py-1 text-xs text-vapp-accent-warning/70 hover:text-vapp-accent-warning hover:bg-vapp-accent-warning/10 rounded transition-colors");
					__builder.AddMarkupContent(918, "\n+ AND\n");
					__builder.CloseElement();
					__builder.OpenElement(920, "button");
					__builder.AddAttribute(921, "type", "button");
					__builder.AddAttribute(922, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddConditionWithOperator(block.Id, VulcanShared.Model.ConditionOperator.Or)));
					__builder.AddAttribute(923, "class", "px-2 py-1 text-xs text-vapp-accent-warning/70 hover:text-vapp-accent-warning hover:bg-vapp-accent-warning/10 rounded transition-colors");
					__builder.AddMarkupContent(924, "\n+ OR\n");
					__builder.CloseElement();
					__builder.CloseElement();
				}
				// Nested blocks
				if (block.Children.Count > 0)
				{
					// Each child is rendered recursively through RenderBlock. IndexOf supplies
					// whether it is the first or the last child.
					foreach (var child in block.Children)
					{
						__builder.AddContent(925, RenderBlock(child, block.Children.IndexOf(child) == 0, block.Children.IndexOf(child) == block.Children.Count - 1));
					}
					// End drop zone for appending to this condition block
					if (_draggedBlockId != null)
					{
						__builder.OpenElement(926, "div");
						// The zone turns primary-tinted for a valid drop and danger-tinted with a
						// not-allowed cursor for an invalid one. The same check picks the colour
						// of the line at 393.
						__builder.AddAttribute(927, "class", $"relative h-6 {(_dropTargetBlockId == $"end-{block.Id}" ? (_isDropValid ? "bg-vapp-accent-primary/10" : "bg-vapp-accent-danger/10 cursor-not-allowed") : "")}");
						__builder.AddEventPreventDefaultAttribute(928, "ondragover", true);
						__builder.AddEventStopPropagationAttribute(929, "ondragover", true);
						__builder.AddAttribute(930, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => OnDropAtEndOfParent(block)));
						__builder.AddEventStopPropagationAttribute(931, "ondrop", true);
						__builder.AddAttribute(932, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () => DragState.SetDropTarget($"end-{block.Id}", allowNesting: true)));
						__builder.AddEventStopPropagationAttribute(933, "ondragenter", true);
						if (_dropTargetBlockId == $"end-{block.Id}")
						{
							__builder.OpenElement(934, "div");
							__builder.AddAttribute(935, "class", $"absolute top-0 left-0 right-0 h-0.5 {(_isDropValid ? "bg-vapp-accent-primary" : "bg-vapp-accent-danger")}");
							__builder.CloseElement();
						}
						__builder.CloseElement();
					}
				}
				else
				{
					// End drop zone for empty condition blocks - always rendered as target for drag-and-drop
					__builder.OpenElement(936, "div");
					__builder.AddAttribute(937, "class", $"text-sm text-vapp-text-dim italic py-2 {(_draggedBlockId != null && _dropTargetBlockId == $"end-{block.Id}" && !_isDropValid ? "cursor-not-allowed" : "")}");
					__builder.AddEventPreventDefaultAttribute(938, "ondragover", true);
					__builder.AddEventStopPropagationAttribute(939, "ondragover", true);
					__builder.AddAttribute(940, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => OnDropAtEndOfParent(block)));
					__builder.AddEventStopPropagationAttribute(941, "ondrop", true);
					__builder.AddAttribute(942, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () => DragState.SetDropTarget($"end-{block.Id}", allowNesting: true)));
					__builder.AddEventStopPropagationAttribute(943, "ondragenter", true);
					// The insertion line appears only while dragging over this block's end target.
					// It uses the same valid and invalid colours as the non-empty case.
					if (_draggedBlockId != null && _dropTargetBlockId == $"end-{block.Id}")
					{
						__builder.OpenElement(944, "div");
						__builder.AddAttribute(945, "class", $"h-0.5 {(_isDropValid ? "bg-vapp-accent-primary" : "bg-vapp-accent-danger")} mb-2");
						__builder.CloseElement();
					}
					__builder.AddMarkupContent(946, "No content. Drag a block here or add one below.\n");
					__builder.CloseElement();
				}
				// The footer always offers adding a Text child. ELSE IF and ELSE are offered only
				// on the If block that heads a chain.
				__builder.OpenElement(947, "div");
				__builder.AddAttribute(948, "class", "flex gap-2 mt-2 pt-2 border-t border-vapp-border/50");
				__builder.OpenElement(949, "button");
				__builder.AddAttribute(950, "type", "button");
				__builder.AddAttribute(951, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddTextBlockToParent(block)));
				__builder.AddAttribute(952, "class", "px-2 py-1 text-xs text-vapp-text-muted hover:text-vapp-text-primary hover:bg-vapp-elevated-3 rounded transition-colors");
				__builder.AddContent(953, "+ Text");
				__builder.CloseElement();
				if (block.Type == VulcanShared.Model.InstructionBlockType.If)
				{
					__builder.OpenElement(954, "button");
					__builder.AddAttribute(955, "type", "button");
					__builder.AddAttribute(956, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddElseIfBlock(block)));
					__builder.AddAttribute(957, "class", "px-2 py-1 text-xs text-vapp-accent-warning/70 hover:text-vapp-accent-warning hover:bg-vapp-accent-warning/10 rounded transition-colors");
					__builder.AddContent(958, "+ ELSE IF");
					__builder.CloseElement();
					// ELSE is offered only while the chain has no Else yet, so a chain can end in
					// at most one Else from this button.
					if (!HasElseInChain(block))
					{
						__builder.OpenElement(959, "button");
						__builder.AddAttribute(960, "type", "button");
						__builder.AddAttribute(961, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddElseBlock(block)));
						__builder.AddAttribute(962, "class", "px-2 py-1 text-xs text-vapp-accent-warning/70 hover:text-vapp-accent-warning hover:bg-vapp-accent-warning/10 rounded transition-colors");
						__builder.AddContent(963, "+ ELSE");
						__builder.CloseElement();
					}
				}
				__builder.CloseElement();
				__builder.CloseElement();
			}
			__builder.CloseElement();
			__builder.CloseElement();
		}
		// Closes the content area that was opened for both the text and the condition layouts.
		__builder.CloseElement();

		// Delete button
		__builder.OpenElement(965, "button");
		__builder.AddAttribute(966, "type", "button");
		// The button stays hidden until the row is hovered. When canDelete is false it is disabled
		// and shows a not-allowed cursor, so the last remaining Text block cannot be removed.
		__builder.AddAttribute(967, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteBlockAsync(block.Id)));
		__builder.AddAttribute(968, "disabled", !canDelete);
		__builder.AddAttribute(969, "class", $"w-6 h-6 flex items-center justify-center rounded opacity-0 group-hover:opacity-50 hover:!opacity-100 text-vapp-text-dim hover:text-vapp-accent-danger hover:bg-vapp-elevated-3 transition-all {(!canDelete ? "cursor-not-allowed" : "")}");
		__builder.AddMarkupContent(970, "<i class=\"fa-solid fa-times text-xs\"></i>");
		__builder.CloseElement();
		__builder.CloseElement();
	}
}
