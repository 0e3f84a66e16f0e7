// Part of the cloud server stand-in (see Program.cs): one SQLite file holding the project's server
// tables (brains and their access entries, authentication tokens, verification codes, sync jobs,
// ...) as the WelreLio.Cloud.Core entities map them, and the users and groups as the
// WelreLio.Cloud.UserManagement.Vulcan and WelreLio.Cloud.Core entities map them.
using Microsoft.EntityFrameworkCore;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Data;
using WelreLio.Cloud.Core.Model;
using WelreLio.Cloud.Core.UserManagement;
using WelreLio.Cloud.UserManagement.Vulcan;

namespace WelreLio.CloudServer;

public sealed class CloudServerDatabase : IServerDataConnectionManager
{
    private readonly string _connectionString;

    public CloudServerDatabase(CloudConfiguration cloudConfiguration)
    {
        _connectionString = "Data Source=" + Path.Combine(cloudConfiguration.BaseDataDirectory, "CloudServer.db");
    }

    /// <summary>The server tables through the project's own connection (WelreLio.Cloud.Core's ServerDataConnection).</summary>
    public ServerDataConnection GetConnection([System.Runtime.CompilerServices.CallerMemberName] string callerName = "")
    {
        return new ServerDataConnection(true, Configure);
    }

    public SyncDataConnection GetSyncConnection()
    {
        return new SyncDataConnection(true, Configure);
    }

    /// <summary>The users and groups; a new context each call, which the caller disposes.</summary>
    public UsersContext GetUsersContext() => new(Configure);

    /// <summary>Creates every table when the file has none yet.</summary>
    public async Task EnsureCreatedAsync()
    {
        await using var schema = new SchemaContext(Configure);
        await schema.Database.EnsureCreatedAsync();
    }

    private void Configure(DbContextOptionsBuilder optionsBuilder) => optionsBuilder.UseSqlite(_connectionString);

    public class UsersContext(Action<DbContextOptionsBuilder> configure) : DbContext
    {
        public DbSet<VulcanUser> Users { get; set; }
        public DbSet<UserGroup> Groups { get; set; }
        public DbSet<UserGroupMembership> GroupMemberships { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) => configure(optionsBuilder);

        /// <summary>The user's texts (notes, two-factor secret, starting group, ...) may be unset.</summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(e => e.GetProperties()).Where(p => p.ClrType == typeof(string)))
                property.IsNullable = true;
        }
    }

    /// <summary>All tables in one model, as ServerDataConnection and SyncDataConnection build theirs.</summary>
    private sealed class SchemaContext(Action<DbContextOptionsBuilder> configure) : UsersContext(configure)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            ServerBrain.BuildModel(true, modelBuilder);
            ServerBrainAccessEntry.BuildModel(true, modelBuilder);
            Invitation.BuildModel(true, modelBuilder);
            AuthenticationToken.BuildModel(true, modelBuilder);
            UserExternalIdentity.BuildModel(true, modelBuilder);
            SharedThoughtLink.BuildModel(true, modelBuilder);
            OAuth2Authorization.BuildModel(true, modelBuilder);
            ApiKey.BuildModel(true, modelBuilder);
            VerificationCode.BuildModel(true, modelBuilder);
            TeamBrainInvitation.BuildModel(true, modelBuilder);
            AuthenticationLogEntry.BuildModel(true, modelBuilder);
            GoogleCalendarAssociation.BuildModel(true, modelBuilder);
            ServerSyncJob.BuildModel(true, modelBuilder);
            TaskWorker.BuildModel(true, modelBuilder);
            WorkerProcess.BuildModel(true, modelBuilder);
        }
    }
}
