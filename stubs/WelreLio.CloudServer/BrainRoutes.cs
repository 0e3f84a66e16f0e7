// Part of the cloud server stand-in (see Program.cs): the account's cloud brains. The brain store is
// the project's own: a ServerBrain row per brain and ServerBrainAccessEntry rows (brain, user or
// group, access type) in the server tables, read and changed through WelreLio.Cloud.Core's ServerLogic. Brains and
// their contents arrive through the sync routes, which also register the brain-content services
// (IBrainDataConnectionManager, ICoreBlobStore, BrainThumbnailGenerator) that ServerLogic takes.
using WelreLio.Cloud.Core.Data;

namespace WelreLio.CloudServer;

public static class BrainRoutes
{
    public static void Map(WebApplication app)
    {
        var serverLogic = app.Services.GetRequiredService<ServerLogic>();

        app.MapServerLogic("GetBrainsList", ServerLogicAccess.Session, request => serverLogic.GetBrainsListAsync(request.UserId));

        app.MapServerLogic("DoesBrainExist", ServerLogicAccess.Session, request => serverLogic.DoesBrainExistAsync(request.Get<Guid>("brainid")));

        app.MapServerLogic("DeleteBrain", ServerLogicAccess.Session, request =>
            serverLogic.BeginDeleteBrainIfAuthorizedAsync(request.Get<Guid>("brainId"), request.UserId));

        app.MapServerLogic("GetBrainThumbnail", ServerLogicAccess.Session, request =>
            serverLogic.GetBrainThumbnailAsync(request.Get<Guid>("brainId"), request.UserId));
    }
}
