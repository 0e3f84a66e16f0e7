// Stand-in for the CommunityToolkit.Maui package (MAUI helpers), which no registry serves here.
// Plain net10.0 on top of Microsoft.Maui.Controls: it registers nothing, as there is no device.
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    /// <summary>Turns the toolkit on for the app; the stand-in has nothing to register.</summary>
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
}
