// Stands in for Microsoft.Web.WebView2.Core (the WebView2 browser control) on non-Windows builds:
// the folder mapped to a virtual host is served on a loopback HTTP port, so the page runs in any
// browser; its window.chrome.webview posts here and receives what PostWebMessageAsJson sends.
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

public sealed class CoreWebView2Environment
{
    /// <summary>The page's browser keeps its own profile, so the folders are not used.</summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
        Task.FromResult(new CoreWebView2Environment());
}

public sealed class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
    public string WebMessageAsJson { get; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
    public string Uri { get; }
    public bool Handled { get; set; }
}

public sealed class CoreWebView2
{
    private readonly Func<Action, bool> _onUiThread;
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, string> _hosts = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<BlockingCollection<string>> _clients = new();
    private string? _folder;

    /// <summary>Loopback port from GALSAVAN_UI_PORT, else 8091.</summary>
    private readonly int _port = int.TryParse(Environment.GetEnvironmentVariable("GALSAVAN_UI_PORT"), out var p) ? p : 8091;
    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

    /// <param name="onUiThread">Runs an action on the control's UI thread; false when it can't.</param>
    internal CoreWebView2(Func<Action, bool> onUiThread)
    {
        _onUiThread = onUiThread;
        _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
        _listener.Start();
        new Thread(Serve) { IsBackground = true, Name = "webview2 stand-in" }.Start();
    }

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
        _hosts[hostName] = folderPath;

    /// <summary>Serves the mapped folder of the URI's host and prints the loopback address of the page.</summary>
    public void Navigate(string uri)
    {
        var u = new Uri(uri);
        _folder = _hosts.TryGetValue(u.Host, out var f) ? f : null;
        Console.WriteLine($"UI: http://127.0.0.1:{_port}{u.PathAndQuery}");
    }

    /// <summary>Sent to every page connected to the event stream; pages not connected miss it, as before a real page loads.</summary>
    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        lock (_clients) foreach (var c in _clients) c.TryAdd(webMessageAsJson);
    }

    /// <summary>Called when the control is disposed: the port is closed and the event streams end.</summary>
    internal void Stop()
    {
        try { _listener.Close(); } catch { }
        lock (_clients) foreach (var c in _clients) c.CompleteAdding();
    }

    private void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); } catch { return; }
            new Thread(() => { try { Handle(ctx); } catch { } finally { try { ctx.Response.Close(); } catch { } } }) { IsBackground = true }.Start();
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        var path = Uri.UnescapeDataString(req.Url.AbsolutePath);
        switch (path)
        {
            case "/__webview2/post":
                var json = ReadBody(req);
                _onUiThread(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json)));
                res.StatusCode = 204;
                return;
            case "/__webview2/newwindow":
                var args = new CoreWebView2NewWindowRequestedEventArgs(ReadBody(req));
                var done = new ManualResetEventSlim();
                if (_onUiThread(() => { try { NewWindowRequested?.Invoke(this, args); } finally { done.Set(); } })) done.Wait(10000);
                Write(res, "text/plain", Encoding.UTF8.GetBytes(args.Handled ? "handled" : "open"));
                return;
            case "/__webview2/events":
                Events(res);
                return;
            case "/__webview2.js":
                Write(res, "text/javascript", Bridge());
                return;
        }
        var file = _folder == null ? null : Path.GetFullPath(Path.Combine(_folder, path.TrimStart('/')));
        if (file == null || !file.StartsWith(Path.GetFullPath(_folder!)) || !File.Exists(file)) { res.StatusCode = 404; return; }
        var ext = Path.GetExtension(file).ToLowerInvariant();
        var bytes = File.ReadAllBytes(file);
        if (ext is ".html" or ".htm") bytes = Inject(bytes);
        Write(res, Types.TryGetValue(ext, out var type) ? type : "application/octet-stream", bytes);
    }

    /// <summary>The bridge script goes first in the page, so window.chrome.webview exists before the page's own scripts run.</summary>
    private static byte[] Inject(byte[] html)
    {
        var text = Encoding.UTF8.GetString(html);
        const string tag = "<script src=\"/__webview2.js\"></script>";
        var head = text.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
        text = head >= 0 ? text.Insert(head + 6, tag) : tag + text;
        return Encoding.UTF8.GetBytes(text);
    }

    private void Events(HttpListenerResponse res)
    {
        res.ContentType = "text/event-stream";
        res.Headers["Cache-Control"] = "no-cache";
        res.SendChunked = true;
        var queue = new BlockingCollection<string>();
        lock (_clients) _clients.Add(queue);
        try
        {
            var output = res.OutputStream;
            Send(output, ": connected\n\n");
            while (!queue.IsCompleted)
                // A comment every 15 s keeps the stream open and finds pages that went away.
                Send(output, queue.TryTake(out var msg, 15000) ? "data: " + msg.Replace("\n", "\ndata: ") + "\n\n" : ": ping\n\n");
        }
        catch (Exception) { }
        finally { lock (_clients) _clients.Remove(queue); }
    }

    private static void Send(Stream output, string text)
    {
        var b = Encoding.UTF8.GetBytes(text);
        output.Write(b, 0, b.Length);
        output.Flush();
    }

    private static string ReadBody(HttpListenerRequest req)
    {
        using var r = new StreamReader(req.InputStream, Encoding.UTF8);
        return r.ReadToEnd();
    }

    private static void Write(HttpListenerResponse res, string type, byte[] bytes)
    {
        res.ContentType = type;
        res.Headers["Cache-Control"] = "no-store";
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes, 0, bytes.Length);
    }

    private static byte[] Bridge()
    {
        using var s = typeof(CoreWebView2).Assembly.GetManifestResourceStream("bridge.js")!;
        using var m = new MemoryStream();
        s.CopyTo(m);
        return m.ToArray();
    }

    private static readonly Dictionary<string, string> Types = new()
    {
        [".html"] = "text/html; charset=utf-8", [".htm"] = "text/html; charset=utf-8", [".css"] = "text/css; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8", [".json"] = "application/json", [".svg"] = "image/svg+xml",
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".ico"] = "image/x-icon", [".woff2"] = "font/woff2",
        [".ogg"] = "audio/ogg", [".wav"] = "audio/wav",
    };
}
