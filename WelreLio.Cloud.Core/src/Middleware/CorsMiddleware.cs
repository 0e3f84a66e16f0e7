/*
 * Adds CORS headers to each request. The request's Origin is echoed in Access-Control-Allow-Origin
 * only when it is in a set built once from configuration (the front-end URL plus comma-separated
 * extension URIs). When the all-extensions flag is on, Chrome, Safari and Firefox extension-scheme
 * origins are echoed too. Preflight OPTIONS requests are answered here with status 200 and never
 * reach the next delegate. Other requests get an expose-headers entry and are passed on.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
 
namespace WelreLio.Cloud.Core.Middleware;
 
public sealed class CorsMiddleware
{
    private readonly RequestDelegate next;
    private readonly HashSet<string> allowedOrigins = [ ];
    private bool allowAllExtensions;
 
    public CorsMiddleware(RequestDelegate next, CloudConfiguration cloudConfiguration)
    {
        this.next = next;
        allowedOrigins.Add(cloudConfiguration.FrontEndBaseUrl);
 
        if (cloudConfiguration.BrowserExtensionUris != null)
        {
            // Entries are not trimmed and the set compares exactly, so the list must have no
            // spaces after the commas.
            foreach (string ext in cloudConfiguration.BrowserExtensionUris.Split(','))
                allowedOrigins.Add(ext);
        }
 
        allowAllExtensions = cloudConfiguration.AllowAllBrowserExtensionUris;
    }
 
    public async Task InvokeAsync(HttpContext context)
    {
        // A missing header gives null, which the set lookup does not match unless null was added.
        string origin = context.Request.Headers["Origin"];
        string allowOrigin;
 
        if (allowedOrigins.Contains(origin))
        {
            allowOrigin = origin;
        }
        else if (allowAllExtensions
            && origin != null
            && (origin.StartsWith("chrome-extension://")
                || origin.StartsWith("safari-web-extension://")
                || origin.StartsWith("moz-extension://")))
        {
            allowOrigin = origin;
        }
        else
        {
            // Unmatched origins get no Access-Control-Allow-Origin header.
            allowOrigin = null;
        }
        
        if (allowOrigin != null)
            context.Response.Headers["Access-Control-Allow-Origin"] = new StringValues(allowOrigin);
        // Set on every response, whether or not an origin matched.
        context.Response.Headers["Access-Control-Allow-Credentials"] = new StringValues("true");
 
        if (context.Request.Method.ToUpper() == "OPTIONS")
        {
            context.Response.Headers["Access-Control-Allow-Headers"] = new StringValues("Content-Type,Sequence");
            context.Response.Headers["Access-Control-Allow-Methods"] = new StringValues("GET, POST, PUT, DELETE");
            context.Response.StatusCode = 200;
            // Returning without invoking next ends the pipeline for preflights.
            return;
        }
 
        context.Response.Headers["Access-Control-Expose-Headers"] = new StringValues("Access-Control-Allow-Origin,Sequence");
 
        await this.next.Invoke(context);
    }
}
