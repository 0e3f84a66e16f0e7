/*
 * Renders the right side of a title bar: a settings button, a BrainBoxButton and an account menu
 * wrapped in a div. OnInitialized resolves the services before the first render, so the click
 * handler can choose a path. When a circuit message bus is available, a settings click is
 * published on it; otherwise the settings command runs directly.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;
using Venus;
using Venus.Controls;
using VulcanShared.Commands;
using VulcanShared.Controls;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace Deku.Services.Controls
{
	public class DekuToolbarRightControls : ComponentBase
	{
		private SettingsCommand _settingsCommand;
		private ICircuitMessageBus _circuitMessageBus;
		private ICircuitContext _circuitContext;

		[Parameter] 
		public bool IsLargeAccountMenu { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<CompactButton>(0);
			builder.AddComponentParameter(1, "Class", "title-bar-widget");
			builder.AddComponentParameter(2, "FAIcon", "gear");
			builder.AddComponentParameter(3, "Label", (string)Localizer["Commands.MainMenu.Settings"]);
			// The tooltip is rebuilt on every render, so it reflects the current shortcut map.
			builder.AddComponentParameter(4, "Tooltip", GetSettingsTooltip());
			builder.AddComponentParameter(5, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
			builder.AddComponentParameter(6, "ShowLabel", false);
			builder.AddComponentParameter(7, "OnClickCallback",
				EventCallback.Factory.Create(this, new Func<Task>(HandleSettingsClick)));
			builder.CloseComponent();
			builder.AddMarkupContent(8, "\n\n");
			builder.OpenComponent<BrainBoxButton>(9);
			builder.CloseComponent();
			builder.AddMarkupContent(10, "\n\n");
			builder.OpenElement(11, "div");
			// On macOS the right margin is mr-2; on other platforms it is mr-1.
			builder.AddAttribute(12, "class", "title-bar-widget shrink-0 ml-1 " + (BackendPlatformInfo.IsDekuMacOs ? "mr-2" : "mr-1"));
			builder.OpenComponent<AccountMenu>(13);
			builder.AddComponentParameter(14, "IsLarge", IsLargeAccountMenu);
			builder.CloseComponent();
			builder.CloseElement();
		}

		protected override void OnInitialized()
		{
			_settingsCommand = new SettingsCommand(InteractionManager);
			// GetService returns null when the service is not registered, and HandleSettingsClick
			// relies on that null check.
			_circuitMessageBus = ServiceProvider.GetService<ICircuitMessageBus>();
			_circuitContext = ServiceProvider.GetService<ICircuitContext>();
		}

		/// <summary>
		/// Appends the settings shortcut in parentheses. For example, the keys "Ctrl+," give the
		/// label followed by " (Ctrl+,)". It falls back to the bare label when the manager is not a
		/// Venus.InteractionManager, the map is null, or the entry is missing or empty.
		/// </summary>
		private string GetSettingsTooltip()
		{
			var baseTooltip = Localizer["Commands.MainMenu.Settings"];
			if (InteractionManager is Venus.InteractionManager manager)
			{
				var shortcuts = manager.GetCommandShortcuts();
				if (shortcuts != null && shortcuts.TryGetValue("MainMenu.Settings", out var keys) && !string.IsNullOrEmpty(keys))
				{
					return $"{baseTooltip} ({keys})";
				}
			}
			return baseTooltip;
		}

		private Task HandleSettingsClick()
		{
			if (_circuitMessageBus != null)
			{
				// The message carries no payload, and the window id defaults to 0 when no circuit
				// context was resolved.
				_circuitMessageBus.Publish("toolbar-click:settings", null, _circuitContext?.WindowId ?? 0,
					CircuitMessageSource.MainWindow);
				return Task.CompletedTask;
			}
			_settingsCommand?.VerifyAndExecute();
			return Task.CompletedTask;
		}

		[Inject] 
		private IServiceProvider ServiceProvider { get; set; }
		
		[Inject]
		private WelreLio.Core.BackendPlatformInfo BackendPlatformInfo { get; set; }
		
		[Inject]
		private VulcanInteractionManager InteractionManager { get; set; }
		
		[Inject] 
		private WelreLio.Sys.ILocalizer Localizer { get; set; }
	}
}
