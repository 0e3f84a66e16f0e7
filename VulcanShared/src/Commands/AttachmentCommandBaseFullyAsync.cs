/*
 * Base for asynchronous attachment commands. Its properties read the selection from the
 * interaction manager at each access rather than storing it, so derived commands see whatever
 * attachment and ids are selected when they are evaluated; none of them may be placed on the
 * toolbar.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Venus;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using VulcanShared.Control;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public abstract class AttachmentCommandBaseFullyAsync : VulcanCommandBaseFullyAsync
{
    protected AttachmentCapabilities AttachmentCapabilities;
    
    public override bool IsAllowedOnToolbar => false;

    protected Attachment? Attachment => InteractionManager.Attachment;

    protected HashSet<Guid> AttachmentIds => InteractionManager.AttachmentIds;

    /// <summary>
    /// True only for two or more selected ids; an empty or single selection gives false.
    /// </summary>
    protected bool IsMultipleAttachments => AttachmentIds.Count > 1;
    
    /// <summary>
    /// BrainContext is dereferenced only after IsBrainContextAvailable passes, through the
    /// short-circuit &amp;&amp;.
    /// </summary>
    protected bool IsBrainBoxItem => IsBrainContextAvailable && BrainContext!.IsUserMetaBrain;

    public AttachmentCommandBaseFullyAsync(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
        // Resolved once per command instance; GetRequiredService throws if AttachmentCapabilities
        // is not registered.
        AttachmentCapabilities = interactionManager.ServiceProvider.GetRequiredService<AttachmentCapabilities>();
    }
}
