// Part of the cloud server stand-in (see Program.cs): the sync routes and the brain-content
// services (brain databases, attachment files, the project's sync classes) they and
// WelreLio.Cloud.Core's ServerLogic work with. Order of calls and reply shapes as the app's sync sends them.
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Data;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.DataExchange;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Response;

namespace WelreLio.CloudServer;

public static class SyncRoutes
{
    public static void AddServices(IServiceCollection services, CloudConfiguration cloudConfiguration)
    {
        services.AddSingleton(CloudBrainStore.CreateCoreConfiguration(cloudConfiguration));
        services.AddSingleton<CoreFilePathResolver>();
        services.AddSingleton<CloudBrainStore>();
        services.AddSingleton<IBrainDataConnectionManager>(sp => sp.GetRequiredService<CloudBrainStore>());
        services.AddSingleton<IBrainFilePathResolverFactory>(sp => sp.GetRequiredService<CloudBrainStore>());
        services.AddSingleton<INativeCoreUtilities>(sp => sp.GetRequiredService<CloudBrainStore>());
        services.AddSingleton<ICoreBlobStore, CloudBlobStore>();
        services.AddSingleton<ISyncDataStore, FileSyncDataStore>();
        services.AddSingleton<IDataExchangeLoggerProvider, StandardDataExchangeLoggerProvider>();
        services.AddSingleton<SyncMerger>();
        services.AddSingleton<ImportPreProcessor>();
        services.AddSingleton<JsonImporter>();
        services.AddSingleton<JsonExporter>();
        services.AddSingleton<SyncLogic>();
        services.AddSingleton<CloudSyncManager>();
        // A brain's picture in the brains list, drawn as the app draws it (WelreLio.Drawing.SkiaSharp's graphics).
        services.AddSingleton<ICoreCache, WelreLio.Core.Data.Implementation.InMemoryCoreCache>();
        services.AddSingleton<ICoreQueue, WelreLio.Core.Data.Implementation.InMemoryCoreQueue>();
        services.AddSingleton<BrainLogic>();
        services.AddSingleton<WelreLio.Drawing.SkiaSharp.ISkiaNativeImageLoader, WelreLio.Drawing.SkiaSharp.DefaultSkiaNativeImageLoader>();
        services.AddSingleton<WelreLio.SkiaCommon.ISkiaTypefaceManager>(_ => new WelreLio.Drawing.SkiaSharp.SkiaSystemTypefaceManager());
        services.AddSingleton<WelreLio.Graphics.IGraphicsManager, WelreLio.Drawing.SkiaSharp.SkiaSharpGraphicsManager>();
        services.AddSingleton<WelreLio.Core.OffscreenStage.BrainThumbnailGenerator>();
    }

    public static async Task MapAsync(WebApplication app)
    {
        // The project's exporter reports its progress in the app's words.
        await Localization.InitializeAsync(app.Services.GetRequiredService<BackendPlatformInfo>(), LanguageSelection.English);
        var syncManager = app.Services.GetRequiredService<CloudSyncManager>();
        var serverLogic = app.Services.GetRequiredService<ServerLogic>();

        app.MapServerLogic("GetSyncEligibility", ServerLogicAccess.Session, request => syncManager.GetSyncEligibilityAsync(request.UserId,
            request.Get<Guid>("brainId"), request.Get<DateTime>("clientTime"), request.Get<int>("syncFrameworkVersion")));

        app.MapServerLogic("GetSyncPointIds", ServerLogicAccess.Session, request =>
            serverLogic.GetSyncPointIdsAsync(request.Get<Guid>("brainId"), request.Get<int>("start"), request.UserId));

        app.MapServerLogic("GetPreSyncStatus", ServerLogicAccess.Session, request => serverLogic.GetPreSyncStatusAsync(request.UserId,
            request.Get<Guid>("brainId"), request.Get<EntityQuery>("entityQuery")!, request.Get<Dictionary<Guid, AccessType>>("clientAccessors") ?? []));

        app.MapServerLogic("InitializeSync", ServerLogicAccess.Session, request => syncManager.InitializeSyncAsync(request.UserId,
            request.Get<Guid>("syncId"), request.Get<Guid>("brainId"), request.Get<EntityQuery>("entityQuery")!, request.Get<SyncJobType>("syncJobType"),
            request.Get<bool>("isLightSync"), request.Get<List<Guid>>("attachmentsToRevert"), request.MetaData!.ApplicationVersion));

        app.MapServerLogic("InitializeClientSyncDelta", ServerLogicAccess.Session, request =>
            Task.FromResult(syncManager.InitializeClientSyncDelta(request.UserId, request.Get<Guid>("syncId"), request.Get<long>("deltaLength"))));

        app.MapServerLogic("WriteClientSyncDeltaChunk", ServerLogicAccess.Session, async request =>
        {
            if (request.Files is not { Count: 1 })
                return Response<BasicResponse>.CreateError("The chunk is missing.");
            await using var chunk = request.Files[0].OpenReadStream();
            return await syncManager.WriteClientSyncDeltaChunkAsync(request.UserId, request.Get<Guid>("syncId"), request.Get<int>("chunkIndex"),
                request.Get<long>("totalBytesSent"), chunk);
        });

        app.MapServerLogic("FinalizeClientSyncDelta", ServerLogicAccess.Session, request =>
            syncManager.FinalizeClientSyncDeltaAsync(request.UserId, request.Get<Guid>("syncId"), request.Get<int>("chunkCount")));

        app.MapServerLogic("GetCurrentSyncStatus", ServerLogicAccess.Session, request =>
            Task.FromResult(syncManager.GetCurrentSyncStatus(request.UserId, request.Get<Guid>("syncId"))));

        app.MapServerLogic("GetServerSyncDeltaChunk", ServerLogicAccess.Session, request => syncManager.GetServerSyncDeltaChunkAsync(request.UserId,
            request.Get<Guid>("syncId"), request.Get<long>("startOffset"), request.Get<int>("chunkSize")));

        app.MapServerLogic("CommitSyncPoints", ServerLogicAccess.Session, request =>
            syncManager.CommitSyncPointsAsync(request.UserId, request.Get<Guid>("syncId")));

        app.MapServerLogic("FinalizeSync", ServerLogicAccess.Session, request =>
            syncManager.FinalizeSyncAsync(request.UserId, request.Get<Guid>("syncId"), request.Get<bool>("doesClientNeedNewSyncPoint")));

        app.MapServerLogic("SubmitSyncErrorReport", ServerLogicAccess.Session, request =>
            syncManager.SubmitSyncErrorReportAsync(request.UserId, request.Get<Guid>("syncId"), request.Get<string>("exception") ?? ""));

        app.MapServerLogic("GetAttachmentModifiedDateTime", ServerLogicAccess.Session, request =>
            serverLogic.GetAttachmentFileModificationDateTimeAsync(request.Get<Guid>("brainId"), request.Get<Guid>("attachmentId"), request.UserId));

        app.MapServerLogic("GetAttachmentFile", ServerLogicAccess.Session, request =>
            serverLogic.GetAttachmentFileAsync(request.Get<Guid>("brainId"), request.Get<Guid>("attachmentId"), request.UserId));

        app.MapServerLogic("GetMissingFileAttachments", ServerLogicAccess.Session, request =>
            serverLogic.GetMissingFileAttachmentsAsync(request.Get<Guid>("brainId"), request.Get<List<Guid>>("attachmentIds") ?? [], request.UserId));
    }
}
