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
            async Task<HttpResponseMessage> PreflightAsync(string origin)
            {
                var request = new HttpRequestMessage(HttpMethod.Options, prefix + "/file-display/" + Guid.NewGuid());
                request.Headers.Add("Origin", origin);
                request.Headers.Add("Access-Control-Request-Method", "GET");
                return await http.SendAsync(request);
            }
            await TestEnvironment.WaitForAsync(async () =>
            {
                try { await PreflightAsync("https://0.0.0.1"); return true; }
                catch (HttpRequestException) { return false; }
            });

            var own = await PreflightAsync("https://0.0.0.1");
            Assert.Equal("https://0.0.0.1", Assert.Single(own.Headers.GetValues("Access-Control-Allow-Origin")));
            var other = await PreflightAsync("http://127.0.0.1:8080");
            Assert.False(other.Headers.Contains("Access-Control-Allow-Origin"));
        }
        finally
        {
            await eventBus.FireGlobalStatusAsync(new GlobalStatusEventArgs(GlobalStatusEventArgs.EventType.WillExitApplication));
        }
    }
}
