using Microsoft.EntityFrameworkCore;
using WelreLio.Core.Model;

namespace WelreLio.Core.Data;

/// <summary>
/// Queries behind the reports and the recent-thoughts lists.
/// </summary>
public sealed partial class BrainDataConnection
{
    private IQueryable<Thought> NormalThoughts(bool includeForgotten = true, bool hidePrivate = false)
    {
        var query = ctx.Set<Thought>().Where(t => t.Kind == ThoughtKind.Normal);
        if (!includeForgotten)
            query = query.Where(t => t.ForgottenDateTime == null);
        if (hidePrivate)
            query = query.Where(t => t.ACType != (int)ACType.Private);
        return query;
    }

    public async Task<HashSet<Guid>> GetForgottenThoughtsAsync() =>
        (await ctx.Set<Thought>().Where(t => t.ForgottenDateTime != null).Select(t => t.Id).ToListAsync()).ToHashSet();

    public Task<List<Guid>> GetMostRecentlyModifiedThoughtIdsAsync(int count, bool hidePrivate) =>
        NormalThoughts(false, hidePrivate).OrderByDescending(t => t.ModificationDateTime).Take(count).Select(t => t.Id).ToListAsync();

    public Task<List<(Guid ThtId, DateTime Time)>> GetMostRecentlyModifiedThoughtIdsFromLogAsync(int count, bool includeForgotten, bool hidePrivate) =>
        GetMostRecentlyModifiedThoughtIdsFromLogAsync(count, null, null, includeForgotten, hidePrivate);

    /// <summary>
    /// Thoughts by their latest entry in the modification log, newest first, optionally within a
    /// time span.
    /// </summary>
    public async Task<List<(Guid ThtId, DateTime Time)>> GetMostRecentlyModifiedThoughtIdsFromLogAsync(int count, DateTime? newerThan, DateTime? olderThan,
        bool includeForgotten, bool hidePrivate)
    {
        var logs = ctx.Set<ModificationLog>().Where(l => l.SourceType == EntityType.Thought);
        if (newerThan != null)
            logs = logs.Where(l => l.ModificationDateTime > newerThan.Value);
        if (olderThan != null)
            logs = logs.Where(l => l.ModificationDateTime < olderThan.Value);
        var thoughts = NormalThoughts(includeForgotten, hidePrivate).Select(t => t.Id);
        var latest = await logs.Where(l => thoughts.Contains(l.SourceId))
            .GroupBy(l => l.SourceId)
            .Select(g => new { Id = g.Key, Time = g.Max(l => l.ModificationDateTime) })
            .OrderByDescending(x => x.Time).Take(count).ToListAsync();
        return latest.Select(x => (x.Id, x.Time)).ToList();
    }

    public async Task<List<(Guid ThtId, DateTime Time)>> GetMostRecentlyCreatedThoughtIdsAsync(int count, bool includeForgotten, bool hidePrivate) =>
        (await NormalThoughts(includeForgotten, hidePrivate).OrderByDescending(t => t.CreationDateTime).Take(count)
            .Select(t => new { t.Id, t.CreationDateTime }).ToListAsync()).Select(x => (x.Id, x.CreationDateTime)).ToList();

    public async Task<List<(Guid ThtId, DateTime Time)>> GetMostRecentlyAccessedThoughtIdsAsync(int count, bool includeForgotten, bool hidePrivate) =>
        (await NormalThoughts(includeForgotten, hidePrivate).Where(t => t.ActivationDateTime != null).OrderByDescending(t => t.ActivationDateTime).Take(count)
            .Select(t => new { t.Id, t.ActivationDateTime }).ToListAsync()).Select(x => (x.Id, x.ActivationDateTime!.Value)).ToList();

    /// <summary>
    /// Thoughts with an attachment of the kind, whose name or location contains the text (when
    /// given) and whose size is at least <paramref name="minLength"/>.
    /// </summary>
    public async Task<HashSet<Guid>> GetThoughtsByAttachmentsAsync(AttachmentFilterType filter, string query, int minLength)
    {
        var types = filter switch
        {
            AttachmentFilterType.Internal => new[] { AttachmentType.InternalFile },
            AttachmentFilterType.External => [AttachmentType.ExternalFile],
            AttachmentFilterType.ExternalUrl => [AttachmentType.ExternalUrl],
            AttachmentFilterType.Notes => [AttachmentType.NotesV9, AttachmentType.InternalFile],
            AttachmentFilterType.InternalFolder => [AttachmentType.InternalDirectory],
            AttachmentFilterType.ExternalFolder => [AttachmentType.ExternalDirectory],
            _ => Enum.GetValues<AttachmentType>(),
        };
        var attachments = await ctx.Set<Attachment>()
            .Where(a => a.SourceType == Attachment.EntityType.Thought && types.Contains(a.Type) && a.DataLength >= minLength)
            .ToListAsync();
        return attachments
            .Where(a => filter != AttachmentFilterType.Notes || a.IsNote)
            .Where(a => string.IsNullOrEmpty(query) || (a.Name ?? "").Contains(query, StringComparison.OrdinalIgnoreCase)
                        || (a.Location ?? "").Contains(query, StringComparison.OrdinalIgnoreCase))
            .Select(a => a.SourceId).ToHashSet();
    }

    private Task<List<Link>> NormalLinksAsync() =>
        ctx.Set<Link>().Where(l => l.Meaning == LinkMeaning.Normal || l.Meaning == LinkMeaning.Undefined).ToListAsync();

    /// <summary>
    /// Normal thoughts that no link makes a child of another thought.
    /// </summary>
    public async Task<HashSet<Guid>> GetParentlessThoughtsAsync()
    {
        var children = (await NormalLinksAsync())
            .SelectMany(l => l.Relation == LinkRelation.Child ? [l.ThoughtIdB] : l.Relation == LinkRelation.Parent ? new[] { l.ThoughtIdA } : [])
            .ToHashSet();
        var ids = await NormalThoughts(false).Select(t => t.Id).ToListAsync();
        return ids.Where(id => !children.Contains(id)).ToHashSet();
    }

    /// <summary>
    /// Normal thoughts without any link, optionally limited to those created or modified in the span.
    /// </summary>
    public async Task<HashSet<Guid>> GetOrphanThoughtsAsync(DateTime startTime, DateTime endTime, ReportTimeFilterType timeFilterType)
    {
        var linked = (await NormalLinksAsync()).SelectMany(l => new[] { l.ThoughtIdA, l.ThoughtIdB }).ToHashSet();
        var query = NormalThoughts(false);
        if (timeFilterType == ReportTimeFilterType.Created)
            query = query.Where(t => t.CreationDateTime >= startTime && t.CreationDateTime <= endTime);
        else if (timeFilterType == ReportTimeFilterType.Modified)
            query = query.Where(t => t.ModificationDateTime >= startTime && t.ModificationDateTime <= endTime);
        var ids = await query.Select(t => t.Id).ToListAsync();
        return ids.Where(id => !linked.Contains(id)).ToHashSet();
    }

    /// <summary>
    /// Normal thoughts whose name (ignoring case) another normal thought also has.
    /// </summary>
    public async Task<HashSet<Guid>> GetDuplicateNameThoughtsAsync()
    {
        var thoughts = await NormalThoughts(false).Select(t => new { t.Id, t.Name }).ToListAsync();
        return thoughts.GroupBy(t => (t.Name ?? "").Trim().ToLowerInvariant()).Where(g => g.Count() > 1)
            .SelectMany(g => g.Select(t => t.Id)).ToHashSet();
    }
}
