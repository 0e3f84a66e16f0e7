/*
 * Contract to announce overlays showing or hiding by string id, and to relay toolbar overlay
 * clicks.
 */
using System;

namespace VulcanShared.Services
{
    public interface ICrossCircuitOverlayService
    {
        event EventHandler<string> OnToolbarOverlayClicked;
        void NotifyOverlayShowing(string overlayId, bool isDismissible);
        void NotifyOverlayHiding(string overlayId);
    }
}
