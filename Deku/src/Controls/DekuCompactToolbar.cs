/*
 * Renders a compact top toolbar by wrapping TopToolbarTemplate, sizing it and filling its center
 * slot according to whether the backend reports macOS or Windows. Height comes from HeightClass: a
 * fixed 30px on macOS, and 48px or 32px on Windows depending on the user's tall title bar setting.
 * Any other platform throws while rendering. On macOS the center holds two flexible spacers; on
 * Windows it holds the logo icon, a spacer and a placeholder for the window controls.
 */
using System;
using Microsoft.AspNetCore.Components;
using VulcanShared.Model;
using VulcanShared;
using VulcanShared.Controls;
using Venus.Controls.Toolbar;
using WelreLio.Core;
using WebAppVulcan.Shared.Controls;

namespace Deku.Controls
{
    public class DekuCompactToolbar : ComponentBase
    {
        [Inject] VulcanClientInfo ClientInfo { get; set; }
        [Inject] BackendPlatformInfo BackendPlatformInfo { get; set; }

        private string HeightClass
        {
            get
            {
                if (IsDekuMacOs)
                {
                    return "h-[30px]";
                }
                else if (IsDekuWindows)
                {
                    return WindowsToolbarHeightClass;
                }
                else
                {
                    // HeightClass is read inside BuildRenderTree, so this exception aborts
                    // rendering of the whole toolbar on a platform that is neither macOS nor
                    // Windows.
                    throw new Exception("Unsupported platform for DekuCompactToolbar.");
                }
            }
        }

        private bool IsDekuMacOs => BackendPlatformInfo.IsDekuMacOs;
        private bool IsDekuWindows => BackendPlatformInfo.IsDekuWindows;
        /// <summary>
        /// The tall title bar setting counts only on Windows, so with TallTitleBar set to true on
        /// Windows the height class is h-[48px].
        /// </summary>
        private bool IsWindowsTallTitleBar => IsDekuWindows && ClientInfo.UserSettings.TallTitleBar;
        private string WindowsToolbarHeightClass => IsWindowsTallTitleBar ? "h-[48px]" : "h-[32px]";

        /// <summary>
        /// Generated once per component instance, so the Id passed to the template stays the same
        /// across re-renders.
        /// </summary>
        private string Id { get; } = Guid.NewGuid().ToString();

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<TopToolbarTemplate>(0);
            __builder.AddComponentParameter(1, "Id", (object)Id);
            __builder.AddComponentParameter(2, "ExtraClasses", (object)"brain-tab-bar select-none");
            __builder.AddComponentParameter(3, "AdjustForSideBar", (object)false);
            __builder.AddComponentParameter(4, "PaddingClass", (object)"");
            __builder.AddComponentParameter(5, "HeightClass", (object)HeightClass);
            __builder.AddComponentParameter(6, "BorderAttributes", (object)"");
            __builder.AddComponentParameter(7, "BackgroundAttributes", (object)"bg-vapp-surface-2");
            __builder.AddAttribute(8, "Center", (RenderFragment)((__builder2) =>
            {
                __builder2.OpenElement(9, "div");
                // The inner row repeats the Windows height class so its contents fill the full
                // bar; for example, on Windows with a tall title bar the class becomes "flex
                // place-items-center flex-row pl-1 h-[48px] ", and on macOS it becomes "flex
                // place-items-center flex-row px-1 h-6 pt-1".
                __builder2.AddAttribute(10, "class", (object)("flex place-items-center flex-row " + (IsDekuWindows ? ("pl-1 " + WindowsToolbarHeightClass) : ("px-1")) + " " + (IsDekuMacOs ? "h-6 pt-1" : "")));
                if (IsDekuMacOs)
                {
                    __builder2.AddMarkupContent(11, "<div class=\"flex-grow w-[64px]\"></div>");
                    __builder2.AddMarkupContent(12, "<div class=\"flex-grow w-[64px]\"></div>");
                }
                else if (IsDekuWindows)
                {
                    __builder2.OpenComponent<WelreLioLogoIcon>(13);
                    __builder2.AddComponentParameter(14, "ExtraClasses", (object)"mx-1 h-8 w-10");
                    __builder2.CloseComponent();
                    // The growing spacer pushes the window-controls placeholder to the right edge,
                    // with the logo left-aligned.
                    __builder2.AddMarkupContent(15, "<div class=\"flex-grow\"></div>\n                ");
                    __builder2.OpenComponent<WindowControlsRightPlaceholder>(16);
                    __builder2.CloseComponent();
                }
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
        }
    }
}
