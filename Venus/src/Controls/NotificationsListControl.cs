using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus.Model;

namespace Venus.Controls
{
	/// <summary>
	/// Notifications as cards: title, description, any custom content and a link, with buttons
	/// that hand the notification to OnCancel (cancellable ones), OnHide and OnDelete. Inside a
	/// dialog the cards sit flat and read ones are dimmed.
	/// </summary>
	public class NotificationsListControl : ComponentBase
	{
		[Parameter] public IEnumerable<VenusNotification> Notifications { get; set; } = Array.Empty<VenusNotification>();
		[Parameter] public bool IsInsideDialog { get; set; }
		[Parameter] public Action<VenusNotification>? OnCancel { get; set; }
		[Parameter] public Action<VenusNotification>? OnHide { get; set; }
		[Parameter] public Action<VenusNotification>? OnDelete { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "flex flex-col gap-2");
			foreach (var notification in Notifications.ToList())
			{
				builder.OpenElement(2, "div");
				builder.SetKey(notification.Id);
				builder.AddAttribute(3, "class", "rounded-lg p-3 border-l-4 " + TypeClass(notification.Type)
					+ (IsInsideDialog ? " bg-vapp-surface-2" + (notification.IsRead ? " opacity-60" : "") : " bg-vapp-surface-1 shadow-lg"));

				builder.OpenElement(4, "div");
				builder.AddAttribute(5, "class", "flex items-start gap-2");
				builder.OpenElement(6, "div");
				builder.AddAttribute(7, "class", "flex-grow min-w-0");
				builder.OpenElement(8, "div");
				builder.AddAttribute(9, "class", "font-semibold");
				builder.AddContent(10, notification.Title);
				builder.CloseElement();
				if (!string.IsNullOrEmpty(notification.Description))
				{
					builder.OpenElement(11, "div");
					builder.AddAttribute(12, "class", "text-sm break-words");
					builder.AddContent(13, notification.Description);
					builder.CloseElement();
				}
				builder.AddContent(14, notification.CustomRenderFragment);
				if (!string.IsNullOrEmpty(notification.Url))
				{
					builder.OpenElement(15, "a");
					builder.AddAttribute(16, "class", "text-sm underline cursor-pointer");
					if (notification.CustomLinkOpenActionAsync != null)
						builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => notification.CustomLinkOpenActionAsync(notification.Url)));
					else
					{
						builder.AddAttribute(18, "href", notification.Url);
						// An app route ("/brain/...") opens in place, as the app's own links do; a
						// new window would leave the app.
						if (!notification.Url.StartsWith('/'))
							builder.AddAttribute(19, "target", "_blank");
					}
					builder.AddContent(20, notification.Url);
					builder.CloseElement();
				}
				builder.CloseElement();

				if (notification.IsCancellable)
					AddButton(builder, 21, "⏹", notification, OnCancel);
				AddButton(builder, 22, IsInsideDialog ? (notification.IsRead ? "●" : "○") : "–", notification, OnHide);
				AddButton(builder, 23, "✕", notification, OnDelete);
				builder.CloseElement();

				builder.AddContent(24, notification.BottomCustomRenderFragment);
				builder.CloseElement();
			}
			builder.CloseElement();
		}

		private void AddButton(RenderTreeBuilder builder, int seq, string text, VenusNotification notification, Action<VenusNotification>? action)
		{
			if (action == null)
				return;
			builder.OpenRegion(seq);
			builder.OpenElement(0, "button");
			builder.AddAttribute(1, "class", "btn-quiet shrink-0 px-1");
			builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => action(notification)));
			builder.AddContent(3, text);
			builder.CloseElement();
			builder.CloseRegion();
		}

		private static string TypeClass(NotificationType type) => type switch
		{
			NotificationType.Error => "border-red-500",
			NotificationType.Warning => "border-yellow-500",
			NotificationType.Success => "border-green-500",
			_ => "border-blue-500",
		};
	}
}
