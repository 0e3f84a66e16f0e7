using Microsoft.AspNetCore.Components;

namespace Venus.Controls.Tabs;

public class TabInfo
{
    /// <summary>
    /// Custom ID for the tab, used when params are lost
    /// </summary>
    public string? CustomId { get; set; }

    /// <summary>
    ///  used as ID
    /// </summary>
    public string? Label { get; set; }

    public string? Icon { get; set; }

    public string? Badge { get; set; }
    /// <summary>
    /// Returns CustomId when it is non-empty, otherwise Label, so two tabs with equal labels
    /// collide unless one sets CustomId.
    /// </summary>
    public string Id {
        get {
            if (!string.IsNullOrEmpty(this.CustomId)) {
                return this.CustomId;
            }
            return this.Label;
        }
    }

    public RenderFragment? Content { get; set; }
}
