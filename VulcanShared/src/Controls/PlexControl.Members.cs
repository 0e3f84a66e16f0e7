using WelreLio.Core;
using Venus.Model;

namespace VulcanShared.Controls;

public partial class PlexControl
{
    /// <summary>
    /// Shows drop progress on the notification: the bar by bytes when sizes are known, else by item
    /// count, and "current of total" with an ETA smoothed across calls through startTime and
    /// smoothedThroughput.
    /// </summary>
    private void UpdateProgressNotificationWithThroughput(VenusNotification notification, int current, int totalItems,
        long bytesProcessed, long totalBytes, ref DateTime startTime, ref double smoothedThroughput)
    {
        var progress = totalBytes > 0 ? bytesProcessed * 100.0 / totalBytes : current * 100.0 / Math.Max(1, totalItems);
        var eta = totalBytes > 0 ? ProgressTrackingHelper.CalculateEta(startTime, bytesProcessed, totalBytes, ref smoothedThroughput) : null;
        notification.Description = ProgressTrackingHelper.FormatProgress(current, totalItems, eta);
        UpdateProgressBar(notification, progress);
        ClientInfo.UpdateNotifications();
    }

    /// <summary>Whether the thought is among the thoughts the current layout shows.</summary>
    private bool IsNodeVisible(Guid thoughtId) => NavState.VisibleThoughts.Any(t => t.Id == thoughtId);

    /// <summary>Whether the link is among the links the current layout draws.</summary>
    private bool IsLinkVisible(Guid linkId) => ShadowPlexLayout?.Links.Any(l => l.Id == linkId) == true;
}
