/*
 * Handles the animator's expand-results callback by expanding the given thought through NavState
 * and re-rendering, and declares a value type that groups byte, item and timing counters with a
 * notification and its owning control.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using WelreLio.Client.ShadowPlex;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.Control;
using Venus;
using Venus.Model;

namespace VulcanShared.Controls;

public partial class PlexControl : VenusComponentBase, IAsyncDisposable
{
    private async Task PlexAnimator_OnExpandResults(Guid thtId)
    {
        await NavState.ExpandThoughtAsync(thtId);
        // InvokeAsync runs StateHasChanged on the component's dispatcher, because this callback
        // may arrive from outside it.
        await InvokeAsync(StateHasChanged);
    }

    private struct ProgressState
    {
        public long totalBytes;
        public long bytesProcessed;
        public int current;
        public int totalItems;
        public DateTime startTime;
        public double smoothedThroughput;
        public VenusNotification progressNotification;
        public PlexControl owner;
    }
}
