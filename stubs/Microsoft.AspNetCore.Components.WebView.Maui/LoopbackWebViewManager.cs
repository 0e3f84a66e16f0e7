// Stand-in for the platform web view behind BlazorWebView (Microsoft.AspNetCore.Components.WebView.Maui):
// a WebViewManager of the served Microsoft.AspNetCore.Components.WebView that serves the host page,
// the static web assets (the entry assembly's *.staticwebassets.runtime.json: _content/<Part>/...,
// _framework/blazor.webview.js) on a loopback address, and carries window.external.sendMessage /
// receiveMessage over a WebSocket, so that a browser shows and drives the components.
// Address: environment variable BLAZORWEBVIEW_ADDRESS, else configuration key BlazorWebView:Address,
// else http://127.0.0.1:5000/ (port 0 picks a free port).
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    internal sealed class LoopbackWebViewManager : WebViewManager
    {
        private const string IpcPath = "/_blazorwebview/ipc";

        // Defines window.external before blazor.webview.js loads; messages go over a WebSocket.
        // "__nav:" frames from the host ask the page to load another address.
        private const string BridgeScript = @"<script>(function(){
var q=[],cb=[],ws=new WebSocket((location.protocol==='https:'?'wss://':'ws://')+location.host+'" + IpcPath + @"');
ws.onopen=function(){q.forEach(function(m){ws.send(m);});q=[];};
ws.onmessage=function(e){if(e.data.indexOf('__nav:')===0){location.href=e.data.substring(6);return;}cb.forEach(function(c){c(e.data);});};
window.external={sendMessage:function(m){if(ws.readyState===1)ws.send(m);else q.push(m);},receiveMessage:function(c){cb.push(c);}};
})();</script>";

        private readonly string _hostPage;
        private readonly string _startPath;
        private readonly BlazorWebView _view;
        private readonly HttpListener _listener = new();
        private Channel<string>? _outgoing;

        public Uri Address { get; }

        public LoopbackWebViewManager(IServiceProvider services, string hostPagePath, string startPath, BlazorWebView view)
            : this(services, ResolveAddress(services), hostPagePath, startPath, view)
        {
        }

        private LoopbackWebViewManager(IServiceProvider services, Uri address, string hostPagePath, string startPath, BlazorWebView view)
            : base(services, new MainThreadDispatcher(), address, CreateFileProvider(hostPagePath), new JSComponentConfigurationStore(), Path.GetFileName(hostPagePath))
        {
            Address = address;
            _hostPage = Path.GetFileName(hostPagePath);
            _startPath = startPath;
            _view = view;
            _listener.Prefixes.Add(address.ToString());
            if (address.Host == "127.0.0.1")
                _listener.Prefixes.Add(new UriBuilder(address) { Host = "localhost" }.Uri.ToString());
        }

        private static Uri ResolveAddress(IServiceProvider services)
        {
            var setting = Environment.GetEnvironmentVariable("BLAZORWEBVIEW_ADDRESS")
                ?? services.GetService<IConfiguration>()?["BlazorWebView:Address"]
                ?? "http://127.0.0.1:5000/";
            var uri = new Uri(setting);
            var port = uri.Port;
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            return new UriBuilder(uri.Scheme, uri.Host, port, "/").Uri;
        }

        private static IFileProvider CreateFileProvider(string hostPagePath)
        {
            var contentRoot = Path.Combine(AppContext.BaseDirectory, Path.GetDirectoryName(hostPagePath) ?? "");
            return Directory.Exists(contentRoot) ? new PhysicalFileProvider(contentRoot) : new NullFileProvider();
        }

        public void Start()
        {
            _listener.Start();
            _ = Task.Run(AcceptLoopAsync);
        }

        private async Task AcceptLoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { continue; }
                _ = Task.Run(() => HandleAsync(context));
            }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                if (request.Url!.AbsolutePath == IpcPath && request.IsWebSocketRequest)
                {
                    var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                    await RunSocketAsync(socket);
                    return;
                }
                if (request.Url.AbsolutePath == "/")
                {
                    response.Redirect(new Uri(Address, _startPath.TrimStart('/')).ToString());
                    response.Close();
                    return;
                }
                var allowFallback = !Path.HasExtension(request.Url.AbsolutePath);
                if (!TryGetResponseContent(request.Url.ToString(), allowFallback, out var status, out var statusMessage, out var content, out var headers))
                {
                    response.StatusCode = 404;
                    response.Close();
                    return;
                }
                response.StatusCode = status;
                foreach (var header in headers)
                    response.AddHeader(header.Key, header.Value);
                using (content)
                {
                    if (headers.TryGetValue("Content-Type", out var type) && type.StartsWith("text/html"))
                    {
                        var html = await new StreamReader(content).ReadToEndAsync();
                        var at = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                        html = at < 0 ? BridgeScript + html : html.Insert(at + "<head>".Length, BridgeScript);
                        var bytes = Encoding.UTF8.GetBytes(html);
                        await response.OutputStream.WriteAsync(bytes);
                    }
                    else
                        await content.CopyToAsync(response.OutputStream);
                }
                response.Close();
            }
            catch (Exception)
            {
                try { response.Abort(); } catch (Exception) { }
            }
        }

        // The latest connected page is the one that receives what the components render.
        private async Task RunSocketAsync(WebSocket socket)
        {
            var outgoing = Channel.CreateUnbounded<string>();
            _outgoing = outgoing;
            var sender = Task.Run(async () =>
            {
                await foreach (var message in outgoing.Reader.ReadAllAsync())
                    await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
            });
            var buffer = new byte[64 * 1024];
            var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    MessageReceived(Address, Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                }
            }
            catch (WebSocketException) { }
            finally
            {
                outgoing.Writer.TryComplete();
                if (_outgoing == outgoing) _outgoing = null;
            }
            try { await sender; } catch (Exception) { }
        }

        protected override void SendMessage(string message) => _outgoing?.Writer.TryWrite(message);

        protected override void NavigateCore(Uri absoluteUri)
        {
            var strategy = _view.OnUrlLoading(absoluteUri, Address);
            if (strategy == UrlLoadingStrategy.OpenInWebView)
                _outgoing?.Writer.TryWrite("__nav:" + absoluteUri);
            else if (strategy == UrlLoadingStrategy.OpenExternally)
                _ = Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(absoluteUri);
        }

        protected override async ValueTask DisposeAsyncCore()
        {
            _listener.Close();
            await base.DisposeAsyncCore();
        }
    }
}
