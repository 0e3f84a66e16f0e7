using Microsoft.EntityFrameworkCore;
using WelreLio.Cloud.Core.Model;
using WelreLio.Core.Model;

namespace WelreLio.Cloud.Core.Data;

/// <summary>
/// One unit of work on the server tables (brains, access entries, invitations, tokens, external
/// identities, shared links, ...). Reads are not tracked: a changed entity is written only when it
/// is passed to Update, InsertAsync or Delete before SaveChangesAsync.
/// </summary>
public sealed class ServerDataConnection : IDisposable, IAsyncDisposable
{
    internal sealed class ServerDbContext : DbContext
    {
        readonly bool isSqlite;
        readonly Action<DbContextOptionsBuilder> configurationDelegate;

        public ServerDbContext(bool isSqlite, Action<DbContextOptionsBuilder> configurationDelegate)
        {
            this.isSqlite = isSqlite;
            this.configurationDelegate = configurationDelegate;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            configurationDelegate(optionsBuilder);
            optionsBuilder.UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            ServerBrain.BuildModel(isSqlite, modelBuilder);
            ServerBrainAccessEntry.BuildModel(isSqlite, modelBuilder);
            Invitation.BuildModel(isSqlite, modelBuilder);
            AuthenticationToken.BuildModel(isSqlite, modelBuilder);
            UserExternalIdentity.BuildModel(isSqlite, modelBuilder);
            SharedThoughtLink.BuildModel(isSqlite, modelBuilder);
            OAuth2Authorization.BuildModel(isSqlite, modelBuilder);
            ApiKey.BuildModel(isSqlite, modelBuilder);
            VerificationCode.BuildModel(isSqlite, modelBuilder);
            TeamBrainInvitation.BuildModel(isSqlite, modelBuilder);
            AuthenticationLogEntry.BuildModel(isSqlite, modelBuilder);
            GoogleCalendarAssociation.BuildModel(isSqlite, modelBuilder);
        }
    }

    readonly ServerDbContext ctx;
    readonly bool isSqlite;

    public ServerDataConnection(bool isSqlite, Action<DbContextOptionsBuilder> configurationDelegate)
    {
        this.isSqlite = isSqlite;
        ctx = new ServerDbContext(isSqlite, configurationDelegate);
    }

