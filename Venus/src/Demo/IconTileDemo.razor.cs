/*
 * Renders three demo sections. The first is an IconTile with a title, subtitle, zoom-in cursor,
 * icon image and a command list, and the second is a VenusAttachmentControl set up as a URL
 * attachment. The third is a standalone ButtonSet inside a bordered hover group. The two command
 * lists are fields built once for each component instance, and the same list objects are passed on
 * every render. Each list mixes commands flagged IsFeatured, IsPrimary or ShowOnHover with plain
 * commands and one separator entry. How those flags are displayed is decided by the receiving
 * controls.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Venus.Controls;

namespace Venus.Demo
{
	public class IconTileDemo : ComponentBase
	{
		protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
		{
			__builder.AddMarkupContent(0, "<div class=\"h2 py-6\">IconTile</div>\r\n\r\n");
			__builder.OpenComponent<IconTile>(1);
			__builder.AddComponentParameter(2, "Title", "Cybertronics Software");
			__builder.AddComponentParameter(3, "Subtitle", "Dominating intergalactic communications since 1986");
			__builder.AddComponentParameter(4, "Cursor", "zoom-in");
			__builder.AddComponentParameter(5, "IconAddress", "https://www.vendor.example/images/app-square.png");
			// TypeCheck only makes sure the field is a List<ButtonSetCommand>; the list itself is
			// passed on unchanged.
			__builder.AddComponentParameter(6, "Commands", RuntimeHelpers.TypeCheck<System.Collections.Generic.List<ButtonSetCommand>>(iconTileCommands));
			__builder.CloseComponent();
			__builder.AddMarkupContent(7, "\r\n\r\n\r\n\r\n\r\n\r\n");
			__builder.AddMarkupContent(8, "<div class=\"h2 py-6\">VenusAttachmentControl</div>\r\n\r\n");
			__builder.OpenComponent<VenusAttachmentControl>(9);
			__builder.AddComponentParameter(10, "Address", "https://www.vendor.example");
			__builder.AddComponentParameter(11, "Name", "WelreLio Website");
			// The attachment kind is picked with the control's own nested enum, here Url, to match
			// the web Address given above.
			__builder.AddComponentParameter(12, "Type", Venus.Controls.VenusAttachmentControl.AttachmentControlType.Url);
			__builder.CloseComponent();
			__builder.AddMarkupContent(13, "\r\n\r\n\r\n\r\n\r\n\r\n");
			__builder.AddMarkupContent(14, "<div class=\"h2 py-6\">ButtonSet</div>\r\n\r\n");
			__builder.OpenElement(15, "div");
			// The Tailwind group class marks this div as the parent that group-hover styles in its
			// descendants respond to.
			__builder.AddAttribute(16, "class", "flex place-items-center gap-4 group p-4 border rounded");
			__builder.AddMarkupContent(17, "<div>Buttons here show more on hover. Container must have the \"group\" class.</div>");
			__builder.OpenComponent<ButtonSet>(18);
			__builder.AddComponentParameter(19, "Commands", RuntimeHelpers.TypeCheck<System.Collections.Generic.List<ButtonSetCommand>>(buttonSetCommands));
			__builder.CloseComponent();
			__builder.CloseElement();
		}
		
				/// <summary>
				/// The separator entry sets only IsSeparator and leaves icon, label and description
				/// unset; it sits between the copy and delete commands.
				/// </summary>
				private List<ButtonSetCommand> iconTileCommands = new List<ButtonSetCommand>
				{
					new ButtonSetCommand { FAIcon = "arrow-up-right-from-square", Label = "Open", Description = "Open in external application", IsFeatured = true },
					new ButtonSetCommand { FAIcon = "magnifying-glass", Label = "View", Description = "View in WelreLio", IsPrimary = true },
					new ButtonSetCommand { FAIcon = "pencil", Label = "Rename", Description = "Rename the file", ShowOnHover = true },
					new ButtonSetCommand { FAIcon = "folder", Label = "Show in Folder", Description = "Open the containing folder", ShowOnHover = true },
					new ButtonSetCommand { FAIcon = "copy", Label = "Copy File", Description = "Copy to the clipboard" },
					new ButtonSetCommand { IsSeparator = true },
					new ButtonSetCommand { FAIcon = "trash", Label = "Delete", Description = "Delete the file" },
				};
		/// <summary>
		/// This list holds two IsFeatured entries and one ShowOnHover entry, with a separator
		/// placed before the last command.
		/// </summary>
		private List<ButtonSetCommand> buttonSetCommands = new List<ButtonSetCommand>
		{
			new ButtonSetCommand { FAIcon = "ghost", Label = "Ghost", Description = "Enter ghost mode", IsFeatured = true },
			new ButtonSetCommand { FAIcon = "sparkles", Label = "Magic", Description = "Perform a trick", IsFeatured = true },
			new ButtonSetCommand { FAIcon = "scroll", Label = "Docs", Description = "See the documentation", ShowOnHover = true },
			new ButtonSetCommand { FAIcon = "dragon", Label = "Attack", Description = "Release the dragon" },
			new ButtonSetCommand { FAIcon = "skull-crossbones", Label = "Pirate now", Description = "What's this?" },
			new ButtonSetCommand { IsSeparator = true },
			new ButtonSetCommand { FAIcon = "shield-quartered", Label = "Shields", Description = "Turn on the shields" },
		};
	}
}
