/*
 * Turns an AccessContext into folder paths for a brain's per-source file data on the client.
 * ResolveBrainDirectory roots paths at the user-settings directory, or at the configured brain
 * data directory when that setting is null. The user's meta brain maps to root/AccountKey, an
 * explicitly registered brain to its registered path, and any other brain to root/AccountKey/brain
 * key. The resolvers it creates run that lookup for each source id they map.
 */
using System.Collections.Concurrent;
using WelreLio.Core;
using WelreLio.Core.FileSystem;

namespace WelreLio.Client;

public sealed class ClientBrainFilePathResolverFactory : IBrainFilePathResolverFactory
{
    public static readonly string INBOX_ROOT_FOLDER_NAME = "BrainBox";
    public static readonly string OLD_INBOX_ROOT_FOLDER_NAME = "Inbox";

    /// <summary>
    /// Resolved from the dependency resolver on first use, not in the constructor.
    /// </summary>
    private readonly Lazy<IClientLogic> clientLogic;
    private readonly Lazy<CoreSettings> coreSettings;
    private readonly IDependencyResolver dependencyResolver;
    private readonly CoreConfiguration coreConfiguration;

    private readonly ConcurrentDictionary<Guid, string> specialBrainDirectoryPaths = new ConcurrentDictionary<Guid, string>();

    public ClientBrainFilePathResolverFactory(IDependencyResolver dependencyResolver, CoreConfiguration coreConfiguration)
    {
        this.dependencyResolver = dependencyResolver;
        this.coreConfiguration = coreConfiguration;

        this.clientLogic = new(() => dependencyResolver.Resolve<IClientLogic>());
        this.coreSettings = new(() => dependencyResolver.Resolve<CoreSettings>());
    }

    public void RegisterSpecialBrainDirectory(Guid brainId, string path)
    {
        this.specialBrainDirectoryPaths[brainId] = path;
    }

    public string ResolveBrainDirectory(AccessContext accessContext)
    {
        string userRootDirectory = this.coreSettings.Value.UserBrainDataDirectory ?? this.coreConfiguration.BrainDataDirectory;

        if (accessContext.IsUserMetaBrain)
        {
            // Written on every call for the meta brain, so a changed AccountKey or root replaces
            // the stored path, which the check below then returns.
            this.specialBrainDirectoryPaths[accessContext.BrainId] = Path.Combine(userRootDirectory, accessContext.AccountKey);
        }

        if (this.specialBrainDirectoryPaths.ContainsKey(accessContext.BrainId))
        {
            return specialBrainDirectoryPaths[accessContext.BrainId];
        }

        // Blocks the calling thread until the asynchronous key lookup finishes; a null or empty
        // key falls through to the exception.
        string? brainKey = this.clientLogic.Value.TryGetBrainKeyAsync(accessContext.UserId, accessContext.BrainId).GetAwaiter().GetResult();
        if (!string.IsNullOrEmpty(brainKey))
        {
            return Path.Combine(userRootDirectory, accessContext.AccountKey, brainKey);
        }

        throw new Exception($"Failed to resolve Brain directory - failed to find key for Brain {accessContext.BrainId} and User {accessContext.UserId}");
    }

    public BrainFilePathResolver CreateWithAccessContext(AccessContext accessContext)
    {
        return new BrainFilePathResolver((Guid sourceId) =>
        {
            // Resolved each time a source path is requested, so a brain without a key throws at
            // that point, not when the resolver is created.
            string? brainDirectory = ResolveBrainDirectory(accessContext);
            if (accessContext.IsUserMetaBrain)
            {
                // A meta brain serves only two sources: its inbox thought and welrelio itself,
                // whose data lives under the inbox folder; any other id throws.
                if (sourceId == UserMetaBrainHelper.GetInboxThoughtId(accessContext.UserId))
                {
                    return Path.Combine(brainDirectory, INBOX_ROOT_FOLDER_NAME);
                }
                if (sourceId == UserMetaBrainHelper.GetBrainId(accessContext.UserId))
                {
                    return Path.Combine(brainDirectory, INBOX_ROOT_FOLDER_NAME, ".data");
                }
                throw new Exception("Unexpected SourceId");
            }
            // Guid.ToString() gives the 36-character hyphenated lowercase form, so each source
            // gets its own folder under the brain directory.
            return Path.Combine(brainDirectory, sourceId.ToString());
        });
    }

    public BrainFilePathResolver CreateWithBaseDirectory(string baseDirectory)
    {
        // No key lookup or meta-brain handling here: every source maps to baseDirectory/source id.
        return new BrainFilePathResolver((Guid sourceId) => Path.Combine(baseDirectory, sourceId.ToString()));
    }
}
