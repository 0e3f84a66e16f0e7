using Microsoft.AspNetCore.Components;
using WelreLio.Client;

namespace VulcanShared.Services;

/// <summary>
/// Interface for providing deku (brain sync) widgets.
/// </summary>
public interface IDekuWidgetProvider
{
    /// <summary>
    /// Get a sync widget for a brain (full widget with status text).
    /// </summary>
    /// <param name="brain">Welrelio to sync</param>
    /// <param name="showSyncNowButton">Whether to show a "Sync Now" button</param>
    RenderFragment GetBrainSyncWidget(ExtendedBrainInfo brain, bool showSyncNowButton = false);
    
    /// <summary>
    /// Get sync buttons for the deku toolbar.
    /// </summary>
    RenderFragment GetSyncToolbarButtons();
    
    /// <summary>
    /// Get a sync button for a brain (compact button style).
    /// </summary>
    /// <param name="brain">Welrelio to create a sync button for</param>
    /// <param name="showLabel">Whether to show a text label on the button (default false for icon-only)</param>
    RenderFragment GetSyncButton(ExtendedBrainInfo brain, bool showLabel = false);
}
