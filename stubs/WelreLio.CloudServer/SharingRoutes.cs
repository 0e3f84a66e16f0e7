// Part of the cloud server stand-in (see Program.cs): sharing a cloud brain (who may reach it and
// its visibility, through WelreLio.Cloud.Core's ServerLogic), short links, shared thought links
// (its SharedThoughtLinkManager) and the plain web pages those links open: a thought of a brain that
// is not private, or the one thought a shared thought link shows, read from the cloud copy.
using System.Net;
using System.Text;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Data;
using WelreLio.Cloud.Core.Model;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Core.Response;
using WelreLio.Sys;

namespace WelreLio.CloudServer;

/// <summary>
/// Short links need no table: the key spells the brain, the target and its type, so any server
/// holding the brain resolves it.
/// </summary>
public sealed class CloudShortUrlManager(CloudConfiguration cloudConfiguration) : IShortUrlManager
{
    public Task<string?> GetShortUrlAsync(Guid brainId, Guid userId, Guid? targetId, ShortUrlEntityType targetType)
    {
        var key = targetId == null ? brainId.ToShortGuid() : $"{brainId.ToShortGuid()}.{targetId.Value.ToShortGuid()}.{(int)targetType}";
        return Task.FromResult<string?>($"{cloudConfiguration.FrontEndBaseUrl}/go/{key}");
    }

    /// <summary>The brain page the key leads to (a link or attachment shows the brain's home thought).</summary>
    public Task<string?> ResolveShortUrlAsync(string urlKey)
    {
        var parts = urlKey.Split('.');
        try
        {
            var brainId = parts[0].ParseShortGuid();
            var thoughtId = parts.Length == 3 && parts[2] == ((int)ShortUrlEntityType.Thought).ToString() ? parts[1].ParseShortGuid() : Guid.Empty;
            return Task.FromResult<string?>($"{cloudConfiguration.FrontEndBaseUrl}{Utils.GetBrainRoute(brainId, thoughtId)}");
        }
        catch (FormatException)
        {
            return Task.FromResult<string?>(null);
        }
    }
}

public static class SharingRoutes
{
    public static void AddServices(IServiceCollection services)
    {
        services.AddSingleton<IShortUrlManager, CloudShortUrlManager>();
        services.AddSingleton<ISharedThoughtLinkManager, SharedThoughtLinkManager>();
    }

