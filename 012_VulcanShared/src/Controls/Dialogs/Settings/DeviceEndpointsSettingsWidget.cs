using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Client;
using WelreLio.Client.Model;
using WelreLio.Cloud.Core;
using WelreLio.Core;
using WelreLio.Sys;
using Venus;
using Venus.Controls;

namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// The servers this device can sign in to (Manage Servers): each stored endpoint with its address,
/// a form that adds one, and deletion of those that are not the default cloud endpoint, not in use
/// and hold no account. The login page's picker then offers them.
/// </summary>
public class DeviceEndpointsSettingsWidget : VenusComponentBase
{
	#region Inject

	[Inject] private IClientLogic ClientLogic { get; set; }
	[Inject] private IUserManager UserManager { get; set; }
	[Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; }
	[Inject] private ILocalizer Localizer { get; set; }

	#endregion Inject

	#region Properties

	/// <summary>Re-renders the page behind the dialog, so the login page lists the new endpoint.</summary>
	[Parameter] public Func<Task> RefreshPageCallback { get; set; }

	#endregion Properties

	#region Fields

	private List<Endpoint> _endpoints = [];
	private string _newName = "";
	private string _newAddress = "";
	private string _errorMessage;

	#endregion Fields

	#region Methods

	protected override async Task InitializeAsync()
	{
		if (BackendPlatformInfo.IsDeku)
			await LoadEndpointsAsync();
	}

	private async Task LoadEndpointsAsync()
	{
		_endpoints = await ClientLogic.GetEndpointsAsync();
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		if (!BackendPlatformInfo.IsDeku)
			return;

		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "flex flex-col gap-4");

		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "flex flex-col gap-2");
		foreach (var endpoint in _endpoints)
		{
			builder.OpenElement(4, "div");
			builder.SetKey(endpoint.Id);
			builder.AddAttribute(5, "class", "flex flex-row items-center gap-2 border border-vapp-border rounded p-2");
			builder.OpenElement(6, "div");
			builder.AddAttribute(7, "class", "flex flex-col flex-grow min-w-0");
			builder.OpenElement(8, "span");
			builder.AddAttribute(9, "class", "font-bold truncate");
			builder.AddContent(10, endpoint.Name);
			if (endpoint.Id == UserManager.EndpointId)
				builder.AddContent(11, " (" + Localizer["DeviceEndpointsSettingsWidget.Current"] + ")");
			builder.CloseElement();
			builder.OpenElement(12, "span");
			builder.AddAttribute(13, "class", "text-sm text-vapp-text-muted truncate");
			builder.AddContent(14, endpoint.Value);
			builder.CloseElement();
			builder.CloseElement();
			if (CanDelete(endpoint))
			{
				builder.OpenElement(15, "button");
				builder.AddAttribute(16, "type", "button");
				builder.AddAttribute(17, "class", "btn-default text-sm");
				builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteEndpointAsync(endpoint)));
				builder.AddContent(19, Localizer["DeviceEndpointsSettingsWidget.Delete"]);
				builder.CloseElement();
			}
			builder.CloseElement();
		}
		builder.CloseElement();

		builder.OpenElement(20, "div");
		builder.AddAttribute(21, "class", "flex flex-col gap-2");
		builder.OpenElement(22, "div");
		builder.AddAttribute(23, "class", "font-bold");
		builder.AddContent(24, Localizer["DeviceEndpointsSettingsWidget.AddServer"]);
		builder.CloseElement();
		builder.OpenComponent<VenusInput>(25);
		builder.AddComponentParameter(26, "Id", "endpoint-name-input");
		builder.AddComponentParameter(27, "Placeholder", Localizer["DeviceEndpointsSettingsWidget.NamePlaceholder"]);
		builder.AddComponentParameter(28, "Value", _newName);
		builder.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newName = value ?? ""));
		builder.CloseComponent();
		builder.OpenComponent<VenusInput>(31);
		builder.AddComponentParameter(32, "Id", "endpoint-address-input");
		builder.AddComponentParameter(33, "Placeholder", Localizer["DeviceEndpointsSettingsWidget.AddressPlaceholder"]);
		builder.AddComponentParameter(34, "Value", _newAddress);
		builder.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newAddress = value ?? ""));
		builder.AddComponentParameter(36, "Spellcheck", false);
		builder.CloseComponent();
		if (!string.IsNullOrEmpty(_errorMessage))
		{
			builder.OpenElement(37, "div");
			builder.AddAttribute(38, "class", "text-sm text-vapp-accent-danger");
			builder.AddContent(39, _errorMessage);
			builder.CloseElement();
		}
		builder.OpenElement(40, "button");
		builder.AddAttribute(41, "type", "button");
		builder.AddAttribute(42, "class", "btn w-fit");
		builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddEndpointAsync));
		builder.AddContent(44, Localizer["DeviceEndpointsSettingsWidget.Add"]);
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
	}

	/// <summary>
	/// The default cloud endpoint, the one in use and one that accounts were made on stay.
	/// </summary>
	private bool CanDelete(Endpoint endpoint)
	{
		return endpoint.Id != Endpoint.ENDPOINT_DEAULT_CLOUD
			&& endpoint.Id != UserManager.EndpointId
			&& endpoint != Endpoint.DiscoveredEndpoint
			&& !ClientLogic.EndpointHasAccounts(endpoint);
	}

	/// <summary>
	/// The address must be an absolute http or https URL; it is stored ending in "/", as the
	/// default endpoint's is. Without a name the address's host names it.
	/// </summary>
	private async Task AddEndpointAsync()
	{
		var address = _newAddress.Trim();
		if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
		{
			_errorMessage = Localizer["DeviceEndpointsSettingsWidget.InvalidAddress"];
			return;
		}
		var value = uri.AbsoluteUri.EndsWith('/') ? uri.AbsoluteUri : uri.AbsoluteUri + "/";
		if (_endpoints.Any(e => string.Equals(e.Value, value, StringComparison.OrdinalIgnoreCase)))
		{
			_errorMessage = Localizer["DeviceEndpointsSettingsWidget.AlreadyAdded"];
			return;
		}
		var name = string.IsNullOrWhiteSpace(_newName) ? uri.Authority : _newName.Trim();
		await ClientLogic.CreateEndpointAsync(name, value);
		_newName = "";
		_newAddress = "";
		_errorMessage = null;
		await LoadEndpointsAsync();
		if (RefreshPageCallback != null)
			await RefreshPageCallback();
	}

	private async Task DeleteEndpointAsync(Endpoint endpoint)
	{
		await ClientLogic.DeleteEndpointAsync(endpoint.Id);
		await LoadEndpointsAsync();
		if (RefreshPageCallback != null)
			await RefreshPageCallback();
	}

	#endregion Methods
}
