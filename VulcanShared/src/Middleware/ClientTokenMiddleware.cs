using Microsoft.AspNetCore.Http;
using VulcanShared.Model;

namespace VulcanShared.Middleware;

public class ClientTokenMiddleware
{
    private readonly RequestDelegate _next;

    private readonly string CookieKey;

    private readonly int _tokenMaxDays;

    public ClientTokenMiddleware(RequestDelegate next, 
        VulcanConfiguration configuration)
    {
        _next = next;
        _tokenMaxDays = configuration.ClientInfoExpirationInDays;
        CookieKey = configuration.ClientInfoCookieKey;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Only a missing cookie is replaced; an existing value is passed through unchanged and not
        // validated.
        var clientIdCookieKeyExists = context.Request.Cookies.TryGetValue(CookieKey, out var clientIdValue);

        if (!clientIdCookieKeyExists)
        {
            clientIdValue = Guid.NewGuid().ToString();
            // Set the cookie options, including the expiration
            var cookieOptions = new CookieOptions
            {
                Expires = DateTime.UtcNow.AddDays(_tokenMaxDays), // Set expiration date N days from now
                HttpOnly = true, // Ensures the cookie is only accessible via HTTP(S)
                Secure = true,   // Cookie will only be sent over HTTPS
                SameSite = SameSiteMode.None
            };
            
            context.Response.Cookies.Append(CookieKey, clientIdValue, cookieOptions);
            // Items holds the new id for this request, because the request's cookie collection
            // will not yet contain the cookie just appended.
            context.Items[CookieKey] = clientIdValue;
        }

        await _next(context);
    }
}
