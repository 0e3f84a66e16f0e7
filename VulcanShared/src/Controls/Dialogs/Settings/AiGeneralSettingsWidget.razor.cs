/*
 * Renders and saves the per-user AI preferences: whether AI is on, whether it may read private
 * thoughts, the default chat display mode, and whether a custom API key replaces the shared quota.
 * OnInitializedAsync copies the stored values from ClientInfo.UserSettings into private fields,
 * and BuildRenderTree draws the controls from those fields. Each change handler writes its field,
 * persists it at once through SetUserSettingAndSave, and lets the page re-render. When no custom
 * key is in use, LoadQuotaAsync fetches the quota status, hands it to the shared AiUsageTracker
 * and keeps its windows for the usage bars.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Cloud.Core.AiUsage;
using WelreLio.Client;
using WelreLio.Client.Connectors;
using WelreLio.Core.AI;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus.Utilities;
using VulcanShared.Model;
using VulcanShared.Services;

namespace VulcanShared.Controls.Dialogs.Settings;

public class AiGeneralSettingsWidget : ComponentBase
{
	private bool _isAiEnabled;
	private bool _aiCanAccessPrivateThoughts;
	private MarkdownMode _selectedMarkdownMode;
	private AiChatDisplayMode _selectedAiChatDisplayMode;
	private bool _useCustomApiKey;
	private string _customApiKey = "";
	private bool _showApiKey;
	private bool _isLoadingQuota;
	/// <summary>
	/// Stays null until a quota status arrives. It is set back to null when the user switches to a
	/// custom key, so old bars are not kept.
	/// </summary>
	private List<AiQuotaWindow>? _quotaWindows;
	/// <summary>
	/// Holds a fixed user-facing message set only when loading throws. It is cleared at the start
	/// of each load.
	/// </summary>
	private string? _quotaLoadError;
	
	/// <summary>
	/// Optional hook awaited after most setting changes so the hosting page can reload itself with
	/// the new values.
	/// </summary>
	[Parameter]
	public Func<Task>? RefreshPageCallback { get; set; }

	[Inject]
	private AiUsageTracker AiUsageTracker { get; set; }

	[Inject]
	private IServiceProvider DI { get; set; }

	[Inject]
	private ILocalizer Localizer { get; set; }

	[Inject]
	private VulcanClientInfo ClientInfo { get; set; }

	/// <summary>
	/// Sequence numbers passed to the builder are constants and unique within this method,
	/// including inside the conditional blocks. Blazor's diffing matches frames by these numbers,
	/// so renumbering or reusing one can make updates patch the wrong element.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "flex flex-col gap-4");

		// Enable AI
		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "flex flex-col gap-2");
			builder.OpenElement(4, "div");
			builder.AddAttribute(5, "class", "flex items-center gap-2");
				builder.OpenElement(6, "input");
				builder.AddAttribute(7, "type", "checkbox");
				builder.AddAttribute(8, "id", "enable-ai");
				builder.AddAttribute(9, "checked", _isAiEnabled);
				builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnEnableAiChanged));
				builder.AddAttribute(11, "class", "w-4 h-4");
				builder.CloseElement();
				builder.AddMarkupContent(12, "\n\t\t\t");
				builder.OpenElement(13, "label");
				builder.AddAttribute(14, "for", "enable-ai");
				builder.AddAttribute(15, "class", "text-sm font-medium");
				builder.AddContent(16, Localizer["AiGeneralSettingsWidget.EnableAi", 0]);
				builder.CloseElement();
			builder.CloseElement();
			builder.AddMarkupContent(17, "\n\t\t");
			builder.OpenElement(18, "p");
			builder.AddAttribute(19, "class", "ml-6 text-sm text-vapp-text-primary/70");
			builder.AddContent(20, Localizer["AiGeneralSettingsWidget.EnableAiDescription", 0]);
			builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(21, "\n\n\t");

		// Private thoughts access
		builder.OpenElement(22, "div");
		builder.AddAttribute(23, "class", "flex flex-col gap-2");
			builder.OpenElement(24, "div");
			builder.AddAttribute(25, "class", "flex items-center gap-2");
				builder.OpenElement(26, "input");
				builder.AddAttribute(27, "type", "checkbox");
				builder.AddAttribute(28, "id", "ai-access-private-thoughts");
				builder.AddAttribute(29, "checked", _aiCanAccessPrivateThoughts);
				builder.AddAttribute(30, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnAiAccessPrivateThoughtsChanged));
				builder.AddAttribute(31, "class", "w-4 h-4");
				// The remaining AI controls are greyed out while AI is off. Their stored values
				// stay as they are.
				builder.AddAttribute(32, "disabled", !_isAiEnabled);
				builder.CloseElement();
				builder.AddMarkupContent(33, "\n\t\t\t");
				builder.OpenElement(34, "label");
				builder.AddAttribute(35, "for", "ai-access-private-thoughts");
				builder.AddAttribute(36, "class", "text-sm font-medium");
				builder.AddContent(37, Localizer["AiGeneralSettingsWidget.AiCanAccessPrivateThoughts", 0]);
				builder.CloseElement();
			builder.CloseElement();
			builder.AddMarkupContent(38, "\n\t\t");
			builder.OpenElement(39, "p");
			builder.AddAttribute(40, "class", "ml-6 text-sm text-vapp-text-primary/70");
			builder.AddContent(41, Localizer["AiGeneralSettingsWidget.AiCanAccessPrivateThoughtsDescription", 0]);
			builder.CloseElement();
			// The danger notice appears only while access to private thoughts is checked. It
			// disappears as soon as the box is cleared.
			if(_aiCanAccessPrivateThoughts)
			{
				builder.OpenElement(42, "div");
				builder.AddAttribute(43, "class", "ml-6 flex items-start gap-2 px-3 py-2 bg-vapp-accent-danger/10 border-l-4 border-vapp-accent-danger rounded");
				builder.AddMarkupContent(44, "<i class=\"fa-solid fa-triangle-exclamation text-vapp-accent-danger mt-0.5\"></i>\n\t\t\t\t");
					builder.OpenElement(45, "p");
					builder.AddAttribute(46, "class", "text-xs text-vapp-text-primary");
					builder.AddContent(47, Localizer["AiGeneralSettingsWidget.PrivateThoughtsWarning", 0]);
					builder.CloseElement();
				builder.CloseElement();
			}
		builder.CloseElement();
		builder.AddMarkupContent(48, "\n\n\t");

		// Default chat display mode
		builder.OpenElement(49, "div");
		builder.AddAttribute(50, "class", "flex flex-col gap-2");
			builder.OpenElement(51, "label");
			builder.AddAttribute(52, "class", "text-sm font-medium");
			builder.AddContent(53, Localizer["AiGeneralSettingsWidget.DefaultDisplayMode", 0]);
			builder.CloseElement();
			builder.AddMarkupContent(54, "\n\t\t");
			builder.OpenElement(55, "p");
			builder.AddAttribute(56, "class", "text-sm text-vapp-text-primary/70");
			builder.AddContent(57, Localizer["AiGeneralSettingsWidget.DefaultDisplayModeDescription", 0]);
			builder.CloseElement();
			builder.AddMarkupContent(58, "\n\t\t");
			builder.OpenElement(59, "div");
			builder.AddAttribute(60, "class", "flex flex-col gap-1 ml-2");
				builder.OpenElement(61, "div");
				builder.AddAttribute(62, "class", "flex items-center gap-2");
					builder.OpenElement(63, "input");
					builder.AddAttribute(64, "type", "radio");
					builder.AddAttribute(65, "id", "display-mode-sidebar");
					builder.AddAttribute(66, "name", "display-mode");
					// Both radios share the name "display-mode", and each is checked by comparing
					// against the one field, so at most one shows as selected.
					builder.AddAttribute(67, "checked", _selectedAiChatDisplayMode == AiChatDisplayMode.Sidebar);
					// Each radio's lambda captures its own fixed enum value, so the handler
					// receives the mode rather than the event args.
					builder.AddAttribute(68, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => OnAiChatDisplayModeChanged(AiChatDisplayMode.Sidebar)));
					builder.AddAttribute(69, "class", "w-4 h-4");
					builder.AddAttribute(70, "disabled", !_isAiEnabled);
					builder.CloseElement();
					builder.AddMarkupContent(71, "\n\t\t\t\t");
					builder.OpenElement(72, "label");
					builder.AddAttribute(73, "for", "display-mode-sidebar");
					builder.AddAttribute(74, "class", "text-sm");
					builder.AddContent(75, Localizer["AiGeneralSettingsWidget.DisplayMode.Sidebar", 0]);
					builder.CloseElement();
				builder.CloseElement();
				builder.AddMarkupContent(76, "\n\t\t\t");
				builder.OpenElement(77, "div");
				builder.AddAttribute(78, "class", "flex items-center gap-2");
					builder.OpenElement(79, "input");
					builder.AddAttribute(80, "type", "radio");
					builder.AddAttribute(81, "id", "display-mode-dialog");
					builder.AddAttribute(82, "name", "display-mode");
					builder.AddAttribute(83, "checked", _selectedAiChatDisplayMode == AiChatDisplayMode.Dialog);
					builder.AddAttribute(84, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => OnAiChatDisplayModeChanged(AiChatDisplayMode.Dialog)));
					builder.AddAttribute(85, "class", "w-4 h-4");
					builder.AddAttribute(86, "disabled", !_isAiEnabled);
					builder.CloseElement();
					builder.AddMarkupContent(87, "\n\t\t\t\t");
					builder.OpenElement(88, "label");
					builder.AddAttribute(89, "for", "display-mode-dialog");
					builder.AddAttribute(90, "class", "text-sm");
					builder.AddContent(91, Localizer["AiGeneralSettingsWidget.DisplayMode.Dialog", 0]);
					builder.CloseElement();
				builder.CloseElement();
			builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(92, "\n\n\t");

		// Custom API key
		builder.OpenElement(93, "div");
		builder.AddAttribute(94, "class", "flex flex-col gap-2");
			builder.OpenElement(95, "div");
			builder.AddAttribute(96, "class", "flex items-center gap-2");
				builder.OpenElement(97, "input");
				builder.AddAttribute(98, "type", "checkbox");
				builder.AddAttribute(99, "id", "use-custom-api-key");
				builder.AddAttribute(100, "checked", _useCustomApiKey);
				builder.AddAttribute(101, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnUseCustomApiKeyChanged));
				builder.AddAttribute(102, "class", "w-4 h-4");
				builder.AddAttribute(103, "disabled", !_isAiEnabled);
				builder.CloseElement();
				builder.AddMarkupContent(104, "\n\t\t\t");
				builder.OpenElement(105, "label");
				builder.AddAttribute(106, "for", "use-custom-api-key");
				builder.AddAttribute(107, "class", "text-sm font-medium");
				builder.AddContent(108, Localizer["AiGeneralSettingsWidget.UseCustomApiKey", 0]);
				builder.CloseElement();
			builder.CloseElement();
			builder.AddMarkupContent(109, "\n\t\t");
			builder.OpenElement(110, "p");
			builder.AddAttribute(111, "class", "ml-6 text-xs text-vapp-text-primary/70");
			builder.AddContent(112, Localizer["AiGeneralSettingsWidget.UseCustomApiKeyDescription", 0]);
			builder.CloseElement();
			// The key editor, its warnings and the info note exist only while the custom-key
			// checkbox is ticked.
			if(_useCustomApiKey)
			{
				builder.OpenElement(113, "div");
				builder.AddAttribute(114, "class", "ml-6 flex flex-col gap-2");
					builder.OpenElement(115, "label");
					builder.AddAttribute(116, "class", "text-xs font-medium");
					builder.AddContent(117, Localizer["AiGeneralSettingsWidget.ApiKeyLabel", 0]);
					builder.CloseElement();
					builder.AddMarkupContent(118, "\n\t\t\t\t");
					builder.OpenElement(119, "div");
					builder.AddAttribute(120, "class", "relative");
						builder.OpenElement(121, "input");
						// The same input switches between masked and plain text according to
						// _showApiKey, which the eye button flips.
						builder.AddAttribute(122, "type", _showApiKey ? "text" : "password");
						// Typing only updates _customApiKey in memory through the binder below.
						// Saving happens on blur, so a key that is typed but never blurred is not
						// stored.
						builder.AddAttribute(123, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnApiKeyBlur));
						builder.AddAttribute(124, "placeholder", Localizer["AiGeneralSettingsWidget.ApiKeyPlaceholder", 0]);
						builder.AddAttribute(125, "class", "text-input px-2 py-1 text-sm pr-10 w-full");
						builder.AddAttribute(126, "value", BindConverter.FormatValue(_customApiKey));
						builder.AddAttribute(127, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _customApiKey = value!, _customApiKey));
						// This tells the renderer that the bound "value" attribute is updated by
						// the oninput binder. It keeps Blazor's record of the attribute in step
						// with what the user typed.
						builder.SetUpdatesAttributeName("value");
						builder.CloseElement();
						builder.AddMarkupContent(128, "\n\t\t\t\t\t");
						builder.OpenElement(129, "button");
						builder.AddAttribute(130, "type", "button");
						builder.AddAttribute(131, "class", "absolute inset-y-0 right-0 flex items-center pr-3 text-vapp-text-secondary hover:text-vapp-text");
						builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleApiKeyVisibility));
							builder.OpenElement(133, "i");
							builder.AddAttribute(134, "class", "fas fa-fw " + (_showApiKey ? "fa-eye-slash" : "fa-eye"));
							builder.CloseElement();
						builder.CloseElement();
					builder.CloseElement();
					// The warning is shown while the key field is empty, including right after the
					// checkbox is first ticked.
					if(string.IsNullOrEmpty(_customApiKey))
					{
						builder.OpenElement(135, "div");
						builder.AddAttribute(136, "class", "flex items-start gap-2 px-3 py-2 bg-vapp-accent-danger/10 border-l-4 border-vapp-accent-danger rounded");
						builder.AddMarkupContent(137, "<i class=\"fa-solid fa-triangle-exclamation text-vapp-accent-danger mt-0.5\"></i>\n\t\t\t\t\t\t");
							builder.OpenElement(138, "p");
							builder.AddAttribute(139, "class", "text-xs text-vapp-text-primary");
							builder.AddContent(140, Localizer["AiGeneralSettingsWidget.CustomApiKeyWarning", 0]);
							builder.CloseElement();
						builder.CloseElement();
					}
					builder.OpenElement(141, "div");
					builder.AddAttribute(142, "class", "flex items-start gap-2 px-3 py-2 bg-vapp-accent-primary/10 border-l-4 border-vapp-accent-primary rounded");
					builder.AddMarkupContent(143, "<i class=\"fa-solid fa-info-circle text-vapp-accent-primary mt-0.5\"></i>\n\t\t\t\t\t");
						builder.OpenElement(144, "p");
						builder.AddAttribute(145, "class", "text-xs text-vapp-text-primary");
						builder.AddContent(146, Localizer["AiGeneralSettingsWidget.CustomApiKeyInfo", 0]);
						builder.CloseElement();
					builder.CloseElement();
				builder.CloseElement();
			}
		builder.CloseElement();

		// Usage limits
		if(!_useCustomApiKey)
		{
			builder.OpenElement(147, "div");
			builder.AddAttribute(148, "class", "flex flex-col gap-2");
				builder.OpenElement(149, "label");
				builder.AddAttribute(150, "class", "text-sm font-medium");
				builder.AddContent(151, Localizer["AiGeneralSettingsWidget.UsageLimits", 0]);
				builder.CloseElement();
				builder.AddMarkupContent(152, "\n\t\t\t");
				builder.OpenElement(153, "p");
				builder.AddAttribute(154, "class", "text-xs text-vapp-text-primary/70");
				builder.AddContent(155, Localizer["AiGeneralSettingsWidget.UsageLimitsDescription", 0]);
				builder.CloseElement();
				// The order sets precedence: the spinner wins while loading, then loaded windows,
				// then the error. If none applies, for example because there is no user id or the
				// status came back null, only the heading and description are shown.
				if(_isLoadingQuota)
				{
					builder.AddMarkupContent(156, "<div class=\"text-xs text-vapp-text-primary/50\"><i class=\"fa-solid fa-spinner fa-spin mr-1\"></i>Loading...\n\t\t\t\t</div>");
				}
				else if(_quotaWindows is not null)
				{
					builder.OpenComponent<AiQuotaUsageBars>(157);
					builder.AddComponentParameter(158, "Windows", _quotaWindows);
					builder.AddComponentParameter(159, "BackgroundColorClasses", "bg-vapp-surface-3");
					builder.CloseComponent();
				}
				else if(_quotaLoadError is not null)
				{
					builder.OpenElement(160, "div");
					builder.AddAttribute(161, "class", "text-xs text-vapp-accent-danger");
					builder.AddContent(162, _quotaLoadError);
					builder.CloseElement();
				}
			builder.CloseElement();
		}

		builder.CloseElement();
	}

	protected override async Task OnInitializedAsync()
	{
		// When ClientInfo or its settings are null, each value falls back to a default below. AI
		// is then on, and private-thought access and the custom key are off.
		var settings = ClientInfo?.UserSettings;
		_isAiEnabled = settings?.IsAiEnabled ?? true;
		_aiCanAccessPrivateThoughts = settings?.AiCanAccessPrivateThoughts ?? false;

		// Markdig is the starting value, so a missing or empty stored string leaves it in place. A
		// non-empty string that fails to parse only produces a warning here.
		var mode = MarkdownMode.Markdig;
		var markdownModeStr = settings?.MarkdownConversionMode;
		if(!string.IsNullOrEmpty(markdownModeStr) && Enum.TryParse<MarkdownMode>(markdownModeStr, out mode) == false)
			logger.Warn(LogMessage.Create($"Failed to parse MarkdownConversionMode '{markdownModeStr}', defaulting to Markdig"));
		_selectedMarkdownMode = mode;

		var aiChatDisplayModeStr = settings?.AiChatDefaultDisplayMode;
		// If the stored display mode is missing or does not parse, the field keeps its default
		// enum value.
		if(!string.IsNullOrEmpty(aiChatDisplayModeStr) && Enum.TryParse<AiChatDisplayMode>(aiChatDisplayModeStr, out var aiDisplayMode))
			_selectedAiChatDisplayMode = aiDisplayMode;

		_useCustomApiKey = settings?.UseCustomOpenAiApiKey ?? false;
		_customApiKey = settings?.CustomOpenAiApiKey ?? "";

		// Load quota when no custom API key is used
		if(_useCustomApiKey == false)
			await LoadQuotaAsync();
	}

	private async Task LoadQuotaAsync()
	{
		// Without a real user id nothing is loaded and no flags change, so the usage section shows
		// only its heading.
		if(ClientInfo?.UserId is null || ClientInfo.UserId == Guid.Empty)
			return;

		_isLoadingQuota = true;
		_quotaLoadError = null;
		try
		{
			AiQuotaStatus? status = null;

			// Try direct service access first
			var aiUsageService = DI.GetService<AiUsageService>();
			if(aiUsageService is not null)
				status = await aiUsageService.CheckQuotaAsync(ClientInfo.UserId);
			else
			{
				// Fall back to the server connector
				var clientLogic = DI.GetService<IClientLogic>();
				if(clientLogic is not null)
				{
					var connector = await clientLogic.GetServerLogicConnectorAsync(ClientInfo.UserId);
					if(connector is not null)
					{
						var response = await connector.CheckAiQuotaAsync();
						// A null response or item leaves status null. In that case the windows
						// keep their previous value and no error is set.
						status = response?.Item;
					}
				}
			}

			if(status is not null)
			{
				// The shared tracker is updated from the same status object, so other parts of the
				// app that read the tracker see the figures shown here.
				AiUsageTracker.UpdateFromStatus(status);
				_quotaWindows = status.Windows;
			}
		}
		catch(Exception ex)
		{
			// Any exception from either path is logged with its message, and the user sees the
			// fixed text rather than the exception details.
			logger.Error(LogMessage.Create($"Failed to load AI usage quota: {ex.Message}"));
			_quotaLoadError = "Unable to load usage data.";
		}
		finally
		{
			// Runs on success, failure and exception alike, so the spinner can never remain after
			// a load.
			_isLoadingQuota = false;
		}
	}

	private async Task OnEnableAiChanged(ChangeEventArgs e)
	{
		// A checkbox's onchange delivers a boolean in Value, which is why the unboxing cast holds
		// here. The same pattern appears in the other checkbox handlers.
		_isAiEnabled = (bool) e.Value!;
		// The setting is persisted before the page callback runs, so a reloading parent reads the
		// new value.
		ClientInfo.SetUserSettingAndSave(UserSettingType.IsAiEnabled, _isAiEnabled);
		if(RefreshPageCallback is not null)
			await RefreshPageCallback();
		StateHasChanged();
	}

	private async Task OnAiAccessPrivateThoughtsChanged(ChangeEventArgs e)
	{
		_aiCanAccessPrivateThoughts = (bool) e.Value!;
		ClientInfo.SetUserSettingAndSave(UserSettingType.AiCanAccessPrivateThoughts, _aiCanAccessPrivateThoughts);
		if(RefreshPageCallback is not null)
			await RefreshPageCallback();
		StateHasChanged();
	}

	private async Task OnMarkdownModeChanged(MarkdownMode mode)
	{
		_selectedMarkdownMode = mode;
		ClientInfo.SetUserSettingAndSave(UserSettingType.MarkdownConversionMode, mode.ToString());
		if(RefreshPageCallback is not null)
			await RefreshPageCallback();
		StateHasChanged();
	}

	private async Task OnAiChatDisplayModeChanged(AiChatDisplayMode mode)
	{
		_selectedAiChatDisplayMode = mode;
		ClientInfo.SetUserSettingAndSave(UserSettingType.AiChatDefaultDisplayMode, mode.ToString());
		if(RefreshPageCallback is not null)
			await RefreshPageCallback();
		StateHasChanged();
	}

	/// <summary>
	/// Unlike the other handlers, this one does not invoke RefreshPageCallback.
	/// </summary>
	private void OnUseCustomApiKeyChanged(ChangeEventArgs e)
	{
		_useCustomApiKey = (bool) e.Value!;
		ClientInfo.SetUserSettingAndSave(UserSettingType.UseCustomOpenAiApiKey, _useCustomApiKey);
		// Turning the custom key off also wipes the stored key, so ticking the box again starts
		// from an empty field and shows the warning.
		if(_useCustomApiKey == false)
		{
			// Clear custom API key when disabled
			_customApiKey = "";
			ClientInfo.SetUserSettingAndSave(UserSettingType.CustomOpenAiApiKey, "");
		}
		else
		{
			// Switching to custom key — reset quota tracking
			AiUsageTracker.Reset();
			_quotaWindows = null;
		}
		StateHasChanged();
	}

	private void OnApiKeyBlur()
	{
		var currentSetting = ClientInfo?.UserSettings?.CustomOpenAiApiKey ?? "";
		// The key is written only when it differs from the stored value. Example: stored "abc",
		// field still "abc" on blur → no save. Changing the field to "abd" → one save.
		if(_customApiKey != currentSetting)
			ClientInfo.SetUserSettingAndSave(UserSettingType.CustomOpenAiApiKey, _customApiKey);
	}

	private void ToggleApiKeyVisibility()
	{
		// No StateHasChanged call is needed here, because Blazor re-renders the component after an
		// event handler returns.
		_showApiKey = !_showApiKey;
	}

	private static readonly ILogger logger = LogManager.GetLogger(typeof(AiGeneralSettingsWidget));
}
