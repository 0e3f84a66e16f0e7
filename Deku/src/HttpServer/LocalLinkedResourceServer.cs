/*
 * Runs a local HttpListener that routes each request's first path segment to the Controller method
 * whose UrlRoute identifier matches, passing the remaining URL-decoded segments as string
 * arguments. Startup and shutdown follow global status events: startup completion starts listening
 * if it isn't running, and exit or shutdown completion stops it. If the configured prefix can't be
 * bound, random localhost ports are tried, for ten attempts in all, and the prefix that binds is
 * written back to the configuration. Each request is dispatched without awaiting it before the
 * next accept, and its response is closed in a finally block.
 */
using System.Net;
using static WelreLio.Sys.Extensions;
using WelreLio.Core;
using VulcanShared.Model;
using System.Reflection;
using WelreLio.Sys.Logging;

namespace Deku.HttpServer;

public class LocalLinkedResourceServer
{
    private static readonly ILogger _logger = LogManager.GetLogger("Deku.HttpServer.LocalLinkedResourceServer");
    // The origin of the app's own page in the BlazorWebView (host 0.0.0.1, which MainPage keeps in
    // the web view); requests from any other origin get no CORS headers here.
    private const string WEB_VIEW_ORIGIN = "https://0.0.0.1";
    private readonly VulcanConfiguration _vulcanConfiguration;
    /// <summary>
    /// Starts from the configuration and is replaced by a random localhost prefix after each failed
    /// bind.
    /// </summary>
    private string _prefix;
    private Controller _controller;

    private HttpListener _listener;
    private bool _isRunning;

    public LocalLinkedResourceServer(VulcanConfiguration vulcanConfiguration, Controller controller, EventBus eventBus)
    {
        _vulcanConfiguration = vulcanConfiguration;
        _prefix = vulcanConfiguration.ResourcePrefix;
        _controller = controller;
        // Subscribing here means constructing the server is enough for it to start once startup
        // completes.
        eventBus.SubscribeToGlobalStatus(GlobalStatusHandlerAsync);
    }

    private async Task GlobalStatusHandlerAsync(object? sender, GlobalStatusEventArgs evt)
    {
        if (evt.Type == GlobalStatusEventArgs.EventType.WillExitApplication || evt.Type == GlobalStatusEventArgs.EventType.SHUTDOWN_COMPLETED)
        {
            Stop();
        }
        else if (evt.Type == GlobalStatusEventArgs.EventType.STARTUP_COMPLETED)
        {
            // Keeps a second startup event from opening a second listener and accept loop.
            if (!_isRunning)
            {
                await StartAsync();
            }
        }
    }

    public async Task StartAsync()
    {
        // The bind and accept loops run inside this task, so awaiting StartAsync, as the status
        // handler does, lasts until the accept loop ends or binding gives up.
        await Task.Run(async () =>
        {
            int tries = 10;
            while (true)
            {
                try
                {
                    // A fresh listener is created on every attempt.
                    _listener = new HttpListener();
                    _listener.Prefixes.Clear();
                    _listener.Prefixes.Add(_prefix + "/");
                    _listener.Start();
                    _isRunning = true;
                    _logger.Info(LogMessage.Create("Listening at " + _prefix));
                    // The prefix that actually bound becomes the configured one, including a
                    // randomly picked port.
                    _vulcanConfiguration.ResourcePrefix = _prefix;
                }
                catch (HttpListenerException listenEx)
                {
                    _listener = null;
                    tries--;
                    _logger.Warn(LogMessage.Create("Exception starting LocalLinkedResourceServer: " + listenEx.Message));
                    if (tries < 1)
                    {
                        _logger.Error(LogMessage.Create("Failed to start LocalLinkedResourceServer after several attempts"));
                        // On the tenth failure the HttpListenerException propagates out of
                        // StartAsync. The first attempt uses the configured prefix and the other
                        // nine use random ports.
                        throw;
                    }
                    // Port is drawn from 10000 to 65535, since the upper bound 65536 is exclusive.
                    _prefix = "http://localhost:" + Random.Shared.Next(10000, 65536).ToString();
                    continue;
                }
                break;
            }

            while (_isRunning)
            {
                try
                {
                    // Not awaited: the loop goes straight back to accepting, and the handler's
                    // task is passed to EnableExceptionLogging with this call site's name.
                    HandleRequestAsync(await _listener.GetContextAsync()).EnableExceptionLogging("LocalLinkedResourceServer.StartAsync");
                }
                catch (Exception ex)
                {
                    _logger.Error(LogMessage.Create("Exception occurred: " + ex.Message));
                }
            }
        });
    }

    private void Stop()
    {
        // The flag is cleared before the listener stops, so the accept loop ends at its next
        // check.
        _isRunning = false;
        _logger.Info(LogMessage.Create("Stopping at " + _prefix));
        _listener?.Stop();
    }

