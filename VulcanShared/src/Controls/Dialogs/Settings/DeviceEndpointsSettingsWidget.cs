using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Client;
using WelreLio.Client.Model;
using WelreLio.Cloud.Core;
using WelreLio.Sys;
using Venus;
using Venus.Controls;

namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// The servers this device can sign in to (Manage Servers): lists them, adds one by its address
/// and removes one that holds no account (the default cloud endpoint stays); the login page then
/// offers them in its server picker.
/// </summary>
public class DeviceEndpointsSettingsWidget : VenusComponentBase
{
	[Inject] private IClientLogic ClientLogic { get; set; }
	[Inject] private ILocalizer Localizer { get; set; }
	[Inject] private IUserManager UserManager { get; set; }

	/// <summary>Re-renders the page behind the dialog, so the login page offers the new server.</summary>
	[Parameter] public Func<Task> RefreshPageCallback { get; set; }

	private List<Endpoint> _endpoints = [];
	private string _name = "";
	private string _address = "";

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "flex flex-col gap-2");
		foreach (var endpoint in _endpoints)
		{
			builder.OpenElement(2, "div");
			builder.SetKey(endpoint.Id);
			builder.AddAttribute(3, "class", "flex flex-row items-center gap-2 text-sm");
			builder.AddContent(4, $"{endpoint.Name}: {endpoint.Value}");
			if (endpoint.Id != Endpoint.ENDPOINT_DEAULT_CLOUD && endpoint != Endpoint.DiscoveredEndpoint && !ClientLogic.EndpointHasAccounts(endpoint))
			{
				builder.OpenComponent<CompactButton>(19);
				builder.AddComponentParameter(20, "Label", Localizer["Button.Remove"]);
				builder.AddComponentParameter(21, "FAIcon", "trash");
				builder.AddComponentParameter(22, "OnClickCallback", EventCallback.Factory.Create(this, () => RemoveEndpointAsync(endpoint)));
				builder.CloseComponent();
			}
			builder.CloseElement();
		}

		builder.OpenElement(5, "input");
		builder.AddAttribute(6, "class", "text-input");
		builder.AddAttribute(7, "placeholder", Localizer["DeviceEndpointsSettingsWidget.Name"]);
		builder.AddAttribute(8, "value", BindConverter.FormatValue(_name));
		builder.AddAttribute(9, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _name = value, _name));
		builder.SetUpdatesAttributeName("value");
		builder.CloseElement();

		builder.OpenElement(10, "input");
		builder.AddAttribute(11, "class", "text-input");
		builder.AddAttribute(12, "placeholder", "http://127.0.0.1:5100/");
		builder.AddAttribute(13, "value", BindConverter.FormatValue(_address));
		builder.AddAttribute(14, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _address = value, _address));
		builder.SetUpdatesAttributeName("value");
		builder.CloseElement();

		builder.OpenElement(15, "div");
		builder.AddAttribute(16, "class", "btn w-fit" + (IsAddressValid ? "" : " disabled"));
		builder.AddAttribute(17, "onclick", EventCallback.Factory.Create(this, AddEndpointAsync));
		builder.AddContent(18, Localizer["DeviceEndpointsSettingsWidget.AddServer"]);
		builder.CloseElement();
		builder.CloseElement();
	}

	private bool IsAddressValid => Uri.TryCreate(_address.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

	protected override async Task InitializeAsync()
	{
		_endpoints = await ClientLogic.GetEndpointsAsync();
	}

	private async Task AddEndpointAsync()
	{
		if (!IsAddressValid)
			return;

		var address = _address.Trim();
		await ClientLogic.CreateEndpointAsync(string.IsNullOrWhiteSpace(_name) ? address : _name.Trim(), address);
		_name = "";
		_address = "";
		await ReloadEndpointsAsync();
	}

	private async Task RemoveEndpointAsync(Endpoint endpoint)
	{
		await ClientLogic.DeleteEndpointAsync(endpoint.Id);
		// The login page's picker shows the server in use, so removing it goes back to the default.
		if (UserManager.EndpointId == endpoint.Id)
			await UserManager.SetEndpointAsync((await ClientLogic.GetDefaultEndpointAsync()).Id);
		await ReloadEndpointsAsync();
	}

	/// <summary>Lists the servers again and re-renders the page behind the dialog, whose server picker lists them too.</summary>
	private async Task ReloadEndpointsAsync()
	{
		_endpoints = await ClientLogic.GetEndpointsAsync();
		StateHasChanged();
		if (RefreshPageCallback != null)
			await RefreshPageCallback();
	}
}
