/*
 * Holds the outcome of a JSON import: IDs of thoughts whose attachments changed, and a display
 * modification time per thought ID. The constructor stores the given collections themselves, not
 * copies.
 */
using System;
using System.Collections.Generic;

namespace WelreLio.Core.DataExchange;

public sealed class JsonImportResult
{
    public List<Guid> ThoughtIdsWithAttachmentChanges { get; }

    public Dictionary<Guid, DateTime> ThoughtDisplayModificationDateTimes { get; }

    public JsonImportResult(List<Guid> thoughtIdsWithAttachmentChanges, Dictionary<Guid, DateTime> thoughtDisplayModificationDateTimes)
    {
        ThoughtIdsWithAttachmentChanges = thoughtIdsWithAttachmentChanges;
        ThoughtDisplayModificationDateTimes = thoughtDisplayModificationDateTimes;
    }
}
