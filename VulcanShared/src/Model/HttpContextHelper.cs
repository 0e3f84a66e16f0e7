/*
 * Reads the current request's client address, headers and response-started state through the
 * injected accessor, looked up again on every property read.
 */
using Microsoft.AspNetCore.Http;
using System.Net;

namespace VulcanShared.Model;

public class HttpContextHelper
{
    IHttpContextAccessor _httpContextAccessor;
    public HttpContextHelper(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Falls back to loopback when there is no current context or connection address.
    /// </summary>
    public IPAddress RemoteIpAddress => _httpContextAccessor.HttpContext?.Connection?.RemoteIpAddress ?? IPAddress.Loopback;
    public IHeaderDictionary Headers => _httpContextAccessor.HttpContext?.Request.Headers!;

    /// <summary>
    /// True only when a response exists and has not started; with no context the comparison meets
    /// null and yields false.
    /// </summary>
    public bool IsPrerendering => _httpContextAccessor?.HttpContext?.Response?.HasStarted == false;
}
