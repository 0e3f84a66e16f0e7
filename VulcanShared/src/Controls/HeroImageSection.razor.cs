using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VulcanShared.Commands;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using WelreLio.Core.Model;
using System;
using System.Threading.Tasks;

namespace VulcanShared.Controls
{
	/// <summary>
	/// Banner picture for the selected thought. Clicking it opens the thought's icon menu in a
	/// popover, and the overlay colour follows the picture's measured brightness.
	/// </summary>
	public class HeroImageSection : VenusComponentBase, IDisposable
	{
        [Inject] VenusJS VenusJS { get; set; }

		[CascadingParameter] public IInteractionContext InteractionContext { get; set; }
		[Parameter] public ContentEntityContext EntityContext { get; set; }
		[Parameter] public EventCallback<string> OnHeroTextColorChanged { get; set; }
		[Inject] VulcanCommandManager VulcanCommandManager { get; set; }
		[Inject] VulcanInteractionManager VulcanInteractionManager { get; set; }
		[Inject] VenusSession VenusSession { get; set; }
		[Inject] VulcanClientInfo ClientInfo { get; set; }
		[Inject] VulcanConfiguration VC { get; set; }
		[CascadingParameter(Name = "IsInContentArea")] public bool IsInContentArea { get; set; }

		bool _heroImageLoaded;
		ContextPopover _contextPopover;
		MenuData _menuData;

		/// <summary>
		/// Edit controls count as always shown on phones and outside the content area, whatever the
		/// user setting says.
		/// </summary>
		bool AlwaysShowEditControls => ClientInfo.UserSettings.AlwaysShowEditControls || VenusSession.IsPhoneUser || !IsInContentArea;
		bool PinnedThoughtPropertiesDisplay => ClientInfo.UserSettings.PinnedThoughtPropertiesDisplay && !VenusSession.IsPhoneUser && !VenusSession.IsSoftKeyboardVisible;

		[Parameter] public bool DisableHeroImage { get; set; }

		/// <summary>
		/// Every condition must hold. An empty request id means there is no picture to fetch.
		/// </summary>
		bool ShowHeroImage
		{
			get
			{
				return
					EntityContext?.ShowImage == true
					&& EntityContext.ShowHeroImage
					&& EntityContext?.IsThought == true
					&& EntityContext.IconImageRequestId != Guid.Empty
					&& !DisableHeroImage;
			}
		}
		/// <summary>
		/// Full bleed is dropped only when pinned properties share the content area, so the banner
		/// then stays inside its column.
		/// </summary>
		bool ShouldUseFullBleedWidth => !PinnedThoughtPropertiesDisplay || !IsInContentArea;
		string MarginClasses => ShouldUseFullBleedWidth ? "-ml-4 -mt-2 mb-2" : "";
		/// <summary>
		/// Widths exceed 100% to cover the parent's side padding, together with the -ml-4 shift.
		/// The extra width grows from 1rem on phones to 4rem with edit controls and 5.25rem
		/// otherwise.
		/// </summary>
		string WidthClasses
		{
			get
			{
				if (!ShouldUseFullBleedWidth)
					return "w-full max-w-full";

				if (VenusSession.IsPhoneUser)
					return "w-[calc(100%+1rem)] max-w-[calc(100%+1rem)]";

				if (AlwaysShowEditControls)
					return "w-[calc(100%+4rem)] max-w-[calc(100%+4rem)]";

				return "w-[calc(100%+5.25rem)] max-w-[calc(100%+5.25rem)]";
			}
		}

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			if (!ShowHeroImage)
				return;

			// Sequence numbers 2–12 here and 0, 1, 13–17 outside form one fixed set. Keep them
			// constant literals so the renderer can diff frames.
			RenderFragment imageContent = content =>
			{
				content.OpenElement(2, "div");
				content.AddAttribute(3, "class", "relative " + MarginClasses + " " + WidthClasses + " max-h-[25vh] overflow-hidden");

				content.OpenElement(4, "img");
				content.AddAttribute(5, "class", "w-full max-h-[25vh] cursor-pointer flex-shrink-0 object-cover object-center");
				content.AddAttribute(6, "src", $"{VC.ResourcePrefix}/image-request/{EntityContext.IconImageRequestId}");
				content.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleLeftClick));
				content.AddAttribute(8, "onload", EventCallback.Factory.Create<ProgressEventArgs>(this, OnHeroImageLoaded));
				content.CloseElement();

				content.AddMarkupContent(9, "\n\n\t\t\t\t");

				// Gradient overlay that keeps the text readable
				content.OpenElement(10, "div");
				content.AddAttribute(11, "class", "absolute inset-0 pointer-events-none");
				content.AddAttribute(12, "style", HeroOverlayStyle);
				content.CloseElement();