    public static void Map(WebApplication app)
    {
        var serverLogic = app.Services.GetRequiredService<ServerLogic>();
        var serverLogicHelper = app.Services.GetRequiredService<ServerLogicHelper>();
        var userManager = app.Services.GetRequiredService<IUserManager>();
        var database = app.Services.GetRequiredService<IServerDataConnectionManager>();
        var shortUrlManager = app.Services.GetRequiredService<IShortUrlManager>();
        var sharedLinks = app.Services.GetRequiredService<ISharedThoughtLinkManager>();
        var brains = app.Services.GetRequiredService<IBrainDataConnectionManager>();
        var blobStore = app.Services.GetRequiredService<ICoreBlobStore>();

        async Task<bool> CanReachAsync(ServerLogicRequest request, Guid brainId, AccessType accessType)
        {
            await using var conn = database.GetConnection();
            return await serverLogicHelper.DoesUserHaveBrainAccessAsync(conn, request.UserId, accessType, brainId);
        }

        SharedThoughtLinkInfo? ToInfo(SharedThoughtLink? link)
        {
            var info = link?.ToApiModel();
            if (info != null)
                info.Url = sharedLinks.GetSharedUrl(link!.SanitizedUsername, link.Slug);
            return info;
        }

        app.MapServerLogic("GetBrainAccess", ServerLogicAccess.Session, request =>
            serverLogic.GetBrainAccessAsync(request.Get<Guid>("brainId"), request.UserId, request.MetaData!.ApplicationVersion));

        // An address invited that already has an account here gives that account its access at
        // once; other addresses stay invitations.
        app.MapServerLogic("UpdateBrainAccess", ServerLogicAccess.Session, request =>
        {
            var accessors = request.Get<List<BrainAccessor>>("brainAccessors") ?? [];
            foreach (var accessor in accessors.Where(a => a.IsPending && a.AccessType != AccessType.NoValue))
            {
                var user = userManager.GetUserByEmailAddress(accessor.EmailAddress);
                if (user == null)
                    continue;
                accessor.AccessorId = user.Id;
                accessor.IsPending = false;
            }
            return serverLogic.UpdateBrainAccessAsync(request.Get<Guid>("brainId"), request.UserId, request.Get<BrainVisibility>("brainVisibility"), accessors);
        });

        app.MapServerLogic("GetShortUrl", ServerLogicAccess.Session, async request =>
        {
            var brainId = request.Get<Guid>("brainId");
            if (!await CanReachAsync(request, brainId, AccessType.Reader))
                return Response<GenericResponse<string>>.CreateUnauthorizedError();
            var url = await shortUrlManager.GetShortUrlAsync(brainId, request.UserId, request.Get<Guid?>("targetId"), request.Get<ShortUrlEntityType>("targetType"));
            return GenericResponse<string>.CreateSuccess(url!);
        });

        app.MapServerLogic("ResolveShortUrl", ServerLogicAccess.Session, async request =>
        {
            var url = await shortUrlManager.ResolveShortUrlAsync(request.Get<string>("urlKey") ?? "");
            return url == null ? Response<GenericResponse<string>>.CreateError(ResponseStatus.NotFound, "Unknown link") : GenericResponse<string>.CreateSuccess(url);
        });

        app.MapServerLogic("CreateSharedThoughtLink", ServerLogicAccess.Session, async request =>
        {
            var brainId = request.Get<Guid>("brainId");
            if (!await CanReachAsync(request, brainId, AccessType.Writer))
                return Response<GenericResponse<SharedThoughtLinkInfo>>.CreateUnauthorizedError();
            var link = await sharedLinks.CreateAsync(request.UserId, userManager.GetUserById(request.UserId).Username, brainId,
                request.Get<Guid>("thoughtId"), request.Get<string>("thoughtName") ?? "", request.Get<string>("customSlug"));
            return GenericResponse<SharedThoughtLinkInfo>.CreateSuccess(ToInfo(link)!);
        });

        app.MapServerLogic("UpdateSharedThoughtLink", ServerLogicAccess.Session, async request =>
        {
            var link = await sharedLinks.UpdateAsync(request.UserId, request.Get<Guid>("linkId"), request.Get<string>("newSlug"),
                request.Get<bool?>("requiresLogin"), request.Get<bool?>("isActive"));
            return link == null ? Response<GenericResponse<SharedThoughtLinkInfo>>.CreateUnauthorizedError() : GenericResponse<SharedThoughtLinkInfo>.CreateSuccess(ToInfo(link)!);
        });

        app.MapServerLogic("DeleteSharedThoughtLink", ServerLogicAccess.Session, async request =>
        {
            await sharedLinks.DeleteAsync(request.UserId, request.Get<Guid>("linkId"));
            return BasicResponse.CreateSuccess();
        });

        app.MapServerLogic("GetSharedThoughtLinks", ServerLogicAccess.Session, async request =>
            GenericResponse<List<SharedThoughtLinkInfo>>.CreateSuccess((await sharedLinks.GetLinksForUserAsync(request.UserId)).Select(l => ToInfo(l)!).ToList()));

        app.MapServerLogic("GetSharedThoughtLinksByBrain", ServerLogicAccess.Session, async request =>
        {
            var brainId = request.Get<Guid>("brainId");
            // The app asks for every brain it opens; one only on the device has no links here.
            await using (var conn = database.GetConnection())
                if (await conn.GetAsync<ServerBrain>(brainId) == null)
                    return GenericResponse<List<SharedThoughtLinkInfo>>.CreateSuccess([]);
            if (!await CanReachAsync(request, brainId, AccessType.Reader))
                return Response<GenericResponse<List<SharedThoughtLinkInfo>>>.CreateUnauthorizedError();
            return GenericResponse<List<SharedThoughtLinkInfo>>.CreateSuccess((await sharedLinks.GetLinksByBrainAsync(brainId)).Select(l => ToInfo(l)!).ToList());
        });

        app.MapServerLogic("GetSharedThoughtLinkByThought", ServerLogicAccess.Session, async request =>
        {
            var brainId = request.Get<Guid>("brainId");
            if (!await CanReachAsync(request, brainId, AccessType.Reader))
                return Response<GenericResponse<SharedThoughtLinkInfo>>.CreateUnauthorizedError();
            return GenericResponse<SharedThoughtLinkInfo>.CreateSuccess(ToInfo(await sharedLinks.GetLinkByThoughtAsync(brainId, request.Get<Guid>("thoughtId")))!);
        });

        // The web pages: a short link leads to its brain page.
        app.MapGet("/go/{key}", async (string key) =>
        {
            var url = await shortUrlManager.ResolveShortUrlAsync(key);
            return url == null ? Results.NotFound() : Results.Redirect(new Uri(url).PathAndQuery);
        });

        app.MapGet("/brain/{brainId:guid}/{thoughtId:guid?}", async (Guid brainId, Guid? thoughtId) =>
        {
            var accessContext = new AccessContext(Guid.Empty, "", brainId, "", AccessType.Reader, false);
            BrainSettings settings;
            await using (var conn = database.GetConnection())
                if (await conn.GetAsync<ServerBrain>(brainId) == null)
                    return Results.NotFound();
            await using (var conn = brains.GetConnection(accessContext))
                settings = BrainSettings.Build(await conn.GetAllInBrainAsync<BrainSetting>(), brainId);
            if (settings.BrainVisibility is BrainVisibility.Private or BrainVisibility.MembersOnly or BrainVisibility.Undefined)
                return Page(settings.BrainName, "<p>This brain is private: only its members reach it, from the app.</p>", HttpStatusCode.Forbidden);
            return Page(settings.BrainName, await RenderThoughtAsync(brains, blobStore, accessContext, thoughtId ?? settings.HomeThoughtId,
                id => Utils.GetBrainRoute(brainId, id)), HttpStatusCode.OK);
        });

        app.MapGet("/s/{username}/{slug}", async (string username, string slug) =>
        {
            var link = await sharedLinks.ResolveAsync(username, slug);
            if (link == null)
                return Results.NotFound();
            if (link.RequiresLogin)
                return Page(link.ThoughtName, "<p>This page asks its readers to sign in, which this server's web pages do not offer.</p>", HttpStatusCode.Forbidden);
            await sharedLinks.IncrementViewCountAsync(link.Id);
            var accessContext = new AccessContext(link.UserId, "", link.BrainId, "", AccessType.Reader, false);
            return Page(link.ThoughtName, await RenderThoughtAsync(brains, blobStore, accessContext, link.ThoughtId, null), HttpStatusCode.OK);
        });
    }

