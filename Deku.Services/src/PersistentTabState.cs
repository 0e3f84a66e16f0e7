using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using WelreLio.Client;
using WelreLio.Graphics;

namespace Deku.Services;

/// <summary>
/// Persistent tab state that gets serialized to VulcanSettings. 
/// 
/// If you add fields here that you want to persist across restarts, add them to: - CopyFromTabState() - to capture from live state before save - ApplyToTabState() - to restore to live state after load 
/// 
/// Follow the pattern on existing fields like BrainId and TabColorInt.
/// </summary>
public class PersistentTabState
{
    /// <summary>
    /// Public names are kept unrenamed because they are the serialized keys.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public Guid UserId { get; set; }

    [Obfuscation(Exclude = true)]
    public bool IsBrainsListPageTab { get; set; }

    [Obfuscation(Exclude = true)]
    public bool IsInboxTab { get; set; }

    [Obfuscation(Exclude = true)]
    public Guid BrainId { get; set; }

    [Obfuscation(Exclude = true)]
    public Guid ActiveThoughtId { get; set; }

    // Store as int (ARGB) since Color isn't serializable
    [Obfuscation(Exclude = true)]
    public int? TabColorInt { get; set; }

    /// <summary>
    /// Computed view of TabColorInt; excluded from data-contract serialization so the color is
    /// stored only once.
    /// </summary>
    [IgnoreDataMember]
    public Color? TabColor
    {
        get => TabColorInt.HasValue ? Color.FromArgb(TabColorInt.Value) : null;
        set
        {
            if (value.HasValue)
            {
                TabColorInt = value.Value.ToArgb();
            }
            else
            {
                TabColorInt = null;
            }
        }
    }

    [Obfuscation(Exclude = true)]
    public List<WelreLio.Core.Model.BrainSetting> BrainSettingsOverrides { get; set; }

    [Obfuscation(Exclude = true)]
    public bool IsPhoneContentView { get; set; }

    [Obfuscation(Exclude = true)]
    public bool ShowForgottenThoughts { get; set; }

    [Obfuscation(Exclude = true)]
    public bool ShouldHidePrivateThoughts { get; set; }

    [Obfuscation(Exclude = true)]
    public double NotesEditorTextZoomRatio { get; set; }

    [Obfuscation(Exclude = true)]
    public bool TimelinePanelIsOpen { get; set; }

    [Obfuscation(Exclude = true)]
    public List<Guid> SelectedThoughtIds { get; set; }

    [Obfuscation(Exclude = true)]
    public int? ExpandedThoughtsSlotId { get; set; }

    public PersistentTabState()
    {
        // New tabs default to the brains list page until a brain is set.
        IsBrainsListPageTab = true;
    }

    public void CopyFromTabState(TabState tabState)
    {
        // Copy current state from the running tab
        ActiveThoughtId = tabState.ActiveThoughtId;

        // Lists are shared by reference, not copied, so later changes to the live tab show up here
        // until the next copy.
        BrainSettingsOverrides = tabState.TabBrainSettingsOverrides;

        SelectedThoughtIds = tabState.SelectedThoughtIds;
        ExpandedThoughtsSlotId = tabState.ExpandedThoughtsSlotId;
    }

    public void ApplyToTabState(TabState tabState)
    {
        // Apply loaded values to the running tab
        tabState.ActiveThoughtId = ActiveThoughtId;

        if (BrainSettingsOverrides != null)
        {
            tabState.TabBrainSettingsOverrides = BrainSettingsOverrides;
        }

        // An empty or null saved list leaves the live selection alone, as does a null overrides
        // list or slot id, so absent data never clears live state.
        if (SelectedThoughtIds != null && SelectedThoughtIds.Count > 0)
        {
            tabState.SelectedThoughtIds = SelectedThoughtIds;
        }

        if (ExpandedThoughtsSlotId.HasValue)
        {
            tabState.ExpandedThoughtsSlotId = ExpandedThoughtsSlotId;
        }
    }
}
