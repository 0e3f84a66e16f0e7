// Part of the cloud server stand-in (see Program.cs): maps "ServerLogic/..." routes with the
// request reading, the session check and the reply writing in one place for every route group.
using Newtonsoft.Json;
using WelreLio.Cloud.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;

namespace WelreLio.CloudServer;

/// <summary>What a route asks of its caller before its handler runs.</summary>
public enum ServerLogicAccess
{
    /// <summary>Anyone: plain GETs such as the availability check.</summary>
    Open,

    /// <summary>A signed request (TB1 header) without a session: sign-in, account creation, mails.</summary>
    SignedRequest,

    /// <summary>A signed request whose session is known here; the handler reads it from the request.</summary>
    Session
}

public static class ServerLogicRoutes
{
    /// <summary>
    /// Maps "ServerLogic/{route}" for GET and POST. A session route whose session is unknown (expired,
    /// or from before a restart) answers LoginRequired_NewSessionRequired, upon which the app starts a
    /// new session from its authentication token and sends the request again.
    /// </summary>
    public static void MapServerLogic<T>(this IEndpointRouteBuilder app, string route, ServerLogicAccess access,
        Func<ServerLogicRequest, Task<T>> handler) where T : Response<T>, new()
    {
        app.MapMethods("/ServerLogic/" + route, [HttpMethods.Get, HttpMethods.Post], async httpContext =>
        {
            var request = await ServerLogicRequest.ReadAsync(httpContext);
            T reply;
            if (access != ServerLogicAccess.Open && request.MetaData == null)
            {
                reply = Response<T>.CreateError(ResponseStatus.Error, "The request is not signed.");
            }
            else if (access == ServerLogicAccess.Session
                     && (request.Session = await GetSessionAsync(httpContext.RequestServices.GetRequiredService<IUserSessionCache>(), request)) == null)
            {
                reply = Response<T>.CreateError(ResponseStatus.LoginRequired_NewSessionRequired, "The session has expired.");
            }
            else
            {
                reply = await handler(request);
            }
            await WriteReplyAsync(httpContext, reply);
        });
    }

    private static async Task<WelreLio.Cloud.Core.Model.UserSession?> GetSessionAsync(IUserSessionCache userSessionCache, ServerLogicRequest request)
    {
        var session = await userSessionCache.GetSessionAsync(request.MetaData!.SessionId);
        if (session?.UserId == null)
            return null;
        await userSessionCache.TouchSessionAsync(session.Id);
        return session;
    }

    /// <summary>
    /// A successful blob reply goes out as its raw bytes; everything else as the response's JSON,
    /// which the app reads with the same Newtonsoft contract ("errors" never null).
    /// </summary>
    private static async Task WriteReplyAsync<T>(HttpContext httpContext, T reply) where T : Response<T>, new()
    {
        if (reply is BlobReadResponse { Stream: not null } blob && blob.IsSuccess())
        {
            await using (blob)
            {
                httpContext.Response.ContentType = "application/octet-stream";
                await blob.Stream.CopyToAsync(httpContext.Response.Body);
            }
            return;
        }
        httpContext.Response.ContentType = "application/json";
        await httpContext.Response.WriteAsync(JsonConvert.SerializeObject(reply));
    }
}
