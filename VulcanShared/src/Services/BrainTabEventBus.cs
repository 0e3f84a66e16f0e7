/*
 * Relays brain-tab update requests and tab-mode changes to subscribers, keeping the latest mode
 * readable through IsSingleTabMode.
 */
using System;

namespace VulcanShared.Services
{
    public class BrainTabEventBus
    {
        public event EventHandler UpdateBrainTabsRequested;
        public event EventHandler<bool> OnTabModeChanged;

        public bool IsSingleTabMode { get; private set; } = false;

        public void RequestUpdateBrainTabs()
        {
            UpdateBrainTabsRequested?.Invoke(this, EventArgs.Empty);
        }

        public void TabModeChanged(bool isSingleTabMode)
        {
            // Set before raising the event so handlers that read IsSingleTabMode see the new mode.
            IsSingleTabMode = isSingleTabMode;
            OnTabModeChanged?.Invoke(this, isSingleTabMode);
        }
    }
}
