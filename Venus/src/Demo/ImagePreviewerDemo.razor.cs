/*
 * Renders a heading and a bordered box of full width and fixed 400-pixel height that holds an
 * ImagePreviewer loading a remote image.
 */
using Microsoft.AspNetCore.Components;
using Venus.Controls;

namespace Venus.Demo
{
	public class ImagePreviewerDemo : ComponentBase
	{
		protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
		{
			__builder.AddMarkupContent(0, "<div class=\"h2 py-6\">ImagePreviewer</div>\n\n");
			__builder.OpenElement(1, "div");
			// overflow-hidden clips the previewer to the rounded frame.
			__builder.AddAttribute(2, "class", "w-full h-[400px] border border-vapp-border rounded-lg overflow-hidden");
			__builder.OpenComponent<ImagePreviewer>(3);
			__builder.AddComponentParameter(4, "Url", "https://picsum.photos/seed/venus-image/2000/1000");
			__builder.CloseComponent();
			__builder.CloseElement();
		}
	}
}
