using System.Net;
using System.Net.Sockets;
using Deku.HttpServer;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Model;
using WelreLio.Core;
using Xunit;

namespace Deku.Tests.Deku;

public class LocalLinkedResourceServerTests
{
    // The app's web view may read the local resources from script; a page of another origin, here
    // another local web page, gets no CORS grant.
    [Fact]
    public async Task Preflight_IsGrantedToTheWebViewOriginOnly()
    {
        await RunServerAsync(async (http, prefix) =>
        {
            async Task<HttpResponseMessage> PreflightAsync(string origin)
            {
                var request = new HttpRequestMessage(HttpMethod.Options, prefix + "/file-display/" + Guid.NewGuid());
                request.Headers.Add("Origin", origin);
                request.Headers.Add("Access-Control-Request-Method", "GET");
                return await http.SendAsync(request);
            }

            var own = await PreflightAsync("https://0.0.0.1");
            Assert.Equal("https://0.0.0.1", Assert.Single(own.Headers.GetValues("Access-Control-Allow-Origin")));
            var other = await PreflightAsync("http://127.0.0.1:8080");
            Assert.False(other.Headers.Contains("Access-Control-Allow-Origin"));
        });
    }

    // A route that fails (file-display with a malformed id) answers 500, not an empty 200.
    [Fact]
    public async Task RouteThatThrows_AnswersServerError()
    {
        await RunServerAsync(async (http, prefix) =>
            Assert.Equal(HttpStatusCode.InternalServerError, (await http.GetAsync(prefix + "/file-display/not-an-id")).StatusCode));
    }

    private static async Task RunServerAsync(Func<HttpClient, string, Task> test)
    {
        await using var context = await TestEnvironment.CreateAppContextAsync();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        var eventBus = new EventBus();
        var server = new LocalLinkedResourceServer(new VulcanConfiguration { ResourcePrefix = prefix },
            ActivatorUtilities.CreateInstance<Controller>(context.Services), eventBus);
        _ = server.StartAsync();
        try
        {
            using var http = new HttpClient();
            await TestEnvironment.WaitForAsync(async () =>
            {
                try { await http.SendAsync(new HttpRequestMessage(HttpMethod.Options, prefix + "/")); return true; }
                catch (HttpRequestException) { return false; }
            });
            await test(http, prefix);
        }
        finally
        {
            await eventBus.FireGlobalStatusAsync(new GlobalStatusEventArgs(GlobalStatusEventArgs.EventType.WillExitApplication));
        }
    }
}
