/*
 * Lets the user edit an AI script either as a tree of visual instruction blocks or as code text,
 * and saves a prebuilt script as a renamed copy. Show copies the script into dialog state:
 * parameters, an EditorBlock tree with Parent links, and code text that is either the stored
 * source or a serialization of the blocks. It then resets the editor flags and opens the dialog.
 * After each render while the dialog is visible, OnAfterRenderAsync starts the JS editor for the
 * current mode once, handing it a .NET reference. The JS side calls back into the JSInvokable
 * methods, and code edits are parsed and applied back to the dialog state.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Sys;
using VulcanShared.Controls;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Model;
using VulcanShared.Services;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;

namespace VulcanShared.Controls.Dialogs.Settings;

public partial class AiScriptEditDialog : VenusComponentBase, IAsyncDisposable
{
	/// <summary>
	/// Element identifiers handed to the JS helpers when starting the code editor, pushing its
	/// error markers and rendering the guide example.
	/// </summary>
	private const string CodeEditorElementId = "ai-script-code-editor";
	private const string CodeEditorLineNumbersId = "ai-script-code-lines";
	private const string CodeGuideExampleElementId = "ai-script-code-example";

	[Parameter]
	public EventCallback<AiScript> OnSave { get; set; }

	[Parameter]
	public BrainContext BrainContext { get; set; }

	/// <summary>
	/// Read only to keep copy names unique; a null list counts as no existing names.
	/// </summary>
	[Parameter]
	public List<AiScript> ExistingScripts { get; set; }

	private BaseDialog _baseDialog;
	private MenuControl _insertMenuRef;
	/// <summary>
	/// Both toggles are seeded by Show and passed to the serializer as true when on and null rather
	/// than false when off.
	/// </summary>
	private bool _webSearchEnabled;
	private bool _reasoningEnabled;
	private Tab _activeTab;
	/// <summary>
	/// Show clears this and the code-editor flag so the next visible render starts the JS side of
	/// the active editor again.
	/// </summary>
	private bool _editorInitialized;
	private bool _codeEditorInitialized;
	/// <summary>
	/// Set once the guide example has been rendered, so the JS render call runs a single time
	/// rather than after every render.
	/// </summary>
	private bool _codeGuideExampleInitialized;
	private AiScriptParameter _editingParameterBackup;
	private bool _isEditingNewParameter;
	private EditorMode _editorMode;
	private bool _codeVimEnabled;
	private bool _showCodeGuidePanel;
	/// <summary>
	/// Holds the stored CodeSource or the user's latest typed text; null means the code text comes
	/// from serializing the blocks.
	/// </summary>
	private string _codeEditorSourceText;
	/// <summary>
	/// Holds the serialization of the last valid parse of typed code; it stays null until a parse
	/// succeeds.
	/// </summary>
	private string _codeEditorSourceCanonical;
	/// <summary>
	/// Created lazily in OnAfterRenderAsync and shared by both editors; Show and Hide dispose it so
	/// a new session gets a fresh reference.
	/// </summary>
	private DotNetObjectReference<AiScriptEditDialog> _dotNetRef;
	private string _draggedBlockId;
	private string _dropTargetBlockId;
	private bool _dropAbove;
	private bool _dropAtEnd;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// The wavy error underline shows its tooltip from the element's data-error attribute after
		// a 400 ms hover, and the vim normal-mode caret is a blinking block drawn over a
		// transparent native caret.
		builder.AddMarkupContent(0, "<style>\n\t.line-num-gutter {\n\t  --gutter-w: 44px; /* match your gutter width */\n\t  background: linear-gradient(\n\t\tto right,\n\t\trgb(var(--vapp-surface-3)) 0 var(--gutter-w),\n\t\ttransparent var(--gutter-w) 100%\n\t  );\n\t  overflow: hidden;\n\t}\n\t.script-code-editor-shell {\n\t\tdisplay: flex;\n\t\talign-items: stretch;\n\t}\n\n\t.script-code-editor-lines {\n\t\tfont-family: \"JetBrains Mono\", \"SF Mono\", Menlo, Consolas, \"Liberation Mono\", monospace;\n\t\tfont-size: 0.875rem;\n\t\tline-height: 1.5;\n\t\twhite-space: pre;\n\t\ttext-align: right;\n\t\tpadding: 1rem 0.75rem 1rem 0;\n\t\tcolor: rgb(var(--vapp-text-dim));\n\t\tborder-right: 1px solid rgb(var(--vapp-border));\n\t\tuser-select: none;\n\t\tflex-shrink: 0;\n\t\tmin-width: 2.75rem;\n\t\toverflow: hidden;\n\t}\n\n\t.script-code-editor-pane {\n\t\tflex: 1;\n\t\tmin-width: 0;\n\t\tpadding: 1rem;\n\t\toverflow: auto;\n\t}\n\n\t.script-code-editor {\n\t\tfont-family: \"JetBrains Mono\", \"SF Mono\", Menlo, Consolas, \"Liberation Mono\", monospace;\n\t\tfont-size: 0.875rem;\n\t\tline-height: 1.5;\n\t\ttab-size: 2;\n\t\tflex: 1;\n\t\tmin-width: 0;\n\t\tposition: relative;\n\t}\n\n\t.script-code-editor-status {\n\t\tdisplay: flex;\n\t\talign-items: center;\n\t\tpadding: 0.125rem 0;\n\t\tborder-top: 1px solid rgb(var(--vapp-border-default));\n\t\tfont-family: \"JetBrains Mono\", \"SF Mono\", Menlo, Consolas, \"Liberation Mono\", monospace;\n\t\tfont-size: 0.7rem;\n\t\tletter-spacing: 0.08em;\n\t\ttext-transform: uppercase;\n\t\tbackground: rgb(var(--vapp-elevated-2) / 30%);\n\t}\n\n\t.script-code-editor-status-gutter {\n\t\tmin-width: 2.75rem;\n\t\tpadding: 0.35rem 0.75rem 0.35rem 0;\n\t\tborder-right: 1px solid rgb(var(--vapp-border));\n\t\tflex-shrink: 0;\n\t}\n\n\t.script-code-editor-status-text {\n\t\t\n\t}\n\n\t.script-code-editor-wrap {\n\t\twhite-space: pre-wrap;\n\t}\n\n\t.script-code-editor-no-wrap {\n\t\twhite-space: pre;\n\t\tmin-width: max-content;\n\t}\n\n\t.script-code-token-keyword {\n\t\tcolor: rgb(var(--vapp-accent-primary));\n\t\tfont-weight: 600;\n\t}\n\n\t.script-code-token-type {\n\t\tcolor: rgb(var(--vapp-accent-decorative));\n\t}\n\n\t.script-code-token-string {\n\t\tcolor: rgb(var(--vapp-accent-secondary));\n\t}\n\n\t.script-code-token-comment {\n\t\tcolor: rgb(var(--vapp-text-dim));\n\t\tfont-style: italic;\n\t}\n\n\t.script-code-token-operator {\n\t\tcolor: rgb(var(--vapp-accent-warning));\n\t}\n\n\t.script-code-token-error {\n\t\ttext-decoration: underline wavy rgb(var(--vapp-accent-danger));\n\t\ttext-decoration-thickness: 1px;\n\t\ttext-decoration-skip-ink: none;\n\t\tposition: relative;\n\t}\n\n\t.script-code-token-error::after {\n\t\tcontent: attr(data-error);\n\t\tposition: absolute;\n\t\tleft: 0;\n\t\tbottom: 100%;\n\t\ttransform: translateY(-6px);\n\t\tbackground: rgb(var(--vapp-accent-danger) / 30%);\n\t\tbackdrop-filter: blur(6px);\n\t\tcolor: rgb(var(--vapp-text-on-accent));\n\t\tborder: 1px solid rgb(var(--vapp-accent-danger)/60%);\n\t\tbox-shadow: 0 6px 16px rgb(0 0 0 / 30%);\n\t\tpadding: 6px 8px;\n\t\tborder-radius: 6px;\n\t\tfont-size: 0.75rem;\n\t\tline-height: 1.2;\n\t\twhite-space: pre-wrap;\n\t\twidth: max-content;\n\t\tmax-width: 360px;\n\t\tz-index: 50;\n\t\topacity: 0;\n\t\tpointer-events: none;\n\t\ttransition: opacity 120ms ease-in-out;\n\t\ttransition-delay: 0ms;\n\t}\n\n\t@media (hover: hover) {\n\t\t.script-code-token-error:hover::after {\n\t\t\topacity: 1;\n\t\t\ttransition-delay: 400ms;\n\t\t}\n\t}\n\n\t.script-code-token-punctuation {\n\t\tcolor: rgb(var(--vapp-text-muted));\n\t}\n\n\t.script-code-token-identifier {\n\t\tcolor: rgb(var(--vapp-text-primary));\n\t}\n\n\t.script-code-editor.vim-normal {\n\t\tcaret-color: transparent;\n\t}\n\n\t.script-code-editor.vim-moving .script-code-editor-caret-block {\n\t\tanimation: none;\n\t}\n\n\t.script-code-editor-caret-block {\n\t\tposition: absolute;\n\t\tbackground: rgb(var(--vapp-text-primary));\n\t\topacity: 1;\n\t\tmix-blend-mode: difference;\n\t\tpointer-events: none;\n\t\tanimation: vimCaretBlink 1s steps(1, end) infinite;\n\t\tanimation-delay: 500ms;\n\t\tz-index: 60;\n\t}\n\n\t@keyframes vimCaretBlink {\n\t\t0%, 50% {\n\t\t\topacity: 1;\n\t\t}\n\t\t50.01%, 100% {\n\t\t\topacity: 0;\n\t\t}\n\t}\n\n\t.script-code-example {\n\t\toverflow-x: auto;\n\t}\n\n\t.script-code-guide-hidden {\n\t\topacity: 0;\n\t\tpointer-events: none;\n\t\tposition: absolute;\n\t\tinset: 0;\n\t\toverflow: hidden;\n\t}\n\n\t.script-code-guide-overlay {\n\t\tposition: absolute;\n\t\tinset: 0;\n\t\tbackground: rgb(var(--vapp-elevated-1));\n\t\tz-index: 50;\n\t\tdisplay: flex;\n\t\tflex-direction: column;\n\t}\n\n\t.script-code-guide-overlay-header {\n\t\tdisplay: flex;\n\t\talign-items: center;\n\t\tjustify-content: space-between;\n\t\tpadding: 0.5rem 1rem;\n\t\tborder-bottom: 1px solid rgb(var(--vapp-border-strong) / 50%);\n\t\tbackground: rgb(var(--vapp-elevated-2) / 70%);\n\t}\n\n\t.script-code-guide-overlay-body {\n\t\tflex: 1;\n\t\tmin-height: 0;\n\t\toverflow: auto;\n\t\tpadding: 1rem;\n\t}\n\n\t.script-live-preview {\n\t\tmax-height: 40%;\n\t}\n</style>\n\n");
		builder.OpenComponent<BaseDialog>(1);
		builder.AddComponentParameter(2, "Title", GetDialogTitle());
		builder.AddComponentParameter(3, "ShowSubmitButton", true);
		builder.AddComponentParameter(4, "ShowCancelButton", true);
		builder.AddComponentParameter(5, "BackgroundColorClasses", "bg-vapp-surface-3");
		builder.AddComponentParameter(6, "Settings", new BaseDialog.DialogSettings
		{
			RemoveDefaultPadding = true,
			PersistDialog = true,
			DisableScrolling = true,
			ContainerMaxHeightClass = "max-h-[90dvh]",
			DesktopSizingOverrideClasses = "h-[90dvh] max-h-[90dvh]"
		});
		builder.AddComponentParameter(7, "CustomSubmitButtonLabel", GetSubmitButtonLabel());
		builder.AddComponentParameter(8, "OnSubmitAsync", new Func<Task<bool>>(OnSubmitAsync));
		builder.AddAttribute(9, "ChildContent", (RenderFragment)RenderDialogBody);
		// The dialog is only available after this component has rendered; Show, Hide and
		// OnAfterRenderAsync all call through it.
		builder.AddComponentReferenceCapture(722, value => _baseDialog = (BaseDialog)value);
		builder.CloseComponent();
	}

	/// <summary>
	/// A new script never counts as prebuilt here, even when its IsPrebuilt flag is set.
	/// </summary>
	private bool IsEditingPrebuilt => !_isNew && _currentScript.IsPrebuilt;

	private string GetDialogTitle()
	{
		// The new-script check comes first, so a new script built from a prebuilt one gets the
		// create title rather than the copy title.
		if (_isNew) return Localizer["AiScriptEditDialog.CreateTitle"];
		if (_currentScript.IsPrebuilt) return Localizer["AiScriptEditDialog.CopyPrebuiltTitle"];
		return Localizer["AiScriptEditDialog.EditTitle"];
	}

	private string GetSubmitButtonLabel()
	{
		if (IsEditingPrebuilt) return Localizer["AiScriptEditDialog.SaveAsCopy"];
		return Localizer["AiScriptEditDialog.SaveScript"];
	}

	private string GenerateUniqueCopyName(string originalName)
	{
		// Names are compared ignoring case, so "Report (copy 1)" already blocks "Report (Copy 1)".
		var existingNames = ExistingScripts?
			.Select(s => s.Name)
			.ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		// Strip any existing "(Copy N)" suffix to get the base name
		var baseName = StripCopySuffix(originalName);

		// Tries suffixes 1 to 999 in order. For example, with original "Summarize (Copy 2)" and
		// existing names "Summarize (Copy 1)" and "Summarize (Copy 2)", the base is "Summarize", 1
		// and 2 are taken, and the method returns "Summarize (Copy 3)".
		for (int i = 1; i < 1000; i++)
		{
			var candidate = $"{baseName} (Copy {i})";
			if (!existingNames.Contains(candidate))
				return candidate;
		}

		// Reached only when all 999 numbered names are taken; six hex characters of a new GUID
		// stand in for the number, and this name is not checked against the existing set.
		return baseName + " (Copy " + Guid.NewGuid().ToString("N")[..6] + ")";
	}

	private static string StripCopySuffix(string name)
	{
		if (string.IsNullOrEmpty(name)) return name;
		// The lazy group plus the end anchor strip only the final suffix. "Report(Copy)" gives
		// "Report", and "A (Copy 1) (Copy 2)" gives "A (Copy 1)". A name that is only "(Copy 3)"
		// has nothing before the suffix, so it does not match and is returned as is.
		var match = Regex.Match(name, @"^(.+?)\s*\(Copy(?:\s+\d+)?\)$");
		return match.Success ? match.Groups[1].Value.TrimEnd() : name;
	}

	public void Show(AiScript script, bool isNew)
	{
		// Releases the reference from any earlier session before state is replaced;
		// OnAfterRenderAsync creates a new one when an editor starts.
		_dotNetRef?.Dispose();
		_dotNetRef = null;

		_currentScript = script;
		_isNew = isNew;

		// An existing prebuilt script is edited under a fresh copy name, so saving cannot reuse
		// the prebuilt name.
		if (!isNew && script.IsPrebuilt)
		{
			_scriptName = GenerateUniqueCopyName(script.Name);
		}
		else
		{
			_scriptName = script.Name;
		}

		_selectedIcon = string.IsNullOrEmpty(script.Icon) ? "wand-magic-sparkles" : script.Icon;
		// WebSearchEnabled is nullable, and comparing with true treats null as off.
		_webSearchEnabled = script.WebSearchEnabled == true;
		// Reasoning is on only when an effort level is set and it is not None.
		_reasoningEnabled = script.ReasoningEffort.HasValue && script.ReasoningEffort.Value != WelreLio.Core.AI.ModelRegistry.ReasoningEffortLevel.None;

		// Each parameter and its Options list are copied into new objects, so edits in the dialog
		// do not touch the script's own parameters. A null Options becomes an empty list.
		_parameters = script.Parameters?.Select(p => new AiScriptParameter
		{
			Id = p.Id,
			Label = p.Label,
			Type = p.Type,
			Options = new List<string>(p.Options ?? new List<string>()),
			DefaultValue = p.DefaultValue,
			Required = p.Required,
			Placeholder = p.Placeholder
		}).ToList() ?? new List<AiScriptParameter>();

		// When the script has no blocks, a single empty text block is added so the visual editor
		// always has somewhere to type.
		_blocks.Clear();
		if (script.InstructionBlocks != null && script.InstructionBlocks.Count > 0)
		{
			// Top-level blocks get a null Parent, which GetContainingList reads as living in
			// _blocks.
			_blocks = MapInstructionBlocksToEditor(script.InstructionBlocks, null);
		}
		else
		{
			_blocks.Add(new EditorBlock { Type = InstructionBlockType.Text, Text = "" });
		}

		_activeTab = Tab.Instructions;
		_editingParameterIndex = -1;
		_insertMenuRef?.HideMenu();
		_insertMenuSearch = "";
		_collapsedBlocks.Clear();
		_blockMenuRefs.Clear();
		_editorInitialized = false;
		_codeEditorInitialized = false;
		_editorMode = EditorMode.Visual;
		_codeErrors = new List<AiScriptCodeError>();
		// Source that is empty or only whitespace counts as absent, so the code text is rebuilt
		// from the mapped blocks and parameters instead.
		_codeEditorSourceText = string.IsNullOrWhiteSpace(script.CodeSource)
			? null
			: script.CodeSource;
		_codeEditorSourceCanonical = null;
		_codeEditorText = _codeEditorSourceText
			?? AiScriptCodeSerializer.Serialize(
				MapEditorBlocksToInstruction(_blocks),
				_parameters,
				null,
				_scriptName,
				_webSearchEnabled ? true : null,
				_reasoningEnabled ? true : null);

		_previewValues.Clear();
		_previewDefaults.Clear();
		// Only parameters that pass IsConditionableParam get preview entries, and both
		// dictionaries start with the same default value for each.
		foreach (var cp in _parameters.Where(IsConditionableParam))
		{
			var defaultVal = GetDefaultConditionValue(cp);
			_previewValues[cp.Id] = defaultVal;
			_previewDefaults[cp.Id] = defaultVal;
		}

		// Stays true until the first render after Show, which OnAfterRenderAsync uses to clear it.
		_isInitializing = true;
		_baseDialog.Show();
		StateHasChanged();
	}

	public void Hide()
	{
		_dotNetRef?.Dispose();
		_dotNetRef = null;

		_baseDialog.Hide();
	}

	private Task OnIconSelectedAsync(string icon)
	{
		_selectedIcon = icon;
		StateHasChanged();
		return Task.CompletedTask;
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		await base.OnAfterRenderAsync(firstRender);

		// While the dialog is hidden no JS setup runs and the init flags stay false, so setup
		// waits for a render with the dialog visible.
		if (!_baseDialog.IsShowing) return;
		// The first render after Show has sent the drop-downs their initial selection.
		_isInitializing = false;

		// Text blocks are collected depth-first, parent before children, so the id and text arrays
		// line up index by index for the JS side.
		if (_editorMode == EditorMode.Visual && !_editorInitialized)
		{
			_editorInitialized = true;
			var variableIds = _builtInVariables.Select(v => v.Id).ToArray();
			var textBlocks = GetAllTextBlocks().ToList();
			var textBlockIds = textBlocks.Select(b => b.Id).ToArray();
			var textBlockTexts = textBlocks.Select(b => b.Text).ToArray();

			// Reuses the reference if the other editor already created one in this session.
			_dotNetRef ??= DotNetObjectReference.Create(this);

			await VulcanJS.AiChatUtilsInvokeVoidAsync("initScriptEditorBlocks", textBlockIds, textBlockTexts, variableIds, _dotNetRef);
			await VulcanJS.AiChatUtilsInvokeVoidAsync("setupBlockNavigation", textBlockIds);

			await VulcanJS.VulcanUtilsInvokeVoidAsync("setupDragScroll", "script-editor-container");
		}

		if (_editorMode == EditorMode.Code && !_codeEditorInitialized)
		{
			_codeEditorInitialized = true;

			_dotNetRef ??= DotNetObjectReference.Create(this);

			await VulcanJS.AiChatUtilsInvokeVoidAsync(
				"initScriptCodeEditor",
				CodeEditorElementId,
				CodeEditorLineNumbersId,
				_codeEditorText,
				_dotNetRef);

			// Vim mode is pushed right after the code editor starts, so a toggle set earlier in
			// the session applies to the new editor.
			await VulcanJS.AiChatUtilsInvokeVoidAsync(
				"setScriptCodeEditorVimMode",
				CodeEditorElementId,
				_codeVimEnabled,
				_codeVimMode);
		}

		// The guide example is rendered only when code mode, the instructions tab and the guide
		// panel are all active; otherwise it waits for a later render.
		if (_editorMode == EditorMode.Code
			&& _activeTab == Tab.Instructions
			&& _showCodeGuidePanel
			&& !_codeGuideExampleInitialized)
		{
			await VulcanJS.AiChatUtilsInvokeVoidAsync(
				"renderScriptCodeExample",
				CodeGuideExampleElementId,
				GetCodeGuideExampleText());

			_codeGuideExampleInitialized = true;
		}
	}

	[JSInvokable]
	public void OnBlockTextChanged(string blockId, string text)
	{
		// Ids that match no block, or match a block that is not a text block, are ignored.
		var block = FindBlockById(blockId);
		if (block != null && block.Type == InstructionBlockType.Text)
		{
			block.Text = text;
			StateHasChanged();
		}
	}

	[JSInvokable]
	public async Task OnCodeEditorTextChanged(string text)
	{
		// Null text from JS becomes an empty string, so the parser and the stored source never see
		// null.
		_codeEditorText = text ?? "";
		_codeEditorSourceText = _codeEditorText;
		// The canonical form is cleared on every keystroke and is set again only when the new text
		// parses.
		_codeEditorSourceCanonical = null;

		var parseResult = AiScriptCodeParser.Parse(_codeEditorText);
		_codeErrors = parseResult.Errors;

		// Invalid text changes only the error list; the blocks and parameters keep their last
		// valid state while the errors are shown.
		if (parseResult.IsValid)
		{
			ApplyParsedCodeResult(parseResult);
			// Null block or parameter lists from the parse are serialized as empty lists.
			_codeEditorSourceCanonical = AiScriptCodeSerializer.Serialize(
				parseResult.Blocks ?? new List<InstructionBlock>(),
				parseResult.Parameters ?? new List<AiScriptParameter>(),
				null,
				_scriptName,
				_webSearchEnabled ? true : null,
				_reasoningEnabled ? true : null);
		}

		// Only line, column and message are sent to JS, as plain anonymous objects.
		var errors = _codeErrors.Select(e => new { e.Line, e.Column, e.Message }).ToList();

		await VulcanJS.AiChatUtilsInvokeVoidAsync(
			"setScriptCodeEditorErrors",
			CodeEditorElementId,
			errors,
			_codeEditorText,
			1000);

		StateHasChanged();
	}

	[JSInvokable]
	public void OnCodeEditorVimModeChanged(string mode)
	{
		// A blank mode string leaves the current vim mode unchanged.
		if (string.IsNullOrWhiteSpace(mode)) return;
		_codeVimMode = mode;
		StateHasChanged();
	}

	private List<EditorBlock> MapInstructionBlocksToEditor(List<InstructionBlock> blocks, EditorBlock parent)
	{
		var result = new List<EditorBlock>();
		foreach (var instructionBlock in blocks)
		{
			// A block without an id gets the first eight hex characters of a new GUID, and null
			// text becomes an empty string.
			var editorBlock = new EditorBlock
			{
				Id = instructionBlock.Id ?? Guid.NewGuid().ToString("N")[..8],
				Type = instructionBlock.Type,
				Text = instructionBlock.Text ?? "",
				Parent = parent
			};

			if (instructionBlock.Condition != null)
			{
				editorBlock.Condition = MapBlockConditionToEditor(instructionBlock.Condition);
			}

			if (instructionBlock.Children != null && instructionBlock.Children.Count > 0)
			{
				// Children are mapped with this block as their Parent, so every nested block can
				// find the list that contains it.
				editorBlock.Children = MapInstructionBlocksToEditor(instructionBlock.Children, editorBlock);
			}

			result.Add(editorBlock);
		}
		return result;
	}

	private EditorCondition MapBlockConditionToEditor(BlockCondition condition)
	{
		var result = new EditorCondition
		{
			Operator = condition.Operator,
			ParameterId = condition.ParameterId,
			Value = condition.Value
		};

		if (condition.Conditions != null && condition.Conditions.Count > 0)
		{
			// Sub-conditions are mapped recursively to any depth, and an empty list is left unset
			// rather than copied.
			result.SubConditions = condition.Conditions.Select(MapBlockConditionToEditor).ToList();
		}

		return result;
	}

	private List<InstructionBlock> MapEditorBlocksToInstruction(List<EditorBlock> blocks)
	{
		var result = new List<InstructionBlock>();
		foreach (var editorBlock in blocks)
		{
			// Text is kept only on text blocks; other block types are written with null text even
			// if the editor holds some.
			var instructionBlock = new InstructionBlock
			{
				Id = editorBlock.Id,
				Type = editorBlock.Type,
				Text = editorBlock.Type == InstructionBlockType.Text ? editorBlock.Text : null
			};

			// A condition is written only for If and ElseIf blocks, so a condition left on any
			// other block type is dropped.
			if (editorBlock.Condition != null
				&& (editorBlock.Type == InstructionBlockType.If || editorBlock.Type == InstructionBlockType.ElseIf))
			{
				instructionBlock.Condition = MapEditorConditionToBlock(editorBlock.Condition);
			}

			// Children is read without a null check here, and the instruction block's Children is
			// set only when there is at least one child.
			if (editorBlock.Children.Count > 0)
			{
				instructionBlock.Children = MapEditorBlocksToInstruction(editorBlock.Children);
			}

			result.Add(instructionBlock);
		}
		return result;
	}

	private BlockCondition MapEditorConditionToBlock(EditorCondition condition)
	{
		var result = new BlockCondition
		{
			Operator = condition.Operator,
			ParameterId = condition.ParameterId,
			Value = condition.Value
		};

		if (condition.SubConditions != null && condition.SubConditions.Count > 0)
		{
			result.Conditions = condition.SubConditions.Select(MapEditorConditionToBlock).ToList();
		}

		return result;
	}

	private EditorBlock FindBlockById(string blockId)
	{
		return FindBlockByIdRecursive(_blocks, blockId);
	}

	/// <summary>
	/// Depth-first, parent before children. If ids repeat, the first match in that order wins; null
	/// means no block has the id.
	/// </summary>
	private EditorBlock FindBlockByIdRecursive(List<EditorBlock> blocks, string blockId)
	{
		foreach (var block in blocks)
		{
			if (block.Id == blockId) return block;
			var found = FindBlockByIdRecursive(block.Children, blockId);
			if (found != null) return found;
		}
		return null;
	}

	private IEnumerable<EditorBlock> GetAllTextBlocks()
	{
		return GetAllTextBlocksRecursive(_blocks);
	}

	/// <summary>
	/// Lazy and recursive: every level adds a nested iterator, and blocks are yielded in document
	/// order.
	/// </summary>
	private IEnumerable<EditorBlock> GetAllTextBlocksRecursive(List<EditorBlock> blocks)
	{
		foreach (var block in blocks)
		{
			if (block.Type == InstructionBlockType.Text)
				yield return block;

			foreach (var child in GetAllTextBlocksRecursive(block.Children))
				yield return child;
		}
	}

	private IEnumerable<EditorBlock> GetAllBlocks()
	{
		return GetAllBlocksRecursive(_blocks);
	}

	private IEnumerable<EditorBlock> GetAllBlocksRecursive(List<EditorBlock> blocks)
	{
		foreach (var block in blocks)
		{
			yield return block;

			foreach (var child in GetAllBlocksRecursive(block.Children))
				yield return child;
		}
	}

	/// <summary>
	/// Top-level blocks live in _blocks, and nested blocks live in their parent's Children list.
	/// </summary>
	private List<EditorBlock> GetContainingList(EditorBlock block)
	{
		if (block.Parent == null) return _blocks;
		return block.Parent.Children;
	}
}
