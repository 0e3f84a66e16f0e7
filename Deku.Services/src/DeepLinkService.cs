/*
 * Turns an incoming deep-link URI into an in-app route string, with "/" as the fallback for
 * anything it cannot use. Custom "brain" links are read directly. Secure web links are read from
 * their path segments. Short links are first resolved through the server connector for the current
 * user, and the resolved address then goes through the same web-link parsing. Invalid or
 * unresolvable input yields "/", never an exception from the ID checks.
 */
using Deku.Services.Platform;
using WelreLio.Client;
using WelreLio.Client.Connectors;
using WelreLio.Core;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Model;

namespace Deku.Services;

public class DeepLinkService : IDeepLinkService
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.DeepLinkService");
    private readonly IClientLogic _clientLogic;
    private readonly VulcanClientInfo _vulcanClientInfo;
    /// <summary>
    /// Hosts under the "brain" scheme that map straight to a route of the same name instead of
    /// being read as IDs.
    /// </summary>
    private static string[] _allowedDirectAccess = new[] { "brains", "debug", "logs" };

    public DeepLinkService(IClientLogic clientLogic, VulcanClientInfo vulcanClientInfo)
    {
        _clientLogic = clientLogic;
        _vulcanClientInfo = vulcanClientInfo;
    }

    public Task<string> ParseDeepLinkUriAsync(Uri uri)
    {
        return ParseUriAsync(uri);
    }

    /// <summary>
    /// A null URI gives an empty string, while an unknown scheme gives "/", so callers can tell the
    /// two apart.
    /// </summary>
    private async Task<string> ParseUriAsync(Uri uri)
    {
        if (uri == null)
        {
            return "";
        }

        switch (uri.Scheme)
        {
            case "brain":
                return ParseBrainUri(uri);

            case "https":
                return await ParseHttpsUriAsync(uri);

            default:
                return "/";
        }
    }

    private string ParseBrainUri(Uri uri)
    {
        if (_allowedDirectAccess.Contains(uri.Host))
        {
            return "/" + uri.Host + uri.AbsolutePath;
        }

        if (uri.Segments.Length < 3)
        {
            return "/";
        }

        string brainIdStr = uri.Segments[1].TrimEnd('/');
        string pageIdStr = uri.Segments[2].TrimEnd('/');

        if (string.IsNullOrWhiteSpace(brainIdStr) || string.IsNullOrWhiteSpace(pageIdStr))
        {
            return "/";
        }

        // IDs here are in short form, unlike the web links, which use standard GUID text.
        Guid brainId = GuidUtility.ParseShortGuid(brainIdStr);
        Guid pageId = GuidUtility.ParseShortGuid(pageIdStr);

        return Utils.GetBrainRoute(brainId, pageId, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, false, false);
    }

    private async Task<string> ParseHttpsUriAsync(Uri uri)
    {
        if (uri.Host.Equals("app.welrelio.com", StringComparison.OrdinalIgnoreCase) ||
            uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            // Web links need a leading path segment before welrelio and page IDs, so at least
            // four segments.
            if (uri.Segments.Length < 4)
            {
                return "/";
            }

            string brainIdStr = uri.Segments[2].TrimEnd('/');
            string pageIdStr = uri.Segments[3].TrimEnd('/');

            if (string.IsNullOrWhiteSpace(brainIdStr) || string.IsNullOrWhiteSpace(pageIdStr))
            {
                return "/";
            }

            // A malformed ID falls back to "/".
            if (!Guid.TryParse(brainIdStr, out Guid brainId) || !Guid.TryParse(pageIdStr, out Guid pageId))
            {
                return "/";
            }

            return Utils.GetBrainRoute(brainId, pageId, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, false, false);
        }
        else if (uri.Host.Equals("bra.in", StringComparison.OrdinalIgnoreCase))
        {
            ServerLogicConnectorBase connector = await _clientLogic.GetServerLogicConnectorAsync(_vulcanClientInfo.UserId);
            // The last path segment is the short-link key; a link with no path gives an empty key.
            string urlKey = uri.Segments.LastOrDefault() ?? "";
            var shortUrlResponse = await connector.ResolveShortUrlAsync(urlKey);
            if (shortUrlResponse.IsSuccess())
            {
                Uri resolvedUri = new Uri(shortUrlResponse.Item);
                // The resolved address is parsed again, so it only gives a real route if it points
                // at one of the recognised web hosts.
                return await ParseHttpsUriAsync(resolvedUri);
            }
            else
            {
                // After a failed lookup, control falls through to the final "/".
                logger.Warn(LogMessage.Create("Failed to resolve short URL: " + urlKey));
            }
        }

        return "/";
    }
}
