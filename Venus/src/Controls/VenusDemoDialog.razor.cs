/*
 * Shows BaseDialog with a title, close, cancel and submit buttons, settings that make it
 * draggable, full-width on narrow screens and blurred behind, and fixed markup as its content. A
 * reference capture stores the rendered BaseDialog so that Show can open it, which means Show
 * works only after the first render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Controls.Dialogs;

namespace Venus.Controls
{
	public class VenusDemoDialog : ComponentBase
	{
		BaseDialog _baseDialog = null!;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<BaseDialog>(0);
			builder.AddComponentParameter(1, "Title", "Friendly Neighborhood Dialog");
			builder.AddComponentParameter(2, "ShowCloseDialogButton", true);
			builder.AddComponentParameter(3, "ShowCancelButton", true);
			builder.AddComponentParameter(4, "ShowSubmitButton", true);
			builder.AddComponentParameter(5, "Settings", new BaseDialog.DialogSettings
			{
				IsDraggable = true,
				IsFullPageWidthWhenNarrow = true,
				BlurBackground = true,
			});
			builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
			{
				content.AddMarkupContent(7, "<div class=\"flex flex-col h-full gap-4\"><div>\n\t\t\tThis dialog is draggable and when shown on a narrow display will maximize to full screen.\n\t\t</div>\n\t\t<div class=\"grow bg-vapp-accent-primary/10 rounded-xl p-2\">This div expands to fill the remaining space available.</div></div>");
			}));
			// The renderer assigns the BaseDialog instance here once it has created it.
			builder.AddComponentReferenceCapture(8, value => this._baseDialog = (BaseDialog)value);
			builder.CloseComponent();
		}

		public void Show()
		{
			// This throws if called before the first render, because _baseDialog is still null
			// until then.
			this._baseDialog.Show();
		}
	}
}
