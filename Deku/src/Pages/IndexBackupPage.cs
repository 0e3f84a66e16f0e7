using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
namespace Deku.Pages;

/// <summary>
/// Shows the shared IndexBackupPage inside DekuContainer at "/indexbackup" (the router reads only
/// the app's and Deku.Services' pages).
/// </summary>
[Route("/indexbackup")]
public class IndexBackupPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<DekuContainer>(0);
        __builder.AddAttribute(1, "PageFragment", (RenderFragment)(__builder2 => {
            __builder2.OpenComponent<VulcanShared.Pages.IndexBackupPage>(2);
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
}
