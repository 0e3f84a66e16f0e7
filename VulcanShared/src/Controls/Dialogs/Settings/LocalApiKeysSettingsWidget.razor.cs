/*
 * Shows the local HTTP API endpoint and the current user's API key in a settings panel, with
 * controls to reveal, copy or regenerate the key. The key is read once at initialization from
 * CoreSettings, either for the signed-in account or, when no account is present, for the local
 * user. It is then kept in _currentKey for every later render. The endpoint is rebuilt on each
 * read from the port of the app's base URI. Regeneration goes through a confirmation dialog whose
 * reference is captured during rendering, so that dialog can only be opened after the first
 * render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Client;
using WelreLio.Client.Model;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using Venus.Model;
using VulcanShared.Model;
using VulcanShared.Services;

using ILocalizer = WelreLio.Sys.ILocalizer;

namespace VulcanShared.Controls.Dialogs.Settings
{
	public class LocalApiKeysSettingsWidget : VenusComponentBase
	{
		[Inject]
		private NavigationManager NavigationManager { get; set; }

		[Inject]
		private VulcanClientInfo ClientInfo { get; set; }

		[Inject]
		private IUrlOpener UrlOpener { get; set; }

		[Inject]
		private IClipboardService ClipboardService { get; set; }

		[Inject]
		private ILocalizer Localizer { get; set; }

		[Inject]
		private CoreSettings CoreSettings { get; set; }

		[Parameter]
		public Func<Task>? RefreshPageCallback { get; set; }

		/// <summary>
		/// Set by the reference capture at the end of BuildRenderTree; RegenerateKeyAsync calls
		/// Show on it.
		/// </summary>
		private BaseDialog? _confirmRegenerateDialog;

		/// <summary>
		/// Holds the key as plain text; it starts empty, so the masked view renders zero bullets
		/// until initialization fills it.
		/// </summary>
		private string _currentKey = "";
		/// <summary>
		/// Off by default, so the key and the curl example both render masked until the eye button
		/// flips it.
		/// </summary>
		private bool _isKeyVisible;

		/// <summary>
		/// Keys are stored per user id; without a signed-in account every key operation falls back
		/// to the shared local user id.
		/// </summary>
		private Guid CurrentUserId =>
			ClientInfo.Account == null ? Account.LOCAL_USER_ID : ClientInfo.Account.UserId;

		/// <summary>
		/// Always points at localhost over plain http and keeps only the port of the page's base
		/// URI. For example, a base URI on port 5001 yields localhost on port 5001 with the /api/
		/// path. A base URI with no explicit port gets the scheme's default port, so an https base
		/// URI yields port 443.
		/// </summary>
		private string ApiBaseUrl
		{
			get
			{
				var uri = new Uri(NavigationManager.BaseUri);
				var port = uri.Port;
				return $"http://localhost:{port}/api/";
			}
		}

		/// <summary>
		/// Builds four stacked sections (description, endpoint, key and usage example) and an
		/// action row inside one outer div. The confirmation dialog is rendered as a sibling after
		/// that div closes. Sequence numbers are fixed literals so the renderer can diff the tree
		/// consistently; gaps between them are harmless, but each must stay constant for its call
		/// site.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "flex flex-col gap-4");

			builder.OpenElement(2, "div");
			builder.AddAttribute(3, "class", "mb-2 flex flex-col gap-2");
			builder.OpenElement(4, "div");
			builder.AddContent(5, Localizer["LocalApiKeysSettingsWidget.Description"]);
			builder.CloseElement();
			builder.OpenElement(7, "div");
			builder.AddAttribute(8, "class", "text-xs opacity-60");
			builder.AddContent(9, Localizer["LocalApiKeysSettingsWidget.WebApiNoteBefore"]);
			builder.AddContent(10, " ");
			builder.OpenElement(11, "span");
			builder.AddAttribute(12, "class", "text-link");
			builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenWebApiDocumentation));
			builder.AddContent(14, "api.webapi.example");
			builder.CloseElement();
			builder.AddContent(15, Localizer["LocalApiKeysSettingsWidget.WebApiNoteAfter"]);
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(17, "div");
			builder.AddAttribute(18, "class", "flex flex-col gap-2");
			builder.OpenElement(19, "div");
			builder.AddAttribute(20, "class", "text-sm font-medium");
			builder.AddContent(21, Localizer["LocalApiKeysSettingsWidget.ApiEndpoint"]);
			builder.CloseElement();
			builder.OpenElement(23, "div");
			builder.AddAttribute(24, "class", "flex items-center gap-2 p-3 bg-vapp-surface-3 rounded-md");
			builder.AddAttribute(25, "style", "overflow-wrap: anywhere;");
			builder.OpenElement(26, "code");
			builder.AddAttribute(27, "class", "flex-1 select-all border-0 bg-transparent p-0");
			builder.AddContent(28, ApiBaseUrl);
			builder.CloseElement();
			builder.OpenElement(30, "div");
			builder.AddAttribute(31, "class", "flex place-items-center gap-1");
			builder.OpenComponent<CompactButton>(32);
			builder.AddComponentParameter(33, "FAIcon", "copy");
			builder.AddComponentParameter(34, "Tooltip", Localizer["LocalApiKeysSettingsWidget.CopyEndpointTooltip"]);
			builder.AddComponentParameter(35, "OnClickCallback", EventCallback.Factory.Create(this, CopyEndpointToClipboardAsync));
			builder.CloseComponent();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(37, "div");
			builder.AddAttribute(38, "class", "flex flex-col gap-2");
			builder.OpenElement(39, "div");
			builder.AddAttribute(40, "class", "text-sm font-medium");
			builder.AddContent(41, Localizer["LocalApiKeysSettingsWidget.YourApiKey"]);
			builder.CloseElement();
			builder.OpenElement(43, "div");
			builder.AddAttribute(44, "class", "flex items-center gap-2 p-3 bg-vapp-surface-3 rounded-md");
			builder.AddAttribute(45, "style", "overflow-wrap: anywhere;");
			builder.OpenElement(46, "code");
			builder.AddAttribute(47, "class", "flex-1 select-all border-0 bg-transparent p-0");
			// Masking keeps the key's length: a 40-character key shows as 40 bullets.
			builder.AddContent(48, _isKeyVisible ? _currentKey : new string('•', _currentKey.Length));
			builder.CloseElement();
			builder.OpenElement(50, "div");
			builder.AddAttribute(51, "class", "flex place-items-center gap-1");
			builder.OpenComponent<CompactButton>(52);
			// The icon and tooltip follow _isKeyVisible, which ToggleKeyVisibility flips on each
			// click.
			builder.AddComponentParameter(53, "FAIcon", _isKeyVisible ? "eye-slash" : "eye");
			builder.AddComponentParameter(54, "Tooltip", _isKeyVisible
				? Localizer["LocalApiKeysSettingsWidget.HideTooltip"]
				: Localizer["LocalApiKeysSettingsWidget.ShowTooltip"]);
			builder.AddComponentParameter(55, "OnClickCallback", EventCallback.Factory.Create(this, ToggleKeyVisibility));
			builder.CloseComponent();
			builder.OpenComponent<CompactButton>(57);
			builder.AddComponentParameter(58, "FAIcon", "copy");
			builder.AddComponentParameter(59, "Tooltip", Localizer["LocalApiKeysSettingsWidget.CopyTooltip"]);
			builder.AddComponentParameter(60, "OnClickCallback", EventCallback.Factory.Create(this, CopyKeyToClipboardAsync));
			builder.CloseComponent();
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(62, "div");
			builder.AddAttribute(63, "class", "text-xs opacity-60");
			builder.AddContent(64, Localizer["LocalApiKeysSettingsWidget.KeyNote"]);
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(66, "div");
			builder.AddAttribute(67, "class", "flex flex-col gap-2");
			builder.OpenElement(68, "div");
			builder.AddAttribute(69, "class", "text-sm font-medium");
			builder.AddContent(70, Localizer["LocalApiKeysSettingsWidget.Usage"]);
			builder.CloseElement();
			builder.OpenElement(72, "div");
			builder.AddAttribute(73, "class", "p-3 bg-vapp-surface-3 rounded-md");
			builder.OpenElement(74, "code");
			builder.AddAttribute(75, "class", "text-sm select-all border-0 bg-transparent p-0");
			builder.AddContent(76, "curl -H \"Authorization: Bearer ");
			// The example command reuses the same mask, so copying it while hidden copies bullets
			// rather than the key; the request targets the brains path under ApiBaseUrl.
			builder.AddContent(77, _isKeyVisible ? _currentKey : new string('•', _currentKey.Length));
			builder.AddContent(78, "\" ");
			builder.AddContent(79, ApiBaseUrl);
			builder.AddContent(80, "brains");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(82, "div");
			builder.AddAttribute(83, "class", "flex gap-2 mt-2");
			builder.OpenElement(84, "div");
			builder.AddAttribute(85, "class", "btn w-fit");
			builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenApiDocumentation));
			builder.AddContent(87, Localizer["LocalApiKeysSettingsWidget.OpenApiDocs"]);
			builder.CloseElement();
			builder.OpenElement(89, "div");
			builder.AddAttribute(90, "class", "btn w-fit");
			// This button only opens the confirmation dialog; the key changes in
			// OnRegenerateConfirmedAsync after the user submits.
			builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RegenerateKeyAsync));
			builder.AddContent(92, Localizer["LocalApiKeysSettingsWidget.RegenerateKey"]);
			builder.CloseElement();
			builder.CloseElement();

			builder.CloseElement();

			builder.OpenComponent<BaseDialog>(94);
			builder.AddComponentParameter(95, "Title", Localizer["LocalApiKeysSettingsWidget.RegenerateTitle"]);
			builder.AddComponentParameter(96, "CustomSubmitButtonLabel", Localizer["LocalApiKeysSettingsWidget.RegenerateConfirm"]);
			builder.AddComponentParameter(97, "ShowSubmitButton", true);
			builder.AddComponentParameter(98, "ShowCancelButton", true);
			// Submitting the dialog runs OnRegenerateConfirmedAsync, and its bool result goes back
			// to BaseDialog.
			builder.AddComponentParameter(99, "OnSubmitAsync", new Func<Task<bool>>(OnRegenerateConfirmedAsync));
			builder.AddComponentParameter(100, "Settings", new BaseDialog.DialogSettings
			{
				IsFullPageWidthWhenNarrow = true,
				IsDraggable = true
			});
			builder.AddAttribute(101, "ChildContent", (RenderFragment)(content =>
			{
				content.OpenElement(102, "div");
				content.AddAttribute(103, "class", "max-w-[24rem]");
				content.AddContent(104, Localizer["LocalApiKeysSettingsWidget.RegenerateWarning"]);
				content.CloseElement();
			}));
			// Captures the rendered dialog instance so RegenerateKeyAsync can show it; the field
			// is null until this first render has completed.
			builder.AddComponentReferenceCapture(105, value => _confirmRegenerateDialog = (BaseDialog)value);
			builder.CloseComponent();
		}

		protected override Task InitializeAsync()
		{
			// Reads the key through GetOrCreateLocalApiKey for the current user id. This runs
			// once, so a key changed elsewhere is not picked up until the widget is created again.
			_currentKey = CoreSettings.GetOrCreateLocalApiKey(CurrentUserId);
			return Task.CompletedTask;
		}

		private void ToggleKeyVisibility()
		{
			_isKeyVisible = !_isKeyVisible;
		}

		private async Task OpenApiDocumentation()
		{
			await UrlOpener.OpenUrlAsync(ApiBaseUrl);
		}

		private async Task OpenWebApiDocumentation()
		{
			await UrlOpener.OpenUrlAsync("https://api.webapi.example");
		}

		private void RegenerateKeyAsync()
		{
			// Relies on the reference captured in BuildRenderTree, so this works only after the
			// first render.
			_confirmRegenerateDialog.Show();
		}

		private async Task<bool> OnRegenerateConfirmedAsync()
		{
			// Replaces the key through CoreSettings and stores the returned value, so both the key
			// field and the curl example show it on the next render.
			_currentKey = CoreSettings.RegenerateLocalApiKey(CurrentUserId);
			// InvokeAsync runs StateHasChanged on the component's dispatcher, since this code runs
			// from the dialog's submit handler.
			await InvokeAsync(StateHasChanged);
			return false;
		}

		/// <summary>
		/// Copies the raw key whether or not it is currently masked. A success notification appears
		/// only when SetTextAsync reports true; a failure passes silently.
		/// </summary>
		private async Task CopyKeyToClipboardAsync()
		{
			var success = await ClipboardService.SetTextAsync(_currentKey);
			if (success)
			{
				var notification = new VenusNotification(NotificationType.Success)
				{
					Title = Localizer["LocalApiKeysSettingsWidget.CopySuccessTitle"],
					Description = Localizer["LocalApiKeysSettingsWidget.CopySuccessDesc"]
				};
				// Shown with 3000 as the auto-dismiss argument, the same value the endpoint copy
				// uses.
				await ClientInfo.ShowNotificationAndAutoDismissAsync(notification, 3000);
			}
		}

		/// <summary>
		/// Follows the same flow as CopyKeyToClipboardAsync, but copies the computed ApiBaseUrl and
		/// uses its own localized notification text.
		/// </summary>
		private async Task CopyEndpointToClipboardAsync()
		{
			var success = await ClipboardService.SetTextAsync(ApiBaseUrl);
			if (success)
			{
				var notification = new VenusNotification(NotificationType.Success)
				{
					Title = Localizer["LocalApiKeysSettingsWidget.CopyEndpointSuccessTitle"],
					Description = Localizer["LocalApiKeysSettingsWidget.CopyEndpointSuccessDesc"]
				};
				await ClientInfo.ShowNotificationAndAutoDismissAsync(notification, 3000);
			}
		}
	}
}
