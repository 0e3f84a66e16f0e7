/*
 * Exposes two read-only values for the debug page: the build date of the assembly that holds this
 * component, and the hosting environment name.
 */
namespace VulcanShared.Pages;
using WelreLio.Sys;
using VulcanShared.Model;
using Microsoft.AspNetCore.Components;
using VulcanShared.Controls;
using WelreLio.Core;

public partial class DebugPage : ComponentBase
{
    [Inject] private ILocalizer Localizer { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;

    #region HandleProps
    string BuildDate
    {
        get
        {
            // The interpolation turns whatever GetBuildDate returns into a string, so callers
            // always get a string.
            return $"{BuildInfoUtility.GetBuildDate(this.GetType().Assembly)}";
        }
    }

    string Environment
    {
        get
        {
            // The property named Environment hides the System type, so the full name is needed
            // here. An unset or empty variable falls back to "production"; any set value is
            // lowercased.
            var value = System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            if (!string.IsNullOrEmpty(value))
            {
                return value.ToLower();
            }

            return "production";
        }
    }
    #endregion HandleProps
}
