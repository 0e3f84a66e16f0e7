/*
 * Builds Blazor render fragments for three sync-related components: a brain sync status widget,
 * the sync toolbar buttons and a sync button. The brain info and flags are passed in as component
 * parameters. Each method returns a delegate, so nothing renders until the caller places the
 * fragment in a render tree.
 */
using Microsoft.AspNetCore.Components;
using WelreLio.Client;
using Deku.Services.Controls;
using VulcanShared.Services;

namespace Deku.Services;

public class DekuWidgetProvider : IDekuWidgetProvider
{
    public RenderFragment GetBrainSyncWidget(ExtendedBrainInfo brain, bool showSyncNowButton = false)
    {
        // The local copy is what the lambda captures, so each fragment renders welrelio passed to
        // this call.
        var brainInfo = brain;
        return builder =>
        {
            builder.OpenComponent<BrainSyncStatusWidget>(0);
            builder.AddAttribute(1, "Brain", brainInfo);
            builder.AddAttribute(2, "ShowSyncNowButton", showSyncNowButton);
            builder.CloseComponent();
        };
    }

    public RenderFragment GetSyncToolbarButtons()
    {
        return builder =>
        {
            builder.OpenComponent<SyncToolbarButtons>(0);
            builder.CloseComponent();
        };
    }

    public RenderFragment GetSyncButton(ExtendedBrainInfo brain, bool showLabel = false)
    {
        var brainInfo = brain;
        return builder =>
        {
            builder.OpenComponent<SyncButton>(0);
            builder.AddAttribute(1, "BrainInfo", brainInfo);
            // Without showLabel these four parameters are not set at all, so the component keeps
            // its own defaults. The fixed sequence numbers 2 to 5 let Blazor diff both shapes from
            // this one call site.
            if (showLabel)
            {
                builder.AddAttribute(2, "ShowLabel", true);
                builder.AddAttribute(3, "HideLabelAtSize", "");
                builder.AddAttribute(4, "ShowOutline", true);
                builder.AddAttribute(5, "PromptForUploadAndDownlod", false);
            }
            builder.CloseComponent();
        };
    }
}
