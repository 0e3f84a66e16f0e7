using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Venus.Controls
{
	/// <summary>
	/// Opens a Popover at the pointer position on right-click or long press over ChildContent.
	/// Disposing the component hides the popover.
	/// </summary>
	public class ContextPopover : VenusComponentBase, IDisposable
	{
		/// <summary>
		/// The styles or classes of the wrapping div around the content.
		/// </summary>
		[Parameter]
		public string Class { get; set; } = "w-full";

		/// <summary>
		/// The id string on the wrapping div around the content.
		/// </summary>
		[Parameter]
		public string Id { get; set; }

		[Parameter]
		public RenderFragment ChildContent { get; set; }

		[Parameter]
		/// <summary>
		/// Whether or not to attach the context menu to the parent div.
		/// </summary>
		public bool Disabled { get; set; }

		[Parameter]
		/// <summary>
		/// The content of the contextual menu. Either it or ChildContent should not be null.
		/// </summary>
		public RenderFragment PopoverContent { get; set; }

		[Parameter]
		public bool AllowLongPressForContextMenu { get; set; } = true;
		
		[Parameter]
		public EventCallback OnBeforeShow { get; set; }

		[Parameter]
		public EventCallback<bool> OnPopoverToggledCallback { get; set; }
		
		[Parameter]
		/// <summary>
		/// Context popovers will not close on context clicks when placed under the content root. This allows for nesting context menus inside other context menus.
		/// </summary>
		public bool PlaceOverlayUnderContentRoot { get; set; }
		
		private Popover _popover;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Disabled renders only ChildContent. No Popover is created, so _popover is never
			// assigned from this render.
			if (Disabled)
			{
				builder.AddContent(24, ChildContent);
				return;
			}

			// Without ChildContent, only the popover is rendered and there is no wrapper or
			// trigger. Opening it then relies on the public ShowPopover.
			if (ChildContent == null)
			{
				AddPopover(builder, 18);
				return;
			}

			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "id", Id);
			builder.AddAttribute(2, "class", Class);
			builder.AddAttribute(3, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, ShowPopover));
			// Preventing default suppresses the browser's own menu. Stopping propagation keeps an
			// enclosing ContextPopover from opening as well.
			builder.AddEventPreventDefaultAttribute(4, "oncontextmenu", true);
			builder.AddEventStopPropagationAttribute(5, "oncontextmenu", true);
			builder.AddAttribute(6, "onlongpress", EventCallback.Factory.Create<LongPressEventArgs>(this, OnLongPress));
			builder.AddEventPreventDefaultAttribute(7, "onlongpress", true);
			builder.AddEventStopPropagationAttribute(8, "onlongpress", true);
			builder.AddAttribute(9, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerDown));
			// AddPopover uses sequence through sequence+5, here 10 to 15. That is why the content
			// after it starts at 16.
			AddPopover(builder, 10);
			builder.AddMarkupContent(16, "\n");
			builder.AddContent(17, ChildContent);
			builder.CloseElement();
		}

		private void AddPopover(RenderTreeBuilder builder, int sequence)
		{
			builder.OpenComponent<Popover>(sequence);
			builder.AddComponentParameter(sequence + 1, "OnVisibilityChanged", EventCallback.Factory.Create<bool>(this, OnPopoverToggledCallback));
			builder.AddComponentParameter(sequence + 2, "PlaceOverlayUnderContentRoot", PlaceOverlayUnderContentRoot);
			builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment)(content => content.AddContent(sequence + 4, PopoverContent)));
			// _popover is assigned only after the Popover has rendered. It stays null before that.
			builder.AddComponentReferenceCapture(sequence + 5, reference => _popover = (Popover)reference);
			builder.CloseComponent();
		}
		
		private async void ShowPopover(MouseEventArgs e)
		{
			// OnBeforeShow is awaited before showing, so its handler runs before the popover
			// opens.
			await OnBeforeShow.InvokeAsync();
			ShowPopover(e.ClientX, e.ClientY);
		}
		public void ShowPopover(double clientX, double clientY)
		{
			if (!_popover.WasJustHidden)
			{
				// Nothing is shown while the popover reports WasJustHidden.
				_popover.Show(clientX, clientY, false);
			}
		}

		private async void OnLongPress(LongPressEventArgs evt)
		{
			if (!AllowLongPressForContextMenu) return;

			await OnBeforeShow.InvokeAsync();

			// If we don't have valid coordinates, use the last seen pointer down event coordinates
			var x = (evt.ClientX == 0 && _lastPointerEventArgs != null) ? _lastPointerEventArgs.ClientX : evt.ClientX;
			var y = (evt.ClientY == 0 && _lastPointerEventArgs != null) ? _lastPointerEventArgs.ClientY : evt.ClientY;

			ShowPopover(x, y);
		}
		
		private PointerEventArgs _lastPointerEventArgs;

		private void OnPointerDown(PointerEventArgs evt)
		{
			// This keeps the most recent pointerdown over the wrapper, and it is overwritten on
			// every press.
			_lastPointerEventArgs = evt;
		}

		public void HidePopover()
		{
			_popover?.Hide();
		}

		public void Dispose()
		{
			// Hides an open popover when the component is removed. The null-conditional covers a
			// popover that was never rendered.
			HidePopover();
		}
	}
}