    /// <summary>
    /// Migrations run only for SQLite, as for SyncDataConnection.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (isSqlite)
            await ctx.Database.MigrateAsync();
    }

    public async Task<T?> GetAsync<T>(Guid id) where T : class
    {
        return await ctx.Set<T>().FindAsync(id);
    }

    public Task<List<T>> GetManyAsync<T>(IEnumerable<Guid> ids) where T : Model.EntityBase
    {
        List<Guid> idList = ids.ToList();
        return ctx.Set<T>().Where(e => idList.Contains(e.Id)).ToListAsync();
    }

    public async Task InsertAsync<T>(T entity) where T : class
    {
        await ctx.AddAsync(entity);
    }

    public void Update<T>(T entity) where T : class
    {
        ctx.Update(entity);
    }

    public void Delete<T>(T entity) where T : class
    {
        ctx.Remove(entity);
    }

    /// <summary>
    /// Removes the row with this key, if there is one, on the next save.
    /// </summary>
    public void Delete<T>(Guid id) where T : class
    {
        T? entity = ctx.Set<T>().Find(id);
        if (entity != null)
            ctx.Remove(entity);
    }

    public Task<int> SaveChangesAsync()
    {
        return ctx.SaveChangesAsync();
    }

    public async Task<BrainState> GetBrainStateAsync(Guid brainId)
    {
        ServerBrain? brain = await GetAsync<ServerBrain>(brainId);
        return brain?.BrainState ?? BrainState.Unknown;
    }

    public Task<List<ServerBrainAccessEntry>> GetBrainAccessEntriesForBrainAsync(Guid brainId)
    {
        return ctx.Set<ServerBrainAccessEntry>().Where(e => e.BrainId == brainId).ToListAsync();
    }

    public Task<List<ServerBrainAccessEntry>> GetBrainAccessEntriesForBrainsAsync(IEnumerable<Guid> brainIds)
    {
        List<Guid> idList = brainIds.ToList();
        return ctx.Set<ServerBrainAccessEntry>().Where(e => idList.Contains(e.BrainId)).ToListAsync();
    }

    public Task<List<ServerBrainAccessEntry>> GetBrainAccessEntriesForAccessorAsync(Guid accessorId)
    {
        return ctx.Set<ServerBrainAccessEntry>().Where(e => e.AccessorId == accessorId).ToListAsync();
    }

    public Task<List<ServerBrainAccessEntry>> GetBrainAccessEntriesForAccessorsAsync(IEnumerable<Guid> accessorIds)
    {
        List<Guid> idList = accessorIds.ToList();
        return ctx.Set<ServerBrainAccessEntry>().Where(e => idList.Contains(e.AccessorId)).ToListAsync();
    }

    public Task<ServerBrainAccessEntry?> GetBrainAccessEntryAsync(Guid brainId, Guid accessorId)
    {
        return ctx.Set<ServerBrainAccessEntry>().SingleOrDefaultAsync(e => e.BrainId == brainId && e.AccessorId == accessorId);
    }

    public Task<List<Invitation>> GetInvitationsByBrainIdAsync(Guid brainId)
    {
        return ctx.Set<Invitation>().Where(i => i.BrainId == brainId).ToListAsync();
    }

    /// <summary>
    /// Matches the address without regard to case.
    /// </summary>
    public Task<List<Invitation>> GetInvitationsByEmailAddressAsync(string emailAddress)
    {
        string lower = emailAddress.ToLower();
        return ctx.Set<Invitation>().Where(i => i.EmailAddress.ToLower() == lower).ToListAsync();
    }

    public Task<List<AuthenticationToken>> GetAuthenticationTokensByUserIdAsync(Guid userId)
    {
        return ctx.Set<AuthenticationToken>().Where(t => t.UserId == userId).ToListAsync();
    }

    public Task<List<ApiKey>> GetApiKeysByUserIdAsync(Guid userId)
    {
        return ctx.Set<ApiKey>().Where(k => k.UserId == userId).ToListAsync();
    }

    public Task<List<OAuth2Authorization>> GetOAuth2AuthorizationsAsync(Guid userId)
    {
        return ctx.Set<OAuth2Authorization>().Where(a => a.UserId == userId).ToListAsync();
    }

    public Task<GoogleCalendarAssociation?> GetGoogleCalendarAssociationAsync(Guid brainId, string calendarId)
    {
        return ctx.Set<GoogleCalendarAssociation>().FirstOrDefaultAsync(a => a.BrainId == brainId && a.CalendarId == calendarId);
    }

    public Task<UserExternalIdentity?> GetExternalIdentityAsync(string provider, string subject)
    {
        return ctx.Set<UserExternalIdentity>().SingleOrDefaultAsync(i => i.Provider == provider && i.Subject == subject);
    }

    public Task<List<UserExternalIdentity>> GetExternalIdentitiesByUserIdAsync(Guid userId)
    {
        return ctx.Set<UserExternalIdentity>().Where(i => i.UserId == userId).ToListAsync();
    }

    public Task<int> CountExternalIdentitiesByUserIdAsync(Guid userId)
    {
        return ctx.Set<UserExternalIdentity>().CountAsync(i => i.UserId == userId);
    }

    public Task<SharedThoughtLink?> GetSharedThoughtLinkAsync(string sanitizedUsername, string slug)
    {
        return ctx.Set<SharedThoughtLink>().SingleOrDefaultAsync(l => l.SanitizedUsername == sanitizedUsername && l.Slug == slug);
    }

    public Task<List<SharedThoughtLink>> GetSharedThoughtLinksByUserAsync(Guid userId)
    {
        return ctx.Set<SharedThoughtLink>().Where(l => l.UserId == userId).ToListAsync();
    }

    public Task<List<SharedThoughtLink>> GetSharedThoughtLinksByBrainAsync(Guid brainId)
    {
        return ctx.Set<SharedThoughtLink>().Where(l => l.BrainId == brainId).ToListAsync();
    }

    public Task<SharedThoughtLink?> GetSharedThoughtLinkByThoughtAsync(Guid brainId, Guid thoughtId)
    {
        return ctx.Set<SharedThoughtLink>().FirstOrDefaultAsync(l => l.BrainId == brainId && l.ThoughtId == thoughtId);
    }

    public Task<List<SharedThoughtLink>> GetSharedThoughtLinksByThoughtIdsAsync(Guid brainId, IEnumerable<Guid> thoughtIds)
    {
        List<Guid> idList = thoughtIds.ToList();
        return ctx.Set<SharedThoughtLink>().Where(l => l.BrainId == brainId && idList.Contains(l.ThoughtId)).ToListAsync();
    }

    public void Dispose()
    {
        ctx.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        return ctx.DisposeAsync();
    }
}
