/*
 * Parses a deep link URI asynchronously into a string, or null.
 */
namespace Deku.Services.Platform;

public interface IDeepLinkService
{
    Task<string?> ParseDeepLinkUriAsync(Uri uri);
}