    /// <summary>
    /// The thought's name, its notes and its linked thoughts (as links to their pages when
    /// pageRoute is given; system thoughts such as the pins' holder left out) and its attachments' names.
    /// </summary>
    private static async Task<string> RenderThoughtAsync(IBrainDataConnectionManager brains, ICoreBlobStore blobStore, AccessContext accessContext,
        Guid thoughtId, Func<Guid, string>? pageRoute)
    {
        await using var conn = brains.GetConnection(accessContext);
        var thought = await conn.GetAsync<Thought>(thoughtId);
        if (thought == null)
            return "<p>This thought is not in the brain.</p>";
        var html = new StringBuilder($"<h1>{WebUtility.HtmlEncode(thought.Name)}</h1>");
        var attachments = await conn.GetAttachmentsAsync(thoughtId);
        foreach (var note in attachments.Where(a => a.IsNote))
        {
            await using var notes = await blobStore.ReadAttachmentAsync(accessContext, note);
            if (notes.BlobExists)
                html.Append($"<pre>{WebUtility.HtmlEncode(await new StreamReader(notes.Stream).ReadToEndAsync())}</pre>");
        }
        var links = await conn.GetLinksAsync(thoughtId);
        foreach (var label in new[] { "Parents", "Children", "Jumps" })
        {
            var linkedIds = links.Where(l => Role(l, thoughtId) == label).Select(l => l.ThoughtIdA == thoughtId ? l.ThoughtIdB : l.ThoughtIdA);
            var linked = (await conn.GetThoughtsAsync(linkedIds, includeForgotten: false, hidePrivate: true))
                .Where(t => t.Kind != ThoughtKind.System).ToList();
            if (linked.Count == 0)
                continue;
            html.Append($"<h2>{label}</h2><ul>");
            foreach (var other in linked.OrderBy(t => t.Name))
                html.Append(pageRoute == null
                    ? $"<li>{WebUtility.HtmlEncode(other.Name)}</li>"
                    : $"<li><a href=\"{pageRoute(other.Id)}\">{WebUtility.HtmlEncode(other.Name)}</a></li>");
            html.Append("</ul>");
        }
        var files = attachments.Where(a => !a.IsNote).ToList();
        if (files.Count > 0)
            html.Append("<h2>Attachments</h2><ul>").AppendJoin("", files.Select(a => $"<li>{WebUtility.HtmlEncode(a.Name)}</li>")).Append("</ul>");
        return html.ToString();
    }

    /// <summary>A child link runs from parent (A) to child (B), a parent link the other way.</summary>
    private static string? Role(Link link, Guid thoughtId) => link.Relation switch
    {
        LinkRelation.Jump => "Jumps",
        LinkRelation.Child => link.ThoughtIdA == thoughtId ? "Children" : "Parents",
        LinkRelation.Parent => link.ThoughtIdA == thoughtId ? "Parents" : "Children",
        _ => null
    };

    private static IResult Page(string title, string body, HttpStatusCode statusCode) => Results.Content(
        $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head><body>{body}</body></html>",
        "text/html", Encoding.UTF8, (int)statusCode);
}