    private async Task HandleRequestAsync(HttpListenerContext context)
    {
        var request = context.Request;
        string lastRequestUrl = request.RawUrl;
        var response = context.Response;
        try
        {
            var origin = request.Headers["Origin"];
            if (origin == WEB_VIEW_ORIGIN)
            {
                response.Headers.Add("Access-Control-Allow-Origin", origin);
                response.Headers.Add("Access-Control-Allow-Credentials", "true"); // Only if you use cookies
                response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");
            }

            // Handle preflight OPTIONS request
            if (request.HttpMethod == "OPTIONS")
            {
                // Preflight requests get 204 with the CORS headers above and are never routed.
                response.StatusCode = 204;
                response.Close();
                return;
            }

            (string identifier, List<string> parameters) = ParseRequest(request);
            // A false result (no matching route, or a required parameter missing) becomes a 404
            // with a short body.
            if (!await InvokeRouteMethodAsync(request, response, identifier, parameters))
            {
                response.StatusCode = 404;
                using (StreamWriter writer = new StreamWriter(response.OutputStream))
                {
                    writer.Write("404 - Not found");
                }
            }
            return;
        }
        catch (Exception e)
        {
            _logger.Error(LogMessage.Create($"Exception serving {lastRequestUrl}:\n{e}"));
            // The client sees a 500, unless the route had already sent its headers or closed the response.
            try
            {
                response.StatusCode = 500;
            }
            catch (InvalidOperationException)
            {
            }
        }
        finally
        {
            try
            {
                // Every response is closed here, including ones a route left open; a failure to
                // close is only logged.
                response.Close();
            }
            catch (Exception e)
            {
                _logger.Error(LogMessage.Create($"Exception closing response for {lastRequestUrl}:\n{e}"));
            }
        }
    }

    private static (string identifier, List<string> parameters) ParseRequest(HttpListenerRequest request)
    {
        // For example, '/image-request/abc/64' gives identifier 'image-request' and parameters
        // 'abc' and '64'. Splitting happens before decoding, so an encoded '%2F' stays inside one
        // parameter. The identifier is not decoded, the query string is ignored, and '/' yields an
        // empty identifier.
        string[] segments = request.Url.AbsolutePath.Trim('/').Split('/');
        string identifier = segments.Length > 0 ? segments[0] : string.Empty;
        var parameters = new List<string>();

        for (int i = 1; i < segments.Length; i++)
        {
            string decoded = WebUtility.UrlDecode(segments[i]);
            parameters.Add(decoded);
        }
        return (identifier, parameters);
    }

    private async Task<bool> InvokeRouteMethodAsync(HttpListenerRequest request, HttpListenerResponse response, string identifier, List<string> parameters)
    {
        // Searches only public methods and takes the first whose attribute identifier equals the
        // segment exactly.
        var methodInfo = _controller.GetType().GetMethods()
            .FirstOrDefault(method => method.GetCustomAttributes(typeof(UrlRouteAttribute), false)
                .Any(attr => ((UrlRouteAttribute)attr).Identifier == identifier));

        if (methodInfo == null)
        {
            _logger.Error(LogMessage.Create("No method found to handle route " + identifier));
            return false;
        }
        else
        {
            var invokeParams = new List<object> { request, response };
            var paramList = methodInfo.GetParameters();
            // Fills arguments after request and response by position from the segments, and drops
            // extra segments. For example, brain-thumb with two segments gets null for
            // dummyImageId, while with one segment the missing userIdString makes this return
            // false.
            for (int i = 2; i < paramList.Length; i++)
            {
                if (i - 1 <= parameters.Count)
                {
                    invokeParams.Add(parameters[i - 2]);
                }
                else
                {
                    if (paramList[i].HasDefaultValue)
                    {
                        invokeParams.Add(paramList[i].DefaultValue!);
                    }
                    else
                    {
                        _logger.Error(LogMessage.Create("Missing parameter: " + paramList[i].Name + " for method " + methodInfo.Name));
                        return false;
                    }
                }
            }
            // Awaiting the task lets an async route's exception reach HandleRequestAsync's catch.
            // Synchronous routes' exceptions arrive wrapped by reflection.
            if (typeof(Task).IsAssignableFrom(methodInfo.ReturnType))
            {
                var asyncCallResult = (Task)methodInfo.Invoke(_controller, invokeParams.ToArray())!;
                await asyncCallResult;
                return true;
            }
            else
            {
                methodInfo.Invoke(_controller, invokeParams.ToArray());
                return true;
            }
        }
    }
}

/// <summary>
/// Marks a Controller method as the handler for one first path segment, matched by exact,
/// case-sensitive string equality.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
internal class UrlRouteAttribute : Attribute
{
    public string Identifier { get; }
    public UrlRouteAttribute(string identifier)
    {
        Identifier = identifier;
    }
}
