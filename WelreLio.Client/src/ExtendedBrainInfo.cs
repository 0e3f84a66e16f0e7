/*
 * Wraps a BrainInfo with client-side state: owning user, connector, access context, path resolver,
 * sync status, availability, cached thumbnail path, brain user and database state. Id, name, home
 * thought, thumbnail date and visibility read from the wrapped BrainInfo, and their setters change
 * that same object. CreatePlaceholder builds entries that have no connector and no path resolver
 * and that are flagged as placeholders.
 */
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Client.Connectors;

namespace WelreLio.Client;

public class ExtendedBrainInfo
{
    private BrainInfo brainInfo;
    
    public Guid Id => brainInfo.Id;

    public string Name
    {
        // Shows the fixed name "BrainBox" while the access context is the user meta brain. The
        // setter still writes the underlying name either way.
        get => AccessContext.IsUserMetaBrain ? "BrainBox" : brainInfo.Name;
        set => brainInfo.Name = value;
    }

    public Guid HomeThoughtId
    {
        get => brainInfo.HomeThoughtId;
        set => brainInfo.HomeThoughtId = value;
    }

    public DateTime ThumbnailDate => brainInfo.ThumbnailDate;
    
    public BrainVisibility BrainVisibility => brainInfo.BrainVisibility;
    
    public BrainStatus BrainStatus { get; set; }
    
    public Guid UserId { get; private set; }

    public BrainLogicConnector BrainLogicConnector { get; private set; }
    
    public AccessContext AccessContext { get; private set; }
    
    public BrainFilePathResolver BrainFilePathResolver { get; private set; }
    
    public void MakeAccessContextReadOnly()
    {
        // Replaces the access context with a copy that keeps every field except the access type,
        // which becomes Reader.
        AccessContext = new AccessContext(AccessContext.UserId, AccessContext.AccountKey, AccessContext.BrainId, AccessContext.BrainKey, AccessType.Reader, AccessContext.AllowPro);
    }

    /// <summary>
    /// A real entry with no connector counts as remote only. Placeholders also lack a connector, so
    /// they are excluded here.
    /// </summary>
    public bool IsRemoteOnly => !IsPlaceholder && BrainLogicConnector == null;
    
    public SyncJobType PredictedSyncJobType
    {
        get
        {
            // Local maps to upload, Remote to download and Synced to delta. Any other status
            // throws.
            switch (BrainStatus)
            {
                case BrainStatus.Local:
                    return SyncJobType.ClientUpload;
                case BrainStatus.Remote:
                    return SyncJobType.ClientDownload;
                
                case BrainStatus.Synced:
                    return SyncJobType.Delta;
                
                default:
                    throw new Exception("Unexpected BrainStatus");
            }
        }
    }

    public bool IsAvailable { get; }
    
    public BrainDatabaseState BrainDatabaseState { get; }
    
    public string CachedThumbnailPath { get; }
    
    public BrainUser BrainUser { get; }
    
    public bool IsPlaceholder { get; private set; }

    public void UpdateFromSettings(BrainSettings brainSettings)
    {
        brainInfo.UpdateFromSettings(brainSettings);
    }
    
    public void UpdateBrainVisibility(BrainVisibility brainVisibility)
    {
        this.brainInfo.BrainVisibility = brainVisibility;
    }

    public ExtendedBrainInfo(BrainInfo brainInfo, Guid userId, BrainLogicConnector brainLogicConnector, AccessContext accessContext, BrainFilePathResolver brainFilePathResolver, BrainStatus brainStatus, bool isAvailable, string cachedThumbnailPath, BrainUser brainUser, BrainDatabaseState brainDatabaseState = BrainDatabaseState.Valid)
    {
        this.brainInfo = brainInfo;
        UserId = userId;
        BrainLogicConnector = brainLogicConnector;
        AccessContext = accessContext;
        BrainFilePathResolver = brainFilePathResolver;
        BrainStatus = brainStatus;
        IsAvailable = isAvailable;
        CachedThumbnailPath = cachedThumbnailPath;
        BrainUser = brainUser;
        BrainDatabaseState = brainDatabaseState;
    }

    public static ExtendedBrainInfo CreatePlaceholder(Guid brainId, string name, Guid userId, AccessType accessType)
    {
        var brainInfo = new BrainInfo();
        brainInfo.Id = brainId;
        brainInfo.Name = name;

        var accessContext = new AccessContext(userId, "", brainId, "", accessType, false);
        
        // A placeholder has empty account and brain keys, no connector, no path resolver, Local
        // status, IsAvailable false, an empty thumbnail path and no brain user.
        var anExtendedBrainInfo = new ExtendedBrainInfo(brainInfo, userId , null, accessContext, null, BrainStatus.Local, false, "", null);
        // Set after construction because the constructor takes no such argument and the setter is
        // private.
        anExtendedBrainInfo.IsPlaceholder = true;
        
        return anExtendedBrainInfo;
    }
}
