using Venus.Helpers;

namespace VulcanShared;

public static class UISettings
{
    /// <summary>
    /// Indicates whether thought relationship buttons are always shown.
    /// Default is false.
    /// It's annoying when they're always shown in the middle of a sentence and you don't want to click them.
    /// </summary>
    public const bool AlwaysShowRelationshipIcons = false;

    /// <summary>
    /// Spacing between paragraphs in rem (A typical font size is 1rem).
    /// </summary>
    public const double TextViewThoughtSpacing = 0.5;

    /// <summary>
    /// Splits the spacing into equal top and bottom padding, so 0.5rem between two paragraphs gives
    /// 0.25rem on each side.
    /// </summary>
    public static string TextThoughtDivWrapperStyle =>
        $"padding-top: {CssExtensions.ToCss(TextViewThoughtSpacing / 2)}rem; padding-bottom: {CssExtensions.ToCss(TextViewThoughtSpacing / 2)}rem;";
}
