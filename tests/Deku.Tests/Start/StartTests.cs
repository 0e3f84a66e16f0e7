using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Deku.Tests.Start;

public class StartTests
{
    // The README's start: examples/DekuHost runs MauiProgram.CreateMauiApp and opens the App's window.
    [Fact]
    public async Task App_StartsAndServesItsPage_BehindTheBetaExpiry()
    {
        var host = AppContext.BaseDirectory.Replace(Path.Combine("tests", "Deku.Tests"), Path.Combine("examples", "DekuHost"));
        var home = Directory.CreateTempSubdirectory("deku-start-").FullName;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();

        var start = new ProcessStartInfo("dotnet", Path.Combine(host, "DekuHost.dll")) { RedirectStandardOutput = true };
        start.Environment["HOME"] = home;
        start.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
        start.Environment["BLAZORWEBVIEW_ADDRESS"] = address;
        using var process = Process.Start(start)!;
        try
        {
            var output = new List<string>();
            var running = false;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            while (!running && await process.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
            {
                output.Add(line);
                running = line.StartsWith("Deku is running at " + address);
            }
            Assert.True(running, string.Join("\n", output));
            // A desktop OS runs the beta build, which expired on 2026-09-15: the app shows the expired screen.
            Assert.Contains(output, l => l.Contains("Not starting. AnotherInstanceIsRunning: False, AppIsExpired: True"));

            using var http = new HttpClient { BaseAddress = new Uri(address) };
            var page = await http.GetStringAsync("/");
            Assert.Contains("<div id=\"app\">", page);
            Assert.Contains("_framework/blazor.webview.js", page);
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("_framework/blazor.webview.js")).StatusCode);
        }
        finally
        {
            process.Kill(true);
            Directory.Delete(home, true);
        }
    }
}
