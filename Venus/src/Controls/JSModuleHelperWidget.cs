/*
 * Registers itself with the injected VenusJS service when initialized and passes every
 * after-render callback to VenusJS.OnAfterRenderAsync. RequestRender lets outside code queue a
 * re-render through InvokeAsync.
 */
using Microsoft.AspNetCore.Components;
using System.Threading.Tasks;

namespace Venus.Controls
{
    public class JSModuleHelperWidget : VenusComponentBase
    {
        [Inject]
        private VenusJS VenusJS { get; set; }

        protected override void Initialize()
        {
            VenusJS.RegisterRenderComponent(this);
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await VenusJS.OnAfterRenderAsync();
        }

        public void RequestRender()
        {
            InvokeAsync(StateHasChanged);
        }
    }
}
