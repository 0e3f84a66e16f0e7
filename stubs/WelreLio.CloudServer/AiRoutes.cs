// Part of the cloud server stand-in (see Program.cs): the AI routes. ProxyAiStreaming answers the
// app's AI requests through the model stand-in (AiModelStandIn) as a stream of JSON events, one a
// line; the chat history (Save/List/Load/Delete/Truncate AiConversation, UpdateAiConversationTitle)
// is stored for real (AiConversationStore); CheckAiQuota reports the account's AI requests of the
// day against the allowance every account has here, none with a licence or services.
using System.Text.Json;
using Newtonsoft.Json.Linq;
using WelreLio.Cloud.Core;
using WelreLio.Core.AI;
using WelreLio.Core.Response;

namespace WelreLio.CloudServer;

public static class AiRoutes
{
    public const int DailyRequestAllowance = 100;

    /// <summary>Between two words of an answer, so that the app shows it arriving.</summary>
    private static readonly TimeSpan WordDelay = TimeSpan.FromMilliseconds(40);

    private static readonly JsonSerializerOptions EventJsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static async Task MapAsync(WebApplication app)
    {
        var store = new AiConversationStore(app.Services.GetRequiredService<CloudConfiguration>());
        await store.EnsureCreatedAsync();

        app.MapServerLogic("CheckAiQuota", ServerLogicAccess.Session,
            async request => GenericResponse<AiQuotaStatus>.CreateSuccess(await GetQuotaAsync(store, request.UserId)));
        app.MapServerLogic("SaveAiConversation", ServerLogicAccess.Session, async request =>
        {
            await store.SaveAsync(request.UserId, request.Get<Guid>("conversationId"), request.Get<Guid>("brainId"),
                request.Get<JArray>("messages") ?? [], request.Get<string>("modelId"));
            return new BasicResponse();
        });
        app.MapServerLogic("ListAiConversations", ServerLogicAccess.Session, async request =>
            GenericResponse<List<AiConversationInfo>>.CreateSuccess(await store.ListAsync(request.UserId, request.Get<Guid>("brainId"),
                request.Get<int>("limit"), request.Get<int>("offset"), request.Get<string>("searchQuery"))));
        app.MapServerLogic("LoadAiConversation", ServerLogicAccess.Session, async request =>
            await store.LoadAsync(request.UserId, request.Get<Guid>("conversationId")) is { } messages
                ? GenericResponse<JArray>.CreateSuccess(messages)
                : GenericResponse<JArray>.CreateError("The conversation does not exist."));
        app.MapServerLogic("DeleteAiConversation", ServerLogicAccess.Session, async request =>
        {
            await store.DeleteAsync(request.UserId, request.Get<Guid>("conversationId"));
            return new BasicResponse();
        });
        app.MapServerLogic("UpdateAiConversationTitle", ServerLogicAccess.Session, async request =>
        {
            await store.RenameAsync(request.UserId, request.Get<Guid>("conversationId"), request.Get<string>("title") ?? "");
            return new BasicResponse();
        });
        app.MapServerLogic("TruncateAiConversation", ServerLogicAccess.Session, async request =>
        {
            await store.TruncateAsync(request.UserId, request.Get<Guid>("conversationId"), request.Get<int>("keepMessageCount"));
            return new BasicResponse();
        });

        // Streamed, so not through MapServerLogic: an unknown session answers 401 (the app does not
        // retry a stream), a used-up allowance 429 with the quota windows.
        app.MapPost("/ServerLogic/ProxyAiStreaming", async httpContext =>
        {
            var request = await ServerLogicRequest.ReadAsync(httpContext);
            var session = request.MetaData == null ? null
                : await httpContext.RequestServices.GetRequiredService<IUserSessionCache>().GetSessionAsync(request.MetaData.SessionId);
            if (session?.UserId is not { } userId)
            {
                httpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await httpContext.Response.WriteAsync("The session has expired.");
                return;
            }

            var quota = await GetQuotaAsync(store, userId);
            if (!quota.Allowed)
            {
                httpContext.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                await httpContext.Response.WriteAsJsonAsync(new { error = quota.DenialReason, quotaWindows = quota.Windows }, new JsonSerializerOptions());
                return;
            }
            await store.CountRequestAsync(userId, DateTime.UtcNow.Date);
            quota = await GetQuotaAsync(store, userId);

            httpContext.Response.ContentType = "application/x-ndjson";
            foreach (var evt in AiModelStandIn.Answer(request.Get<JObject>("request") ?? new JObject(), quota.Windows))
            {
                await httpContext.Response.WriteAsync(JsonSerializer.Serialize(evt, evt.GetType(), EventJsonOptions) + "\n", httpContext.RequestAborted);
                await httpContext.Response.Body.FlushAsync(httpContext.RequestAborted);
                if (evt is AiTextDeltaEvent)
                    await Task.Delay(WordDelay, httpContext.RequestAborted);
            }
        });
    }

    /// <summary>One window: the requests of the day (UTC) against the daily allowance.</summary>
    private static async Task<AiQuotaStatus> GetQuotaAsync(AiConversationStore store, Guid userId)
    {
        var today = DateTime.UtcNow.Date;
        var used = await store.GetRequestCountAsync(userId, today);
        var allowed = used < DailyRequestAllowance;
        return new AiQuotaStatus
        {
            Allowed = allowed,
            DenialReason = allowed ? null : "You have used today's AI requests.",
            Windows =
            [
                new AiQuotaWindow
                {
                    Key = "daily",
                    Label = "daily",
                    UsageFraction = Math.Min(1, used / (double)DailyRequestAllowance),
                    ResetsAt = today.AddDays(1),
                    CurrentDisplay = $"{used} requests",
                    LimitDisplay = $"{DailyRequestAllowance} requests"
                }
            ]
        };
    }
}
