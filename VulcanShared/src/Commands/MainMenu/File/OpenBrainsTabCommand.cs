/*
 * Navigates to the brains page by one of three routes: publishing on the circuit message bus in
 * multi-circuit mode, using the interaction manager's brain navigation when a page context exists,
 * or navigating directly otherwise. The optional services are resolved once, in the constructor.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Venus;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Commands.MainMenu.File;

public class OpenBrainsTabCommand : VulcanCommandBaseAsync
{
	private readonly IDeviceSettings? _deviceSettings;
	private readonly ICircuitMessageBus? _circuitMessageBus;
	private readonly ICircuitContext? _circuitContext;

	static OpenBrainsTabCommand()
	{
		Ids[typeof(OpenBrainsTabCommand)] = "MainMenu.File.OpenBrainsTab";
	}

	public OpenBrainsTabCommand (VulcanInteractionManager interactionManager)
		: base(interactionManager)
	{
		// GetService is reached through a null-conditional call, so a missing provider or service
		// leaves the field null instead of throwing.
		_deviceSettings = interactionManager.ServiceProvider?.GetService<IDeviceSettings>();
		_circuitMessageBus = interactionManager.ServiceProvider?.GetService<ICircuitMessageBus>();
		_circuitContext = interactionManager.ServiceProvider?.GetService<ICircuitContext>();
	}

	public override bool IsVisible()
	{
		if (!InteractionManager.ClientInfo.IsLoggedIn)
		{
			// A logged-out user sees the command only when the device allows offline access;
			// without device settings it stays hidden.
			return _deviceSettings?.AllowOfflineAccess ?? false;
		}

		return true;
	}

	public override bool CanExecute()
	{
		// Only AbsolutePath is compared, so the query is ignored: "/brains?x=1" still disables the
		// command.
		var uri = new Uri(InteractionManager.NavigationManager.Uri);
		var pathAndQuery = uri.AbsolutePath;

		// Disable command only if on the brains page.
		return pathAndQuery != "/brains";
	}

	protected override async Task ExecuteAsync()
	{
		// In multi-circuit mode, publish to the message bus and let the MainWindow circuit
		// handle page navigation.
		if (BackendPlatformInfo.IsMultiCircuit && _circuitMessageBus != null)
		{
			// The window id falls back to 0 when no circuit context was resolved.
			_circuitMessageBus.Publish(
				"toolbar-click:open-brains-tab",
				"/brains",
				_circuitContext?.WindowId ?? 0,
				CircuitMessageSource.MainWindow);
		}
		else if (InteractionManager.PageContext != null)
		{
			await InteractionManager.HandleNavigateToBrainAsync(
				new NavigateToBrainEventArgs(
					"/brains",
						BackendPlatformInfo.IsVulcan,
						false,
						false));
		}
		else
		{
			InteractionManager.NavigationManager.NavigateTo("/brains");
		}
	}
}
