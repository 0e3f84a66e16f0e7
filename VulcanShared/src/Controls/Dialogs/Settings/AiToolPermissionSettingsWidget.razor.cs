/*
 * Renders a settings panel where the user picks a global AI tool permission mode and sets each
 * tool to ask, auto-allow or auto-block. OnInitialized builds the three mode options and loads a
 * local snapshot of the tool list plus the allowed and blocked name sets. BuildRenderTree reads
 * that snapshot to show counts and one row of buttons per tool. Each button handler writes through
 * PermissionManager, reloads the snapshot and re-renders. The mode itself lives in the user
 * settings held by ClientInfo and is read again on every render.
 */
using Microsoft.AspNetCore.Components;
using WelreLio.Client.AI;
using WelreLio.Client.AI.Tooling;
using WelreLio.Core.AI.Models;
using WelreLio.Sys;
using Venus.Controls;
using VulcanShared.Model;

namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// The markup is produced by hand in BuildRenderTree rather than from a template, so any layout
/// change is made in that method.
/// </summary>
public class AiToolPermissionSettingsWidget : ComponentBase
{
	#region services
	[Inject] private BrainToolRegistry ToolRegistry { get; set; } = default!;
	[Inject] private AiToolPermissionManager PermissionManager { get; set; } = default!;
	[Inject] private VulcanClientInfo ClientInfo { get; set; } = default!;
	[Inject] private ILocalizer Localizer { get; set; } = default!;
	#endregion

	#region fields
	/// <summary>
	/// Non-virtual tools sorted by DisplayName; LoadToolsAndPermissions replaces the whole list, so
	/// it is never edited in place.
	/// </summary>
	private List<IBrainTool> _allTools = new();
	/// <summary>
	/// Tool names the manager reports as allowed; a name in neither this set nor the blocked set is
	/// shown as Ask.
	/// </summary>
	private HashSet<string> _allowedTools = new();
	/// <summary>
	/// Tool names the manager reports as blocked; GetToolState checks the allowed set first, so a
	/// name found in both sets shows as Allow.
	/// </summary>
	private HashSet<string> _blockedTools = new();
	/// <summary>
	/// The three mode options; their IsSelected flags are set here from the stored mode and updated
	/// again in OnPermissionModeSelectedAsync.
	/// </summary>
	private List<SelectDropDownControl.SelectOption<object>> _permissionModeOptions = new();
	#endregion

	#region init
	/// <summary>
	/// Flags are set by comparing each value with the stored mode; if the stored value matches none
	/// of the three strings, no option is flagged, while the label still falls back to the
	/// ask-on-all text.
	/// </summary>
	protected override void OnInitialized()
	{
		base.OnInitialized();
		
		// Initialize permission mode options
		_permissionModeOptions.Add(new SelectDropDownControl.SelectOption<object>(
			Localizer["AiToolPermissions.AlwaysAllow"],
			"always_allow"
		) { IsSelected = SelectedPermissionMode == "always_allow" });
		
		// The option value is a plain string, which OnPermissionModeSelectedAsync later casts back
		// with (string).
		_permissionModeOptions.Add(new SelectDropDownControl.SelectOption<object>(
			Localizer["AiToolPermissions.AskOnWrite"],
			"ask_on_write"
		) { IsSelected = SelectedPermissionMode == "ask_on_write" });
		
		_permissionModeOptions.Add(new SelectDropDownControl.SelectOption<object>(
			Localizer["AiToolPermissions.AskOnAll"],
			"ask_on_all"
		) { IsSelected = SelectedPermissionMode == "ask_on_all" });
		
		// Load tools and permissions
		LoadToolsAndPermissions();
	}

	/// <summary>
	/// ToHashSet builds new sets, so they do not follow later changes in the manager; every handler
	/// that changes permissions calls this again so the counts and highlighted buttons match the
	/// manager.
	/// </summary>
	private void LoadToolsAndPermissions()
	{
		// Get all non-virtual tools
		_allTools = ToolRegistry.GetAllBrainTools()
			.Where(t => !t.IsVirtual)
			.OrderBy(t => t.DisplayName)
			.ToList();
		
		// Duplicate names from the manager collapse here, so the count shown is the number of
		// distinct names.
		_allowedTools = PermissionManager.GetAllowedTools().ToHashSet();
		_blockedTools = PermissionManager.GetBlockedTools().ToHashSet();
	}
	#endregion

