// Part of the cloud server stand-in (see Program.cs): one "ServerLogic/..." request as the app's
// RemoteRequest sends it, read in one place for every route group.
using System.Net;
using Newtonsoft.Json;
using WelreLio.Cloud.Core.Model;
using WelreLio.Core;

namespace WelreLio.CloudServer;

/// <summary>
/// The parameters (each value a JSON text: a JSON object in a text/plain body, the form fields of a
/// multipart body, or the query of a GET), the files of a multipart body, the TB1 header's metadata
/// and, on session routes, the caller's session.
/// </summary>
public sealed class ServerLogicRequest
{
    private readonly Dictionary<string, string> _parameters;

    private ServerLogicRequest(HttpContext httpContext, Dictionary<string, string> parameters, IFormFileCollection? files, ApiRequestMetaData? metaData)
    {
        HttpContext = httpContext;
        _parameters = parameters;
        Files = files;
        MetaData = metaData;
    }

    public HttpContext HttpContext { get; }

    /// <summary>The file parts of a multipart body (their names as sent, with a leading space); null otherwise.</summary>
    public IFormFileCollection? Files { get; }

    /// <summary>The decrypted TB1 Authorization header; null when none came (GET requests send none).</summary>
    public ApiRequestMetaData? MetaData { get; }

    /// <summary>The caller's session on session routes, set by ServerLogicRoutes.</summary>
    public UserSession? Session { get; internal set; }

    public Guid UserId => Session!.UserId!.Value;

    public IPAddress IpAddress => HttpContext.Connection.RemoteIpAddress ?? IPAddress.Loopback;

    public T? Get<T>(string name) => _parameters.TryGetValue(name, out var json) ? JsonConvert.DeserializeObject<T>(json) : default;

    public static async Task<ServerLogicRequest> ReadAsync(HttpContext httpContext)
    {
        var request = httpContext.Request;
        var parameters = new Dictionary<string, string>();
        IFormFileCollection? files = null;
        if (request.HasFormContentType)
        {
            var form = await request.ReadFormAsync();
            foreach (var field in form)
                parameters[field.Key.Trim('"')] = field.Value.ToString();
            files = form.Files;
        }
        else if (HttpMethods.IsGet(request.Method))
        {
            foreach (var item in request.Query)
                parameters[item.Key] = item.Value.ToString();
        }
        else
        {
            using var reader = new StreamReader(request.Body);
            var body = await reader.ReadToEndAsync();
            if (!string.IsNullOrWhiteSpace(body))
                parameters = JsonConvert.DeserializeObject<Dictionary<string, string>>(body) ?? parameters;
        }

        ApiRequestMetaData? metaData = null;
        var authorization = request.Headers.Authorization.ToString();
        if (authorization.StartsWith("TB1 ", StringComparison.Ordinal))
            metaData = JsonConvert.DeserializeObject<ApiRequestMetaData>(ApiRequestMetaData.Decrypt(authorization.Substring(4)));

        return new ServerLogicRequest(httpContext, parameters, files, metaData);
    }
}
