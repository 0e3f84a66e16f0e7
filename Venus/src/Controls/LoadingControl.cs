/*
 * Renders a fixed loading indicator made of two raw markup fragments: a style block that defines
 * the .loader animation, and a div that uses it. The element and its ::before and ::after parts
 * make three bars set 1.5em apart. Their load1 keyframes raise the height from 4em to 5em at 40%
 * together with a box-shadow offset. Negative animation delays of 0.32s and 0.16s make the bars
 * pulse one after another.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Venus.Controls;

public class LoadingControl : ComponentBase
{
    private const string LoaderStyles =
        "<style>\r\n  .loader,\r\n  .loader:before,\r\n  .loader:after {\r\n    background: #ddd;\r\n    -webkit-animation: load1 1.5s infinite ease-in-out;\r\n    animation: load1 1.5s infinite ease-in-out;\r\n    width: 1em;\r\n    height: 4em;\r\n  }\r\n  .loader {\r\n    color: #ddd;\r\n    text-indent: -9999em;\r\n    margin: 88px auto;\r\n    position: relative;\r\n    font-size: 11px;\r\n    -webkit-transform: translateZ(0);\r\n    -ms-transform: translateZ(0);\r\n    transform: translateZ(0);\r\n    -webkit-animation-delay: -0.16s;\r\n    animation-delay: -0.16s;\r\n  }\r\n  .loader:before,\r\n  .loader:after {\r\n    position: absolute;\r\n    top: 0;\r\n    content: '';\r\n  }\r\n  .loader:before {\r\n    left: -1.5em;\r\n    -webkit-animation-delay: -0.32s;\r\n    animation-delay: -0.32s;\r\n  }\r\n  .loader:after {\r\n    left: 1.5em;\r\n  }\r\n  @-webkit-keyframes load1 {\r\n    0%,\r\n    80%,\r\n    100% {\r\n      box-shadow: 0 0;\r\n      height: 4em;\r\n    }\r\n    40% {\r\n      box-shadow: 0 -2em;\r\n      height: 5em;\r\n    }\r\n  }\r\n  @keyframes load1 {\r\n    0%,\r\n    80%,\r\n    100% {\r\n      box-shadow: 0 0;\r\n      height: 4em;\r\n    }\r\n    40% {\r\n      box-shadow: 0 -2em;\r\n      height: 5em;\r\n    }\r\n  }\r\n</style>\r\n\r\n";

    /// <summary>
    /// text-indent of -9999em moves the "end" text out of view. The h-36 wrapper reserves vertical
    /// space for the animation.
    /// </summary>
    private const string LoaderMarkup = "<div class=\"h-36\"><div class=\"loader\">end</div></div>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The style block is written out again by every instance, so several loaders on one page
        // repeat the same rules.
        builder.AddMarkupContent(0, LoaderStyles);
        builder.AddMarkupContent(1, LoaderMarkup);
    }
}
