/*
 * Renders one img whose src comes from Src, which is copied from Url on each parameter set or when
 * SetFirstImgSrc is called. An instance with an Id is entered into a static map so other code can
 * find it by that id.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Venus.Controls
{
    public class LazyImg : VenusComponentBase
    {
        [Parameter]
        public string Url { get; set; }

        [Parameter]
        public string Class { get; set; }

        [Parameter]
        public string Style { get; set; }

        [Parameter]
        public string Id { get; set; }

        public string Src { get; set; }

        /// <summary>
        /// Shared by every instance. A later component with the same Id replaces the earlier entry.
        /// </summary>
        public static readonly Dictionary<string, LazyImg> IdToLazyImgMap = [];

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "img");
            builder.AddAttribute(1, "id", Id);
            builder.AddAttribute(2, "src", Src);
            // " lazy-img" is always appended. When Class is null, the result is " lazy-img" with a
            // leading space.
            builder.AddAttribute(3, "class", Class + " lazy-img");
            builder.AddAttribute(4, "style", Style);
            builder.CloseElement();
        }

        protected override void Initialize()
        {
            if (Id != null)
                IdToLazyImgMap[Id] = this;
        }

        protected override async Task OnParametersSetAsync()
        {
            Src = Url;
            StateHasChanged();
        }

        public void SetFirstImgSrc()
        {
            Src = Url;
            StateHasChanged();
        }
    }
}
