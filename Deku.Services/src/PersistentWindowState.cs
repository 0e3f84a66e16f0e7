/*
 * Window position, size, flags and the tab states saved with the window. Every property is written
 * under an explicit JSON name for Newtonsoft.Json. The constructor starts with an empty tab list
 * and IsActive set to false.
 */
using Newtonsoft.Json;

namespace Deku.Services;

public class PersistentWindowState
{
    [JsonProperty("X")]
    public int X { get; set; }
    
    [JsonProperty("Y")]
    public int Y { get; set; }

    [JsonProperty("Width")]
    public int Width { get; set; }

    [JsonProperty("Height")]
    public int Height { get; set; }

    [JsonProperty("IsMaximized")]
    public bool IsMaximized { get; set; }

    [JsonProperty("TabStates")]
    public virtual List<PersistentTabState> TabStates { get; set; }

    [JsonProperty("SelectedTabIndex")]
    public int SelectedTabIndex { get; set; }

    [JsonProperty("IsActive")]
    public bool IsActive { get; set; }

    [JsonProperty("IsAlwaysOnTop")]
    public bool IsAlwaysOnTop { get; set; }

    public PersistentWindowState()
    {
        TabStates = [];
        IsActive = false;
    }
}
