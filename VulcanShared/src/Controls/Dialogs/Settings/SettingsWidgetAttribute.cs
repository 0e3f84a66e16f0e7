/*
 * Attribute for fields only, carrying the SettingsDialog.TabType passed to its constructor in
 * TabType.
 */
namespace VulcanShared.Controls.Dialogs.Settings;

[AttributeUsage(AttributeTargets.Field)]
public class SettingsWidgetAttribute : Attribute
{
    public SettingsDialog.TabType TabType { get; }

    public SettingsWidgetAttribute(SettingsDialog.TabType tabType)
    {
        TabType = tabType;
    }
}
