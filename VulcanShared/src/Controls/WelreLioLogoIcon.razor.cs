/*
 * Logo icon component with extra CSS classes, a monotone switch and a short random id. Its static
 * GetAddress maps the dark and monotone flags to one of four bundled SVG paths.
 */
using Microsoft.AspNetCore.Components;

namespace VulcanShared.Controls;

public partial class WelreLioLogoIcon : ComponentBase
{
    [Parameter]
    public string ExtraClasses { get; set; } = "";

    [Parameter]
    public bool Monotone { get; set; }

    /// <summary>
    /// Dark picks the "-Dark" files and monotone adds "-Mono". For example, (true, true) gives
    /// WelreLio-Logo-Dark-Mono.svg.
    /// </summary>
    public static string GetAddress(bool isDark, bool monotone)
    {
        if (isDark)
        {
            if (!monotone)
            {
                return "/_content/VulcanShared/images/WelreLio-Logo-Dark.svg";
            }
            else
            {
                return "/_content/VulcanShared/images/WelreLio-Logo-Dark-Mono.svg";
            }
        }
        else
        {
            if (!monotone)
            {
                return "/_content/VulcanShared/images/WelreLio-Logo.svg";
            }
            else
            {
                return "/_content/VulcanShared/images/WelreLio-Logo-Mono.svg";
            }
        }
    }

    /// <summary>
    /// Takes 8 of the 32 hex digits in the GUID's "N" form.
    /// </summary>
    private readonly string id = Guid.NewGuid().ToString("N")[..8];
}
