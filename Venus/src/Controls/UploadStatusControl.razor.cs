/*
 * Renders a list of uploads as rows, each with a status cell, the file name, the byte size and,
 * while the upload is pending or transferring, a cancel button that passes that upload back
 * through OnCancelUpload. The component keeps no state of its own and renders nothing when the
 * list is null or empty.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Venus.Controls
{
	public class UploadStatusControl : ComponentBase
	{
		[Parameter] public List<Upload>? Uploads { get; set; }
		[Parameter] public Action<Upload>? OnCancelUpload { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			if (this.Uploads is null || this.Uploads.Count == 0)
				return;

			builder.OpenElement(0, "div");
			foreach (Upload upload in this.Uploads)
			{
				builder.OpenElement(1, "div");
				builder.AddAttribute(2, "class", "flex place-items-center text-xs h-8 " + upload.RowClass);

				builder.OpenElement(3, "div");
				builder.AddAttribute(4, "class", "flex-shrink-0 text-center w-[2.5rem]");
				// ReportStatus is emitted as raw markup, not escaped text, so any HTML it holds is
				// rendered as elements.
				builder.AddContent(5, new MarkupString(upload.ReportStatus));
				builder.CloseElement();
				builder.AddMarkupContent(6, "\n\t\t\t\t");

				builder.OpenElement(7, "div");
				builder.AddAttribute(8, "class", "flex-grow pr-3 text-left text-sm text-ellipsis whitespace-nowrap overflow-hidden");
				builder.AddContent(9, upload.Name);
				builder.CloseElement();
				builder.AddMarkupContent(10, "\n\t\t\t\t");

				builder.OpenElement(11, "div");
				builder.AddAttribute(12, "class", "flex-shrink-0 text-right");
				// N0 groups thousands and shows no decimals in the current culture, e.g. 1234567
				// renders as "1,234,567" under en-US.
				builder.AddContent(13, upload.Size.ToString("N0"));
				builder.CloseElement();

				bool canCancel = upload.UploadStatus is UploadStatus.Pending or UploadStatus.Transferring;
				if (canCancel)
				{
					builder.OpenElement(14, "div");
					builder.AddAttribute(15, "class", "flex-shrink-0 cursor-pointer text-center rounded border border-transparent hover:border-vapp-border w-6 h-6 flex items-center justify-center");
					// The lambda captures this iteration's upload, so each button cancels its own
					// row; if OnCancelUpload is unset, the click does nothing.
					builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.OnCancelUpload?.Invoke(upload)));
					builder.AddMarkupContent(17, "<i class=\"fas fa-close\"></i>");
					builder.CloseElement();
				}
				else
				{
					// This empty box has the same size as the button, so rows without one keep the
					// same column layout.
					builder.AddMarkupContent(18, "<div class=\"w-6 h-6\"></div>");
				}

				builder.CloseElement();
			}
			builder.CloseElement();
		}
	}
}
