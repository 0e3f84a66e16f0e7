/*
 * Wraps the shared brains list page in a DekuContainer. It hides featured public brains and
 * forwards a custom status fragment, brain navigation and a platform file picker to that page.
 * Both components are captured by reference while rendering, and after the first render the
 * container is given the inner page as its page context.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Storage;
using WelreLio.Client;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using VulcanShared;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace Deku.Pages;

public class BrainsListPage : VenusComponentBase
{
    DekuContainer _dekuContainer;
    /// <summary>
    /// Filled by the reference capture in BuildRenderTree.
    /// </summary>
    private VulcanShared.Pages.BrainsListPage _brainsListPage;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<DekuContainer>(0);
        __builder.AddAttribute(1, "PageFragment", (RenderFragment)(__builder2 => {
            __builder2.OpenComponent<VulcanShared.Pages.BrainsListPage>(2);
                __builder2.AddComponentParameter(3, "HideFeaturedPublicBrains", (object)(bool)(true));
                __builder2.AddComponentParameter(4, "BrainStatusCustomRenderFragment", (object)(RenderFragment<ExtendedBrainInfo>)BrainStatusCustomRenderFragment);
                // Created with this component as receiver, so this component re-renders after the
                // container's handler finishes.
                __builder2.AddComponentParameter(5, "OnNavigateToBrain", (object)(Microsoft.AspNetCore.Components.EventCallback<VulcanShared.NavigateToBrainEventArgs>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<VulcanShared.NavigateToBrainEventArgs>(this, _dekuContainer.HandleNavigateToBrainAsync));
                // Folder and multi-select choices pass through unchanged to the injected platform
                // utilities.
                __builder2.AddComponentParameter(6, "OnFilePickerOverrideAsync", (object)(System.Func<PickOptions, bool, bool, Task<string[]>>)HandleFileFolderPickerAsync);
                __builder2.AddComponentReferenceCapture(7, (__value) => {
                    _brainsListPage = (VulcanShared.Pages.BrainsListPage)__value;
                }
                );
            __builder2.CloseComponent();
        }
        ));
        __builder.AddComponentReferenceCapture(8, (__value) => {
                _dekuContainer = (DekuContainer)__value;
            }
        );
        __builder.CloseComponent();
    }

    /// <summary>
    /// An optional parameter that allows parent components to provide a custom render fragment for
    /// displaying BrainType status labels. When supplied, the RenderFragment has access to the
    /// ExtendedBrainInfo for welrelio being rendered.
    /// </summary>
    [Parameter]
    public RenderFragment<ExtendedBrainInfo> BrainStatusCustomRenderFragment { get; set; }
    
    /// <summary>
    /// Runs only on the first render, once both reference captures have been assigned, so the
    /// container can be linked to the inner page a single time.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            _dekuContainer.SetPageContext(_brainsListPage);
        }
    }
    
    /// <summary>
    /// Adapter matching the shared page's picker delegate; the returned paths come straight from
    /// the platform implementation.
    /// </summary>
    private async Task<string[]> HandleFileFolderPickerAsync(PickOptions pickOptions, bool isFolderUpload, bool allowMultiple)
    {
        return await DekuMauiUtilities.HandleOpenFileFolderPickerAsync(pickOptions, isFolderUpload, allowMultiple);
    }

    [Inject]
    private IPlatformUtilities DekuMauiUtilities { get; set; }
}
