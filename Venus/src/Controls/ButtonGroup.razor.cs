using Microsoft.AspNetCore.Components;

namespace Venus.Controls;

public class ButtonGroup: VenusComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", this.ContainerClasses);
        __builder.AddContent(2, this.ChildContent);
        __builder.CloseElement();
    }
    
	[Parameter]
	public RenderFragment ChildContent { get; set; }
	
	[Parameter]
    public bool ShowDividers { get; set; } = true;
    
    [Parameter]
    public bool Vertical { get; set; }
    
    [Parameter]
    public bool UseSmallButtons { get; set; }
    
    [Parameter]
    public string BorderColor { get; set; } = "border-vapp-border-subtle";
    
    [Parameter]
    public string DividerColor { get; set; } = "divide-vapp-border-subtle";

    [Parameter]
    public string BackgroundColor { get; set; } = "";
    
    [Parameter]
    public string ExtraClasses { get; set; } = "";

    [Parameter] 
    public string RoundedSize { get; set; } = null;

    private string ContainerClasses
    {
	    get
	    {
		    // RoundedSize overrides all other logic related to rounded corners
		    var roundedSize = !string.IsNullOrEmpty(RoundedSize) ? RoundedSize : UseSmallButtons ? "rounded" : "rounded-md";
		    var roundedCornerTop = UseSmallButtons ? "!rounded-t" : "!rounded-t-md";
		    var roundedCornerBottom = UseSmallButtons ? "!rounded-b" : "!rounded-b-md";
		    var roundedCornerLeft = UseSmallButtons ? "!rounded-l" : "!rounded-l-md";
		    var roundedCornerRight = UseSmallButtons ? "!rounded-r" : "!rounded-r-md";
		    
		    var sb = new List<string>();
		    
		    sb.Add("flex");
		    sb.Add(Vertical ? "flex-col" : "flex-row");
		    
		    sb.Add("border");
		    sb.Add(BorderColor);
		    
	        sb.Add(roundedSize);
		    
		    sb.Add("overflow-hidden");
	        sb.Add("shrink-0");  // required in order to disable the default flex shrinking
	        sb.Add(Vertical ? "w-full" : "w-fit");  // avoid being shrunk on Modals
		    
		    // transitions
            sb.Add("[&>*]:transition");  // allow any children fragment animations to occur (e.g., hover color, sliders)
            sb.Add("[&>*]:duration-150");
            sb.Add("[&>*]:ease-out");

            // remove all rounding within array, and just round the corners with our fragments
		    sb.Add("[&_span.rounded]:!rounded-none");
		    
		    // target "focus-within" state so that we don't have doubled-up inner borders
		    sb.Add("[&_span]:!border-0");
		    sb.Add("[&_span]:outline-offset-[-1px]");

		    // if vertical, round corners on top and bottom children
	        // since we rely on our children to know about arrays and they may not be aware, we direct target and force rounded corners
		    if (Vertical)
		    {
			    sb.Add("[&>*:first-child_span]:" + roundedCornerTop);
			    sb.Add("[&>*:last-child_span]:" + roundedCornerBottom);
			    
			    sb.Add("[&>*:first-child_span]:!rounded-l-none");
			    sb.Add("[&>*:last-child_span]:!rounded-r-none");
		    }
		    else
		    {
			    sb.Add("[&>*:first-child_span]:" + roundedCornerLeft);
			    sb.Add("[&>*:last-child_span]:" + roundedCornerRight);
			    
			    sb.Add("[&>*:first-child_span]:!rounded-t-none");
			    sb.Add("[&>*:last-child_span]:!rounded-b-none");
		    }

		    // Now lets put in our dividers
		    if (ShowDividers)
		    {
			    sb.Add(Vertical ? "divide-y" : "divide-x");
			    sb.Add(DividerColor);
		    }

		    // We can show the background color of the button container, or we can use our fragments to define bg color
	        if (!string.IsNullOrEmpty(BackgroundColor))
	        {
		        sb.Add(BackgroundColor);
	        }
	        
	        if (!string.IsNullOrEmpty(ExtraClasses))
	        {
		        sb.Add(ExtraClasses);
	        }

		    return string.Join(" ", sb);
	    }
    }
}
