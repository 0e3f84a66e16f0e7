/*
 * Wraps a to-do list control in a draggable dialog that has a transparent title bar and no close
 * button, and hides the dialog whenever the app navigates. Show subscribes once to
 * NavigationManager.LocationChanged and then opens the captured BaseDialog. The location handler
 * sends Hide to the component's dispatcher, and Dispose removes the subscription. Show can only
 * work after the first render has captured the dialog reference.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Core.DataExchange;
using WelreLio.Sys;
using VulcanShared.Control;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Pages;
using WelreLio.Sys.Logging;
using Venus.Controls.Dialogs;
using Venus;

namespace VulcanShared.Controls.Dialogs
{
	public class ToDoListDialog : ComponentBase, IDisposable
	{
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private VulcanJS VulcanJS { get; set; }
        [Inject] VenusSession VenusSession { get; set; }
        [Inject] ILocalizer Localizer { get; set; }

        [CascadingParameter] public IInteractionContext InteractionContext { get; set; }

		private BaseDialog _baseDialog;
		/// <summary>
		/// Stops the LocationChanged handler from being added more than once when Show is called
		/// repeatedly, and tells Dispose whether there is a handler to remove.
		/// </summary>
		private bool _isSubscribed;
		private static readonly ILogger logger = LogManager.GetLogger( "VulcanShared.Controls.Dialogs.ToDoListDialog" );

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<BaseDialog>(0);
			builder.AddComponentParameter(1, "ShowCloseDialogButton", false);
			builder.AddComponentParameter(2, "TitleBarColorClasses", "text-vapp-text-primary !border-vapp-border !bg-transparent");
			builder.AddComponentParameter(3, "Settings", new BaseDialog.DialogSettings { IsDraggable = true, IsFullPageWidthWhenNarrow = true, BlurBackground = false, RemoveDefaultPadding = true });
			builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
			{
				content.OpenElement(5, "div");
				content.AddAttribute(6, "style", "height: 75vh;");
				content.OpenComponent<ToDoListControl>(7);
				content.AddComponentParameter(8, "IsInsideDialog", true);
				content.AddComponentParameter(9, "ContentAreaTheme", InteractionContext?.ContentAreaTheme);
				content.CloseComponent();
				content.CloseElement();
			}));
			// Show uses this captured instance without a null check, so it must not be called
			// before this component has rendered; Hide tolerates null.
			builder.AddComponentReferenceCapture(10, value => _baseDialog = (BaseDialog)value);
			builder.CloseComponent();
		}

		public void Show()
		{
			if (!_isSubscribed)
			{
				NavigationManager.LocationChanged += OnLocationChanged;
				_isSubscribed = true;
			}
			_baseDialog.Show();
		}

		public void Hide()
		{
			_baseDialog?.Hide();
		}

		void OnLocationChanged(object sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
		{
			// LocationChanged can be raised outside the renderer's synchronization context, so
			// Hide is sent through InvokeAsync; the returned task is not awaited.
			InvokeAsync( () => { Hide(); } );
		}

		public void Dispose()
		{
			if (_isSubscribed)
			{
				// The event source holds a delegate to this component, so without this it would
				// keep the component reachable and keep calling Hide after disposal.
				NavigationManager.LocationChanged -= OnLocationChanged;
				_isSubscribed = false;
			}
		}
	}
}