				content.CloseElement();
			};

			// Choosing any menu item closes the popover.
			Func<string, Task> onMenuItemClicked = HideMenu;
			RenderFragment popoverContent = menu =>
			{
				menu.OpenComponent<MenuListControl>(14);
				menu.AddComponentParameter(15, "MenuData", _menuData);
				menu.AddComponentParameter(16, "OnMenuItemClickedAsync", onMenuItemClicked);
				menu.CloseComponent();
			};

			builder.OpenComponent<ContextPopover>(0);
			builder.AddAttribute(1, "ChildContent", imageContent);
			builder.AddAttribute(13, "PopoverContent", popoverContent);
			// The reference is captured on first render. Click and menu handlers rely on it, and
			// they can only fire after that render.
			builder.AddComponentReferenceCapture(17, value => _contextPopover = (ContextPopover)value);
			builder.CloseComponent();
		}

		protected override void Initialize()
		{
			// Subscribe to the cascading state change event
			InteractionContext.CascadingStateChange += CascadingStateChangeHandler;
			VenusSession.SoftKeyboardVisibilityChangedAsync += OnSoftKeyboardVisibilityChangedAsync;
			SetupMenu();
		}
		/// <summary>
		/// Keyboard visibility changes PinnedThoughtPropertiesDisplay and so the layout.
		/// InvokeAsync moves the re-render onto the renderer's context.
		/// </summary>
		Task OnSoftKeyboardVisibilityChangedAsync(object sender, EventArgs e) => InvokeAsync(StateHasChanged);

		/// <summary>
		/// Rebuilds the menu for the current thought. The previous menu is disposed before it is
		/// replaced, and no menu exists without a thought.
		/// </summary>
		private void SetupMenu()
		{
			// Only use actual Thought if available
			if (EntityContext?.Thought == null)
			{
				_menuData?.Dispose();
				_menuData = null;
				return;
			}

			VulcanInteractionManager.Initialize(InteractionContext, EntityContext.Thought);

			_menuData?.Dispose();
			// Get the template menu and assign the real interaction manager
			_menuData = VulcanCommandManager.GetMenuData("ThoughtIconMenu", VulcanInteractionManager);
		}

		private Task HideMenu(string commandId)
		{
			_contextPopover.HidePopover();
			return Task.CompletedTask;
		}
		private void HandleLeftClick(MouseEventArgs e)
		{
			// Only the primary button opens the menu.
			if (e.Button == 0)
			{
				_contextPopover.ShowPopover(e.ClientX, e.ClientY);
			}
		}

		double _heroBrightness = 0.5; // Default to middle brightness
		string _heroTextColor = "white"; // Default text color
		Guid _lastImageRequestId = Guid.Empty;

		/// <summary>
		/// onload can fire again for the same picture. Brightness is measured once per request id
		/// and measured again only when the id changes.
		/// </summary>
		async Task OnHeroImageLoaded()
		{
			// Reset analysis if image request changed
			if (EntityContext?.IconImageRequestId != _lastImageRequestId)
			{
				_heroImageLoaded = false;
				_lastImageRequestId = EntityContext?.IconImageRequestId ?? Guid.Empty;
			}

			if (_heroImageLoaded)
				return; // Already analyzed

			// The flag is set before the await, so a second onload during measurement returns
			// early.
			_heroImageLoaded = true;

			try
			{
				// Build the image URL
				string imageUrl = $"{VC.ResourcePrefix}/image-request/{EntityContext.IconImageRequestId}";

				// Get brightness from JavaScript
				_heroBrightness = await VenusJS.GetImageBrightnessAsync(imageUrl);


				// Determine text color based on brightness
				// Note: When we apply black gradient overlay (for dark text), white text shows
				// When we apply white gradient overlay (for light text), black text shows
				// Inverted: bright images get white gradient (black text), dark images get black gradient (white text)
				_heroTextColor = _heroBrightness > 0.5 ? "black" : "white";

				// Notify parent of the text color
				await OnHeroTextColorChanged.InvokeAsync(_heroTextColor);

				StateHasChanged();
			}
			catch
			{
				// On error, keep default white text color
				_heroTextColor = "white";
				await OnHeroTextColorChanged.InvokeAsync(_heroTextColor);
			}
		}

		/// <summary>
		/// For example, black text gives rgba(255,255,255,0.6) at the bottom, fading to 0.3 at
		/// 120px, 0.1 at 160px and transparent from 200px.
		/// </summary>
		string HeroOverlayStyle
		{
			get
			{
				// Choose gradient color based on text color
				// Use the same RGB values as corner gradients
				string gradientRgb = _heroTextColor == "white"
					? "0,0,0"      // Dark gradient for white text (white text shows against black)
					: "255,255,255"; // Light gradient for black text (black text shows against white)

				// Overlay style: increased height and opacity for better contrast, transparent at bottom
				return $"background: linear-gradient(to top, rgba({gradientRgb},0.6) 0%, rgba({gradientRgb},0.3) 120px, rgba({gradientRgb},0.1) 160px, transparent 200px);";
			}
		}

		/// <summary>
		/// Both subscriptions must be removed, or the shared context and session keep this
		/// component alive.
		/// </summary>
		public void Dispose()
		{
			// Unsubscribe from the cascading state change event
			InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;
			VenusSession.SoftKeyboardVisibilityChangedAsync -= OnSoftKeyboardVisibilityChangedAsync;

			// Dispose of the menu data to clean up subscriptions
			_menuData?.Dispose();
		}

		/// <summary>
		/// A changed cascading state can mean a different thought, so the menu is rebuilt before
		/// re-rendering.
		/// </summary>
		private void CascadingStateChangeHandler(object source, EventArgs args)
		{
			SetupMenu();
			StateHasChanged();
		}
	}
}
