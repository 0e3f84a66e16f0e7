using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VulcanShared.Middleware;

/// <summary>
/// Settings for middleware that forwards requests for some brains to another host instead of the
/// cloud.
/// </summary>
public interface IBrainRedirectMiddlewareConfig
{
    /// <summary>
    /// Target host without a leading forward slash (/)
    /// </summary>
    string TargetHost { get; set; }

    /// <summary>
    /// Any brain Ids we should redirect (i.e. not the brains that should be served by the cloud)
    /// </summary>
    HashSet<Guid> BrainIdsToRedirect { get; set; }

    /// <summary>
    /// Expected to check welrelio id against BrainIdsToRedirect.
    /// </summary>
    bool ShouldRedirect(Guid brainId);
}
