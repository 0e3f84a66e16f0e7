/*
 * Guards requests under /api/e2e. Other paths pass straight through. In Vulcan mode, a request
 * must carry an X-E2E-Api-Key header equal to the configured key, or it ends with 401. Requests
 * that pass are then counted per remote IP in a fixed one-minute window. The 601st request in a
 * window ends with 429 and a Retry-After of 60 seconds.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using WelreLio.Core;
using VulcanShared.Model;

namespace VulcanShared.Middleware;

/// <summary>
/// Middleware for /api/e2e/* endpoints used by Playwright tests.
/// In Vulcan mode: requires X-E2E-Api-Key header.
/// In other modes: allows unauthenticated access.
/// Per-IP rate limiting applies in all modes.
/// </summary>
public class E2EApiKeyMiddleware
{
    private const string HeaderName = "X-E2E-Api-Key";
    private const int MaxRequestsPerMinute = 600;

    private readonly RequestDelegate _next;
    private readonly ConcurrentDictionary<string, RateInfo> _rates = new();

    public E2EApiKeyMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, VulcanConfiguration vulcanConfiguration, BackendPlatformInfo backendPlatformInfo)
    {
        if (!context.Request.Path.StartsWithSegments("/api/e2e"))
        {
            await _next(context);
            return;
        }

        if (backendPlatformInfo.IsVulcan)
        {
            var provided = (string?)context.Request.Headers[HeaderName];
            // An unset configured key rejects every request, so an empty header can never get
            // through.
            if (string.IsNullOrEmpty(vulcanConfiguration.E2EApiKey) ||
                string.IsNullOrEmpty(provided) ||
                provided != vulcanConfiguration.E2EApiKey)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
        }

        // Basic per-IP rate limiting (600 calls/min)
        var ip = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        var now = DateTime.UtcNow;
        // Connections without a remote address all share the single "unknown" entry.
        var rate = _rates.GetOrAdd(ip, _ => new RateInfo());

        // Locking the per-IP entry keeps the window reset and the increment atomic across
        // concurrent requests from one address.
        lock (rate)
        {
            if (now - rate.WindowStart > TimeSpan.FromMinutes(1))
            {
                rate.WindowStart = now;
                rate.Count = 0;
            }
            rate.Count++;
            // Rejected requests still count, so a client that keeps calling stays blocked until a
            // minute has passed since its window opened.
            if (rate.Count > MaxRequestsPerMinute)
            {
                context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                context.Response.Headers["Retry-After"] = "60";
                return;
            }
        }

        await _next(context);
    }

    private class RateInfo
    {
        public int Count;
        public DateTime WindowStart = DateTime.UtcNow;
    }
}
