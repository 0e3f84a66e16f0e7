// Stand-in for the CommunityToolkit.Maui package: status and navigation bar styling.
// Values are kept on the page; with no device there is no system bar to paint.
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CommunityToolkit.Maui.Core
{
    public enum StatusBarStyle { Default, LightContent, DarkContent }

    public enum NavigationBarStyle { Default, LightContent, DarkContent }
}

namespace CommunityToolkit.Maui.Behaviors
{
    /// <summary>When the behaviour applies its colours.</summary>
    public enum StatusBarApplyOn { OnBehaviorAttachedTo, OnPageNavigatedTo }

    /// <summary>Holds the status bar colour and style of the page it is attached to.</summary>
    public class StatusBarBehavior : Behavior<Page>
    {
        public Color StatusBarColor { get; set; } = Colors.Transparent;
        public StatusBarStyle StatusBarStyle { get; set; } = StatusBarStyle.Default;
        public StatusBarApplyOn ApplyOn { get; set; } = StatusBarApplyOn.OnBehaviorAttachedTo;
    }
}

namespace CommunityToolkit.Maui.PlatformConfiguration.AndroidSpecific
{
    /// <summary>Attached navigation bar colour and style of a page.</summary>
    public static class NavigationBar
    {
        public static readonly BindableProperty ColorProperty =
            BindableProperty.CreateAttached("Color", typeof(Color), typeof(NavigationBar), Colors.Transparent);

        public static readonly BindableProperty StyleProperty =
            BindableProperty.CreateAttached("Style", typeof(NavigationBarStyle), typeof(NavigationBar), NavigationBarStyle.Default);

        public static void SetColor(BindableObject element, Color color) => element.SetValue(ColorProperty, color);

        public static Color GetColor(BindableObject element) => (Color)element.GetValue(ColorProperty);

        public static void SetStyle(BindableObject element, NavigationBarStyle style) => element.SetValue(StyleProperty, style);

        public static NavigationBarStyle GetStyle(BindableObject element) => (NavigationBarStyle)element.GetValue(StyleProperty);
    }
}
