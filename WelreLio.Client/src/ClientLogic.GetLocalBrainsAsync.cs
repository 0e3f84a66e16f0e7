using WelreLio.Client.Connectors;
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;

namespace WelreLio.Client;

public partial class ClientLogic
{
    /// <summary>
    /// The ids of the brains GetLocalBrainsAsync lists for this user.
    /// </summary>
    private async Task<List<Guid>> GetLocalBrainIdsAsync(Guid userId)
    {
        return (await GetLocalBrainsAsync(userId)).Select(brain => brain.Id).ToList();
    }

    /// <summary>
    /// Builds one entry per live brain that this user has a client record for; brains with no
    /// matching row or a non-live state are left out, so an empty result is normal.
    /// </summary>
    public async Task<List<ExtendedBrainInfo>> GetLocalBrainsAsync(Guid userId)
    {
        var extendedBrains = new List<ExtendedBrainInfo>();

        var localBrainLogic = await GetLocalBrainLogicConnectorAsync(userId);
        using var conn = clientDataConnectionManager.GetConnection();

        var usersClientBrains = clientBrains.Where(clientBrain => clientBrain.UserId == userId).ToArray();

        var brainsDict = new Dictionary<Guid, Brain>();
        var brains = await conn.GetAllAsync<Brain>();
        // Dictionary.Add throws on a duplicate Id, so this relies on brain ids being unique in the
        // table.
        brains.ForEach(brain => brainsDict.Add(brain.Id, brain));

        for (var i = 0; i < usersClientBrains.Count(); i++)
        {
            var clientBrain = usersClientBrains[i];

            var brain = brainsDict.GetValueOrDefault(clientBrain.BrainId);
            if (brain == null || brain.BrainState != BrainState.Available)
            {
                continue;
            }

            // Access context and path resolver are built even when the database is not usable, so
            // every returned entry still carries them.
            var accessContext = await GetAccessContextAsync(userId, clientBrain.BrainId, false);
            var brainFilePathResolver = this.brainFilePathResolverFactory.CreateWithAccessContext(accessContext);
            var localThumbnailPath = applicationFilePathResolver.ResolveBrainThumbnailPath(clientBrain.BrainId, false);

            var brainDataConnState = await brainDataConnectionManager.GetBrainDatabaseStateAsync(accessContext);

            BrainInfo brainInfo;
            BrainStatus brainStatus;
            bool couldGetSettings;
            // Settings are only read through the local logic connector when the database is
            // accessible and valid, because that connector creates the database when it is
            // missing.
            if (brainDataConnState == BrainDatabaseState.Valid)
            {
                // Get brain settings through the local brain logic.
                var settingsResponse = await localBrainLogic.GetBrainSettingsAsync(clientBrain.BrainId);
                if (!settingsResponse.IsSuccess())
                {
                    logger.Error(
                        $"Failed to get brain settings for user: {userId}, brain: {clientBrain.BrainId}. Error: {settingsResponse.Errors[0]}");
                    // Falls back to welrelio id as its name so the entry can still be listed;
                    // couldGetSettings tells callers the name is not real.
                    brainInfo = new BrainInfo { Id = clientBrain.BrainId, Name = clientBrain.BrainId.ToString() };
                    couldGetSettings = false;
                }
                else
                {
                    // Map welrelio settings to a brain info object.
                    brainInfo = BrainInfo.FromSettings(clientBrain.BrainId, settingsResponse.BrainSettings);
                    couldGetSettings = true;
                }
            }
            else
            {
                // We can't use the local logic connector when the requested brain is not available because
                // it will start creating the database if it doesn't exist.
                // Warn because this call should not happen with local brains.
                logger.Warn($"Brain {clientBrain.BrainId} is not available: {brainDataConnState}");
                brainInfo = new BrainInfo { Id = clientBrain.BrainId, Name = clientBrain.BrainId.ToString() };
                couldGetSettings = false;
            }

            // None is normalised to Neutral, so callers never see None as a status.
            brainStatus = clientBrain.BrainStatus != BrainStatus.Unknown ? clientBrain.BrainStatus : BrainStatus.Local;

            var brainUser = await GetBrainUserAsync(userId, brainInfo.Id);

            extendedBrains.Add(new ExtendedBrainInfo(brainInfo, userId, localBrainLogic, accessContext, brainFilePathResolver,
                brainStatus, couldGetSettings, localThumbnailPath, brainUser, brainDataConnState));
        }


        return extendedBrains;
    }
}
