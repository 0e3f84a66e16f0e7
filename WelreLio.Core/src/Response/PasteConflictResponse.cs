using System;
using System.Collections.Generic;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;

namespace WelreLio.Core.Response;

/// <summary>
/// Not a Response subclass: it holds chosen paste conflict resolutions, keyed by Guid, separately
/// for thoughts and for links. Both maps start empty, so callers can add entries without null
/// checks.
/// </summary>
public class PasteConflictResponse
{
    public Dictionary<Guid, PasteConflictResolution> ThoughtConflictResolutions { get; set; }

    public Dictionary<Guid, PasteConflictResolution> LinkConflictResolutions { get; set; }

    public PasteConflictResponse()
    {
        ThoughtConflictResolutions = new Dictionary<Guid, PasteConflictResolution>();
        LinkConflictResolutions = new Dictionary<Guid, PasteConflictResolution>();
    }
}
