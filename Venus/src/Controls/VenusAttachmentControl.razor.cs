/*
 * Shows one attachment, either a file or a URL, as an IconTile with the name as title, the address
 * (minus a trailing file name) as subtitle, and either a favicon or ImageIconPath as the icon. For
 * URLs, each parameter change clears the favicon and asks FaviconManager with its flag set to
 * true. If that returns nothing, a second lookup with the flag set to false runs in the background
 * and rerenders on success. Clicks go to OnClickCallback first, and only URLs are then opened
 * through JS interop.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Venus.Model;

namespace Venus.Controls
{
	public class VenusAttachmentControl : ComponentBase
	{
		[Parameter] public string? Name { get; set; }
		[Parameter] public string? Address { get; set; }
		[Parameter] public AttachmentControlType Type { get; set; }
		[Parameter] public string ImageIconPath { get; set; } = "";
		[Parameter] public bool DisableClick { get; set; }
		[Parameter] public Func<bool>? OnClickCallback { get; set; }
		[Parameter] public Action<MouseEventArgs>? OnContextMenuCallback { get; set; }
		[Parameter] public bool OpenInSameTarget { get; set; }
		[Inject] FaviconManager FaviconManager { get; set; } = null!;
		[Inject] IJSRuntime JS { get; set; } = null!;

		string _favIconPath = "";

		/// <summary>
		/// A favicon that was found takes precedence over the supplied ImageIconPath.
		/// </summary>
		string? IconPath => string.IsNullOrEmpty(_favIconPath) ? ImageIconPath : _favIconPath;
		string ClassString => "py-2 leading-tight w-fit text-vapp-text-muted" + (DisableClick ? "" : " cursor-pointer hover:underline");
		bool ShowAddress => Address != Name;
		/// <summary>
		/// For files, the name is cut from the end, e.g. Address "docs/report.pdf" with Name
		/// "report.pdf" gives "docs/".
		/// </summary>
		string? AddressWithoutName =>
			this.Type == AttachmentControlType.File && this.Address!.EndsWith(Name!)
				? Address.Remove(Address.Length - Name!.Length)
				: Address;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			Action<MouseEventArgs>? onClick = this.DisableClick ? null : Open;

			builder.OpenComponent<IconTile>(0);
			builder.AddComponentParameter(1, "Title", this.Name);
			builder.AddComponentParameter(2, "Subtitle", this.ShowAddress ? this.AddressWithoutName : null);
			builder.AddComponentParameter(3, "IconAddress", this.IconPath);
			builder.AddComponentParameter(4, "OnClickCallback", onClick);
			builder.CloseComponent();
		}

		protected override async Task OnParametersSetAsync()
		{
			// This is cleared first so that a favicon found for an earlier address is not shown
			// for a new one.
			_favIconPath = "";

			if (this.Type == AttachmentControlType.Url && !string.IsNullOrEmpty(this.Address))
			{
				_favIconPath = await this.FaviconManager.GetFaviconAsync(this.Address, true);
				if (string.IsNullOrEmpty(_favIconPath))
				{
					string currentAddress = this.Address;
					_ = LoadFaviconInBackgroundAsync(currentAddress);
				}
			}
		}

		async Task LoadFaviconInBackgroundAsync(string address)
		{
			try
			{
				string favicon = await this.FaviconManager.GetFaviconAsync(address, false);
				if (!string.IsNullOrEmpty(favicon) && address == this.Address) // Only update if address hasn't changed
				{
					_favIconPath = favicon;
					// InvokeAsync runs the rerender on the component's dispatcher, because this
					// continuation can resume outside it.
					await InvokeAsync(StateHasChanged);
				}
			}
			catch
			{ }
		}

		void Open(MouseEventArgs evt)
		{
			if (this.DisableClick)
				return;

			// If the callback returns true, the click counts as handled and the default open is
			// skipped.
			if (this.OnClickCallback is not null && this.OnClickCallback())
				return;

			if (this.Type == AttachmentControlType.Url)
			{
				string target = this.OpenInSameTarget ? "WelreLioAttachment" : "_blank";
				// With OpenInSameTarget set, every such attachment opens in the same named window
				// instead of a new tab each time.
				JS.InvokeVoidAsync("open", this.Address, target);
			}
		}

		public enum AttachmentControlType
		{
			File,
			Url,
			Unknown,
		}
	}
}