	#region properties
	/// <summary>
	/// The getter falls back to "ask_on_all" when ClientInfo, its UserSettings or the stored mode
	/// is null; the setter persists the value and re-renders.
	/// </summary>
	string SelectedPermissionMode
	{
		get => ClientInfo?.UserSettings?.AiToolPermissionMode ?? "ask_on_all";
		set
		{
			ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.AiToolPermissionMode, value);
			StateHasChanged();
		}
	}
	#endregion

	#region render
	/// <summary>
	/// Sequence numbers are fixed literals tied to each source position, which Blazor uses to diff
	/// renders; the loop body reuses 51 to 80 for every tool. Any element added should get its own
	/// number in source order.
	/// </summary>
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "div");
		__builder.AddAttribute(1, "class", "flex flex-col gap-4");

		// Permission Mode Selector
		__builder.OpenElement(2, "div");
		__builder.AddAttribute(3, "class", "flex flex-col gap-2");
		
		__builder.OpenElement(4, "label");
		__builder.AddAttribute(5, "class", "text-sm font-medium text-vapp-text-primary");
		__builder.AddContent(6, Localizer["AiToolPermissions.PermissionMode"]);
		__builder.CloseElement(); // label
		__builder.AddMarkupContent(7, "\n\n\t\t");
		
		__builder.OpenComponent<SelectDropDownControl>(8);
		__builder.AddAttribute(9, "Options", _permissionModeOptions);
		// The cast turns the method group into a concrete delegate type so it can be passed as an
		// attribute value.
		__builder.AddAttribute(10, "OnValueSelectedAsync", (Func<object, Task>)OnPermissionModeSelectedAsync);
		__builder.AddAttribute(11, "FullWidthButton", true);
		__builder.AddAttribute(12, "MatchButtonWidth", true);
		// The button label is recomputed from the stored mode on each render, not taken from the
		// options' IsSelected flags.
		__builder.AddAttribute(13, "Label", GetPermissionModeLabel());
		__builder.CloseComponent();
		__builder.AddMarkupContent(14, "\n\n\t\t");
		
		__builder.OpenElement(15, "p");
		__builder.AddAttribute(16, "class", "text-xs text-vapp-text-primary-light");
		__builder.AddContent(17, GetPermissionModeDescription());
		__builder.CloseElement(); // p
		
		__builder.CloseElement(); // div
		__builder.AddMarkupContent(18, "\n\n\t\n\t");

		// Summary
		__builder.OpenElement(19, "div");
		__builder.AddAttribute(20, "class", "flex gap-4");
		
		// Allowed section with green styling
		__builder.OpenElement(21, "div");
		__builder.AddAttribute(22, "class", "flex-1 p-3 rounded-lg bg-vapp-accent-success/50 text-vapp-text-on-accent border border-vapp-accent-success");
		
		__builder.OpenElement(23, "div");
		__builder.AddAttribute(24, "class", "text-xs font-medium mb-1");
		__builder.AddContent(25, Localizer["AiToolPermissions.AllowedTools"]);
		__builder.CloseElement(); // div
		__builder.AddMarkupContent(26, "\n\t\t\t");
		
		__builder.OpenElement(27, "div");
		__builder.AddAttribute(28, "class", "text-2xl font-bold");
		// Counts every name the manager returned, including any that do not belong to the
		// non-virtual tools listed below.
		__builder.AddContent(29, _allowedTools.Count);
		__builder.CloseElement(); // div
		
		__builder.CloseElement(); // div
		__builder.AddMarkupContent(30, "\n\n\t\t");
		
		// Blocked section with red styling
		__builder.OpenElement(31, "div");
		__builder.AddAttribute(32, "class", "flex-1 p-3 rounded-lg bg-vapp-accent-danger/50 text-vapp-text-on-accent border border-vapp-accent-danger");
		
		__builder.OpenElement(33, "div");
		__builder.AddAttribute(34, "class", "text-xs font-medium mb-1");
		__builder.AddContent(35, Localizer["AiToolPermissions.BlockedTools"]);
		__builder.CloseElement(); // div
		__builder.AddMarkupContent(36, "\n\t\t\t");
		
		__builder.OpenElement(37, "div");
		__builder.AddAttribute(38, "class", "text-2xl font-bold");
		// Same as the allowed count, taken from the blocked name set.
		__builder.AddContent(39, _blockedTools.Count);
		__builder.CloseElement(); // div
		
		__builder.CloseElement(); // div
		
		__builder.CloseElement(); // div
		__builder.AddMarkupContent(40, "\n\n\t\n\t");

		// Tool Permissions List
		__builder.OpenElement(41, "div");
		__builder.AddAttribute(42, "class", "flex flex-col gap-2");
		
		__builder.OpenElement(43, "h3");
		__builder.AddAttribute(44, "class", "text-sm font-medium text-vapp-text-primary");
		__builder.AddContent(45, Localizer["AiToolPermissions.ToolPermissions"]);
		__builder.CloseElement(); // h3
		__builder.AddMarkupContent(46, "\n\n\t\t");
		
		__builder.OpenElement(47, "div");
		__builder.AddAttribute(48, "class", "max-h-96 overflow-y-auto p-2 border border-vapp-border rounded-lg");
		
		__builder.OpenElement(49, "div");
		__builder.AddAttribute(50, "class", "flex flex-col gap-2");
		
		foreach (var tool in _allTools)
		{
			// Computed once per row and used by all three buttons, so exactly one of them gets the
			// highlighted class.
			var currentState = GetToolState(tool.Name);
			
			__builder.OpenElement(51, "div");
			__builder.AddAttribute(52, "class", "flex flex-col gap-2 p-3 bg-vapp-surface-3 rounded-lg border border-vapp-border");
			
			__builder.OpenElement(53, "div");
			__builder.AddAttribute(54, "class", "flex items-center justify-between gap-2");
			
			__builder.OpenElement(55, "span");
			__builder.AddAttribute(56, "class", "text-sm font-medium text-vapp-text-primary");
			__builder.AddContent(57, GetToolDisplayName(tool));
			__builder.CloseElement(); // span
			__builder.AddMarkupContent(58, "\n\t\t\t\t\t\t\t");
			
			__builder.OpenElement(59, "span");
			__builder.AddAttribute(60, "class", $"px-2 text-2xs font-light rounded-lg {GetCategoryBadgeClass(tool.Category)}");
			__builder.AddContent(61, GetCategoryLabel(tool.Category));
			__builder.CloseElement(); // span
			
			__builder.CloseElement(); // div
			
			// Tool description
			var displayDescription = GetToolDisplayDescription(tool);
			// Rows whose localized and fallback descriptions are both null or empty get no
			// paragraph at all.
			if (!string.IsNullOrEmpty(displayDescription))
			{
				__builder.OpenElement(62, "p");
				__builder.AddAttribute(63, "class", "text-xs text-vapp-text-primary");
				__builder.AddContent(64, displayDescription);
				__builder.CloseElement(); // p
			}
			
			__builder.OpenElement(65, "div");
			__builder.AddAttribute(66, "class", "flex gap-2");
			
			// Ask button
			__builder.OpenElement(67, "button");
			// C# gives each foreach iteration its own variable, so each lambda captures the tool
			// of its own row.
			__builder.AddAttribute(68, "onclick", EventCallback.Factory.Create(this, () => SetToolState(tool, ToolPermissionState.Ask)));
			// The highlighted style applies only when this row's state is Ask; otherwise the
			// neutral style with hover is used.
			__builder.AddAttribute(69, "class", $"flex-1 px-3 py-1.5 text-xs rounded-lg border transition-colors {(currentState == ToolPermissionState.Ask ? "bg-vapp-btn-active text-vapp-text-primary border-vapp-accent-primary font-semibold" : "bg-vapp-elevated-3 text-vapp-text-primary border-vapp-border hover:bg-vapp-btn-hover")}");
			__builder.AddContent(70, Localizer["AiToolPermissions.StatusAsk"]);
			__builder.CloseElement(); // button
			__builder.AddMarkupContent(71, "\n\n\t\t\t\t\t\t\t");
			
			// Allow button
			__builder.OpenElement(72, "button");
			__builder.AddAttribute(73, "onclick", EventCallback.Factory.Create(this, () => SetToolState(tool, ToolPermissionState.Allow)));
			__builder.AddAttribute(74, "class", $"flex-1 px-3 py-1.5 text-xs rounded-lg border transition-colors {(currentState == ToolPermissionState.Allow ? "bg-vapp-accent-success text-vapp-text-on-accent border-vapp-accent-success font-semibold" : "bg-vapp-elevated-3 text-vapp-text-primary border-vapp-border hover:bg-vapp-btn-hover")}");
			__builder.AddContent(75, Localizer["AiToolPermissions.StatusAutoAllow"]);
			__builder.CloseElement(); // button
			__builder.AddMarkupContent(76, "\n\n\t\t\t\t\t\t\t");
			
			// Block button
			__builder.OpenElement(77, "button");
			__builder.AddAttribute(78, "onclick", EventCallback.Factory.Create(this, () => SetToolState(tool, ToolPermissionState.Block)));
			__builder.AddAttribute(79, "class", $"flex-1 px-3 py-1.5 text-xs rounded-lg border transition-colors {(currentState == ToolPermissionState.Block ? "bg-vapp-accent-danger text-vapp-text-on-accent border-vapp-accent-danger font-semibold" : "bg-vapp-elevated-3 text-vapp-text-primary border-vapp-border hover:bg-vapp-btn-hover")}");
			__builder.AddContent(80, Localizer["AiToolPermissions.StatusAutoBlock"]);
			__builder.CloseElement(); // button
			
			__builder.CloseElement(); // div
			
			__builder.CloseElement(); // div
		}
		
		__builder.CloseElement(); // div
		__builder.CloseElement(); // div
		__builder.CloseElement(); // div
		__builder.AddMarkupContent(81, "\n\n\t\n\t");

		// Clear buttons
		__builder.OpenElement(82, "div");
		__builder.AddAttribute(83, "class", "flex gap-2");
		
		__builder.OpenElement(84, "button");
		// Passing the component as receiver means Blazor also re-renders it after the handler
		// finishes.
		__builder.AddAttribute(85, "onclick", EventCallback.Factory.Create(this, ClearAllowlist));
		__builder.AddAttribute(86, "class", "px-4 py-2 text-sm bg-vapp-elevated-3 text-vapp-text-primary rounded-lg hover:bg-vapp-btn-hover border border-vapp-border");
		__builder.AddContent(87, Localizer["AiToolPermissions.ClearAllowlist"]);
		__builder.CloseElement(); // button
		__builder.AddMarkupContent(88, "\n\t\t");
		
		__builder.OpenElement(89, "button");
		__builder.AddAttribute(90, "onclick", EventCallback.Factory.Create(this, ClearBlocklist));
		__builder.AddAttribute(91, "class", "px-4 py-2 text-sm bg-vapp-elevated-3 text-vapp-text-primary rounded-lg hover:bg-vapp-btn-hover border border-vapp-border");
		__builder.AddContent(92, Localizer["AiToolPermissions.ClearBlocklist"]);
		__builder.CloseElement(); // button
		
		__builder.CloseElement(); // div

		__builder.CloseElement(); // div (root)
	}
	#endregion

	#region methods
	string GetPermissionModeDescription()
	{
		// An unrecognised mode string yields an empty description, unlike the label, which falls
		// back to the ask-on-all text.
		return SelectedPermissionMode switch
		{
			"always_allow" => Localizer["AiToolPermissions.AlwaysAllowDescription"],
			"ask_on_write" => Localizer["AiToolPermissions.AskOnWriteDescription"],
			"ask_on_all" => Localizer["AiToolPermissions.AskOnAllDescription"],
			_ => ""
		};
	}

	string GetPermissionModeLabel()
	{
		return SelectedPermissionMode switch
		{
			"always_allow" => Localizer["AiToolPermissions.AlwaysAllow"],
			"ask_on_write" => Localizer["AiToolPermissions.AskOnWrite"],
			"ask_on_all" => Localizer["AiToolPermissions.AskOnAll"],
			_ => Localizer["AiToolPermissions.AskOnAll"]
		};
	}

	/// <summary>
	/// The dropdown calls this with the Value of the chosen option, which is always one of the
	/// three strings set in OnInitialized.
	/// </summary>
	async Task OnPermissionModeSelectedAsync(object selectedValue)
	{
		var mode = (string)selectedValue;
		// Writes the setting directly rather than through the property setter, then syncs the
		// flags and re-renders once.
		ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.AiToolPermissionMode, mode);
		
		// Update options to reflect selection
		foreach (var option in _permissionModeOptions)
		{
			// Example: picking "ask_on_write" sets only the second option's IsSelected to true and
			// clears the other two.
			option.IsSelected = (string)option.Value == mode;
		}
		
		StateHasChanged();
	}

	string GetToolDisplayName(IBrainTool tool)
	{
		// For a tool named "Search" the key is "BrainTools.Search.DisplayName"; when there is no
		// dictionary or no such entry, the tool's own DisplayName is used.
		var key = $"BrainTools.{tool.Name}.DisplayName";
		if (Localizer.LocalizationDict != null && Localizer.LocalizationDict.ContainsKey(key))
			return Localizer[key];
		return tool.DisplayName;
	}

	string GetToolDisplayDescription(IBrainTool tool)
	{
		// Same lookup as the display name, using the DisplayDescription key and falling back to
		// tool.DisplayDescription, which may be empty.
		var key = $"BrainTools.{tool.Name}.DisplayDescription";
		if (Localizer.LocalizationDict != null && Localizer.LocalizationDict.ContainsKey(key))
			return Localizer[key];
		return tool.DisplayDescription;
	}

	string GetCategoryLabel(ToolCategory category)
	{
		// Any category other than Read, Write or Delete gets the unknown label.
		return category switch
		{
			ToolCategory.Read => Localizer["AiToolPermissions.CategoryRead"],
			ToolCategory.Write => Localizer["AiToolPermissions.CategoryWrite"],
			ToolCategory.Delete => Localizer["AiToolPermissions.CategoryDelete"],
			_ => Localizer["AiToolPermissions.CategoryUnknown"]
		};
	}

	string GetCategoryBadgeClass(ToolCategory category)
	{
		// Badge colors follow the same three categories as the label; anything else gets the
		// neutral style.
		return category switch
		{
			ToolCategory.Read => "bg-vapp-accent-success/80 text-vapp-text-on-accent border border-vapp-accent-success",
			ToolCategory.Write => "bg-vapp-accent-warning/80 text-vapp-text-on-accent border border-vapp-accent-warning",
			ToolCategory.Delete => "bg-vapp-accent-danger/80 text-vapp-text-on-accent border border-vapp-accent-danger",
			_ => "bg-vapp-elevated-3 text-vapp-text-primary-light border border-vapp-border"
		};
	}

	ToolPermissionState GetToolState(string toolName)
	{
		// Order matters: the allowlist is checked before the blocklist, and Ask is only the result
		// when the name is in neither set.
		if (_allowedTools.Contains(toolName)) return ToolPermissionState.Allow;
		if (_blockedTools.Contains(toolName)) return ToolPermissionState.Block;
		return ToolPermissionState.Ask;
	}

	void SetToolState(IBrainTool tool, ToolPermissionState state)
	{
		// Each branch leaves the tool in at most one list: Allow adds to the allowlist and removes
		// from the blocklist, Block does the reverse, and Ask removes from both.
		switch (state)
		{
			case ToolPermissionState.Ask:
				PermissionManager.RemoveFromAllowlist(tool);
				PermissionManager.RemoveFromBlocklist(tool);
				break;
			case ToolPermissionState.Allow:
				PermissionManager.AddToAllowlist(tool);
				PermissionManager.RemoveFromBlocklist(tool);
				break;
			case ToolPermissionState.Block:
				PermissionManager.AddToBlocklist(tool);
				PermissionManager.RemoveFromAllowlist(tool);
				break;
		}
		
		// Needed because the local sets are separate copies; without the reload the counts and
		// button highlights would show the old state.
		LoadToolsAndPermissions();
		StateHasChanged();
	}

	/// <summary>
	/// Only the allowlist is emptied; formerly allowed tools show as Ask unless the manager also
	/// has them blocked, in which case they show as Block.
	/// </summary>
	void ClearAllowlist()
	{
		PermissionManager.ClearAllowlist();
		LoadToolsAndPermissions();
		StateHasChanged();
	}

	/// <summary>
	/// Mirror of ClearAllowlist for the blocklist; allowed tools are left as they are.
	/// </summary>
	void ClearBlocklist()
	{
		PermissionManager.ClearBlocklist();
		LoadToolsAndPermissions();
		StateHasChanged();
	}
	#endregion

	#region enum
	/// <summary>
	/// Exists only for this panel's buttons; the stored state is membership in the manager's two
	/// lists, and Ask means membership in neither.
	/// </summary>
	private enum ToolPermissionState
	{
		Ask,
		Allow,
		Block
	}
	#endregion
}
