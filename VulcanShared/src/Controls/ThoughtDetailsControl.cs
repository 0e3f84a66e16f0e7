/*
 * Shows the created time, modified time and id of the thought or link held in EntityContext. It
 * also renders a copy-id button and, for thoughts only, a history button. Whether the section
 * shows, and whether it animates, is decided from two user settings each time it renders. The
 * component subscribes to InteractionContext.CascadingStateChange in Initialize, unsubscribes in
 * Dispose, and re-renders on every event. InteractionContext must be cascaded before
 * initialization, and nothing is rendered while EntityContext is null.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System;
using Venus;
using VulcanShared.Model;
using VulcanShared.Services;
using System.Threading.Tasks;
using System.Threading;
using WelreLio.Core.Model;
using WelreLio.Sys;

namespace VulcanShared.Controls
{
	public class ThoughtDetailsControl : VenusComponentBase, IDisposable
	{
		[CascadingParameter]
		public IInteractionContext InteractionContext { get; set; }

		[CascadingParameter(Name = "IsInContentArea")]
		public bool IsInContentArea { get; set; }

		[Inject]
		private IClipboardService ClipboardService { get; set; }

		[Inject]
		private VenusSession VenusSession { get; set; }

		[Inject]
		private ILocalizer Localizer { get; set; }

		[Parameter]
		public VulcanShared.Pages.BrainView.ContentEntityContext EntityContext { get; set; }

		/// <summary>
		/// Read through the cascaded context, so every use needs InteractionContext to be non-null.
		/// </summary>
		private VulcanClientInfo ClientInfo => InteractionContext.ClientInfo;

		/// <summary>
		/// Converted to local time through VenusSession. It is DateTime.MinValue when the context
		/// is neither a present thought nor a present link.
		/// </summary>
		private DateTime CreationDateTime
		{
			get
			{
				if (EntityContext.IsThought && EntityContext.Thought is not null)
				{
					return VenusSession.GetLocalDateTime(EntityContext.Thought.CreationDateTime);
				}
				else if (EntityContext.IsLink && EntityContext.Link is not null)
				{
					return VenusSession.GetLocalDateTime(EntityContext.Link.CreationDateTime);
				}
				return DateTime.MinValue;
			}
		}

		private DateTime ModifiedDateTime
		{
			get
			{
				if (EntityContext.IsThought && EntityContext.Thought is not null)
				{
					// For thoughts, DisplayModificationDateTime is preferred when it has a value,
					// and ModificationDateTime is the fallback.
					return VenusSession.GetLocalDateTime(EntityContext.Thought.DisplayModificationDateTime ?? EntityContext.Thought.ModificationDateTime);
				}
				else if (EntityContext.IsLink && EntityContext.Link is not null)
				{
					return VenusSession.GetLocalDateTime(EntityContext.Link.ModificationDateTime);
				}
				return DateTime.MinValue;
			}
		}

		private Guid EntityId => EntityContext.EntityId;

		/// <summary>
		/// True for two seconds after a copy; it switches the hint text and the icon to the check
		/// mark.
		/// </summary>
		private bool _copiedToClipboard;
		/// <summary>
		/// Source for the pending two-second reset. A newer copy cancels it so an older timer
		/// cannot clear the flag early.
		/// </summary>
		private CancellationTokenSource _copyCts;

		private string MarginClasses
		{
			get
			{
				if (!IsInContentArea)
				{
					return "";
				}
				else
				{
					return "mx-8";
				}
			}
		}

		/// <summary>
		/// A fresh GUID per instance, so several details sections on one page get distinct element
		/// ids.
		/// </summary>
		private string _thoughtDetailsContainerId = Guid.NewGuid().ToString();

		/// <summary>
		/// Paired with the unsubscribe in Dispose, so the handler is not left attached to the
		/// shared context.
		/// </summary>
		protected override void Initialize()
		{
			InteractionContext.CascadingStateChange += CascadingStateChangeHandler;
		}

		public void Dispose()
		{
			InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;
		}

		/// <summary>
		/// Equal current and last states give static classes; differing states give an animation
		/// class. For example, shown=true with last=false gives "animate-slide-and-fade-in". The
		/// hidden state uses max-h-0 and pointer-events-none, so the collapsed section takes no
		/// height and ignores clicks.
		/// </summary>
		private string GetThoughtDetailsSectionDisplayClass()
		{
			if (ClientInfo.UserSettings.ShowThoughtDetailsSection == ClientInfo.UserSettings.LastShowThoughtDetailsSectionState)
			{
				// No change
				if (ClientInfo.UserSettings.ShowThoughtDetailsSection)
				{
					return $"opacity-100 max-h-full";
				}
				else
				{
					return $"opacity-0 max-h-0 pointer-events-none";
				}
			}
			else
			{
				// Animate
				if (ClientInfo.UserSettings.ShowThoughtDetailsSection)
				{
					return $"animate-slide-and-fade-in";
				}
				else
				{
					return $"animate-slide-and-fade-out pointer-events-none";
				}
			}
		}

		/// <summary>
		/// Re-renders on any cascading state change, which picks up changes to the show settings
		/// and the theme.
		/// </summary>
		private void CascadingStateChangeHandler(object source, EventArgs args)
		{
			StateHasChanged();
		}

		private async Task CopyIdToClipboardAsync()
		{
			// The clipboard write is awaited first, so the copied state is shown only after
			// SetTextAsync completes without throwing.
			await ClipboardService.SetTextAsync(EntityId.ToString());

			// Cancels any earlier reset before replacing the source. A second click within two
			// seconds therefore restarts the two-second window.
			_copyCts?.Cancel();
			_copyCts = new CancellationTokenSource();
			var token = _copyCts.Token;

			_copiedToClipboard = true;
			StateHasChanged();

			try
			{
				// A cancelled delay throws TaskCanceledException. That is caught below, so only
				// the newest click clears the flag.
				await Task.Delay(TimeSpan.FromSeconds(2), token);
				_copiedToClipboard = false;
				StateHasChanged();
			}
			catch (TaskCanceledException)
			{
			}
		}

		protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
		{
			if (EntityContext != null)
			{
				__builder.OpenElement(0, "div");
				__builder.AddAttribute(1, "class", GetThoughtDetailsSectionDisplayClass() + " " + MarginClasses + " text-xs select-text");
				// The theme colour is prefixed with "#", so TextColorString must be a hex value
				// without its own hash.
				__builder.AddAttribute(2, "style", "color: #" + InteractionContext.ContentAreaTheme.TextColorString + ";");
				__builder.AddAttribute(3, "id", _thoughtDetailsContainerId);
				__builder.OpenElement(4, "div");
				__builder.AddAttribute(5, "class", "flex flex-wrap gap-x-6 gap-y-1 " + (IsInContentArea ? "py-2" : "pt-2"));
				__builder.OpenElement(6, "div");
				__builder.AddAttribute(7, "class", "flex items-center gap-1");
				__builder.OpenElement(8, "span");
				__builder.AddAttribute(9, "class", "text-vapp-text-muted");
				__builder.AddContent(10, Localizer["BrainPage.Created", 0] + ":");
				__builder.CloseElement();
				__builder.AddMarkupContent(11, "\n\t\t\t");
				__builder.OpenElement(12, "span");
				__builder.AddContent(13, CreationDateTime);
				__builder.CloseElement();
				__builder.CloseElement();
				__builder.AddMarkupContent(14, "\n\t\t");
				__builder.OpenElement(15, "div");
				__builder.AddAttribute(16, "class", "flex items-center gap-1");
				__builder.OpenElement(17, "span");
				__builder.AddAttribute(18, "class", "text-vapp-text-muted");
				__builder.AddContent(19, Localizer["BrainPage.Modified", 0] + ":");
				__builder.CloseElement();
				__builder.AddMarkupContent(20, "\n\t\t\t");
				__builder.OpenElement(21, "span");
				__builder.AddContent(22, ModifiedDateTime);
				__builder.CloseElement();
				__builder.CloseElement();
				__builder.AddMarkupContent(23, "\n\t\t");
				__builder.OpenElement(24, "div");
				__builder.AddAttribute(25, "class", "flex items-center gap-1");
				__builder.OpenElement(26, "span");
				__builder.AddAttribute(27, "class", "text-vapp-text-muted");
				__builder.AddContent(28, Localizer["BrainPage.Id", 0] + ":");
				__builder.CloseElement();
				__builder.AddMarkupContent(29, "\n\t\t\t");
				__builder.OpenElement(30, "span");
				__builder.AddContent(31, EntityId);
				__builder.CloseElement();
				__builder.AddMarkupContent(32, "\n\t\t\t");
				__builder.OpenComponent<Venus.Controls.HintDecorator>(33);
				// The hint reads "copied" while _copiedToClipboard is true and "copy" otherwise,
				// changing in step with the icon below.
				__builder.AddComponentParameter(34, "Text", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_copiedToClipboard ? Localizer["BrainPage.CopiedId", 0] : Localizer["BrainPage.CopyId", 0]));
				__builder.AddComponentParameter(35, "ShowBelow", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
				__builder.AddAttribute(36, "ChildContent", (RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
				{
					__builder2.OpenElement(37, "i");
					__builder2.AddAttribute(38, "class", _copiedToClipboard ? "fas fa-check text-vusr-accent" : "far fa-copy cursor-pointer text-vapp-text-muted hover:text-vapp-text transition-all duration-200");
					__builder2.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyIdToClipboardAsync));
					__builder2.CloseElement();
				}));
				__builder.CloseComponent();
				// Links get no history button; only thoughts do.
				if (EntityContext.IsThought)
				{
					// The thought's history (who changed what and when) opens from beside its id.
					__builder.OpenComponent<ThoughtHistoryButton>(40);
					__builder.AddComponentParameter(41, "ThoughtId", EntityContext.EntityId);
					__builder.CloseComponent();
				}
				__builder.CloseElement();
				__builder.CloseElement();
				__builder.CloseElement();
			}
		}
	}
}
