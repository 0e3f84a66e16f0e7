/*
 * Holds one tab's label, icon, styling flags and click and close callbacks, and links tabs into a
 * parent and child tree through AddSubTab.
 */
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Venus.Controls.AdvancedTabs;

public class TabInfo {
    /// <summary>
    /// Each new instance gets its own GUID string unless an Id is assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Label { get; set; }
    public string IconSource { get; set; }
    public string FAIcon { get; set; }
    public bool IsActive { get; set; }
    public EventCallback OnClickCallback { get; set; }
    public EventCallback OnCloseCallback { get; set; }

    public string ExtraClasses { get; set; }
    public bool? HideLabel { get; set; } = false;
    public bool HideCloseButton { get; set; }
    public bool FixedWidth { get; set; }
    public bool IsDraggable { get; set; } = true;
    public string HintText { get; set; }
    public string ImageHeightClass { get; set; } = "h-6";
    public object Data { get; set; }

    public List<TabInfo> SubTabs { get; set; } = new List<TabInfo>();
    public TabInfo ParentTab { get; set; }
    public bool IsSubTab { get; set; }

    /// <summary>
    /// False when SubTabs is null or empty.
    /// </summary>
    public bool HasActiveSubTab => SubTabs?.Any(st => st.IsActive) == true;

    /// <summary>
    /// Marks the child as a non-draggable sub-tab and points it back to this tab; adding the same
    /// tab twice lists it twice.
    /// </summary>
    public void AddSubTab(TabInfo subTab)
    {
        subTab.IsSubTab = true;
        subTab.IsDraggable = false;
        subTab.ParentTab = this;
        SubTabs.Add(subTab);
    }
}
