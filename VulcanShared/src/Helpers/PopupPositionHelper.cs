/*
 * Computes a screen point at which to place a popup for a thought, and returns X, Y and whether
 * that point is the thought's own position. Each method tries sources in a fixed order. Any
 * exception from one source is swallowed and the next source is tried. The last resort is the
 * middle of the session's Width and Height.
 */
using System.Runtime.InteropServices;

namespace VulcanShared.Helpers;

public static class PopupPositionHelper
{
    public static async Task<(double X, double Y, bool IsExact)> GetThoughtScreenCenterAsync(IInteractionContext interactionContext, Venus.VenusSession venusSession, Guid thoughtId, Venus.VenusJS? venusJS = null)
    {
        // The plex control is asked only when navigation is the Plex type and the content view
        // mode isn't Content; a null BrainSettings still passes this test.
        if (interactionContext?.PlexControl != null && interactionContext.NavigationType == WelreLio.Core.Model.NavigationType.Plex && interactionContext.BrainSettings?.ContentViewMode != WelreLio.Core.Model.ContentViewMode.Content)
        {
            try
            {
                var screenPos = await interactionContext.PlexControl.GetThoughtScreenCenterAsync(thoughtId);
                if (screenPos != null)
                {
                    // Only this branch reports IsExact as true.
                    return (screenPos.x, screenPos.y, true);
                }
            }
            catch
            {
                // Fall through to other methods
            }
        }

        // Needs both a JS bridge and ShowNav being true; an array of any length other than two is
        // ignored.
        if (venusJS != null && interactionContext?.ShowNav == true)
        {
            try
            {
                var center = await venusJS.DomUtilsInvokeAsync<double[]>("getElementCenterById", "plexContainer");
                if (center != null && center.Length == 2)
                {
                    return (center[0], center[1], false);
                }
            }
            catch
            {
                // Fall through to default
            }
        }

        // For example, a 1280 by 720 session gives (640, 360, false).
        return (venusSession.Width / 2d, venusSession.Height / 2d, false);
    }

    /// <summary>
    /// Uses the same plex-control test as above but for the thought's icon, with no page-element
    /// step, so it falls straight to the session center.
    /// </summary>
    public static async Task<(double X, double Y, bool IsExact)> GetThoughtIconScreenCenterAsync(IInteractionContext interactionContext, Venus.VenusSession venusSession, Guid thoughtId)
    {
        if (interactionContext?.PlexControl != null && interactionContext.NavigationType == WelreLio.Core.Model.NavigationType.Plex && interactionContext.BrainSettings?.ContentViewMode != WelreLio.Core.Model.ContentViewMode.Content)
        {
            try
            {
                var screenPos = await interactionContext.PlexControl.GetThoughtIconScreenCenterAsync(thoughtId);
                if (screenPos != null)
                {
                    return (screenPos.x, screenPos.y, true);
                }
            }
            catch
            {
                // Fall through to other methods
            }
        }

        return (venusSession.Width / 2d, venusSession.Height / 2d, false);
    }
}
