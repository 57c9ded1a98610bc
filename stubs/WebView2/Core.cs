// Stand-in for Edge WebView2's core (Microsoft.Web.WebView2.Core, Windows only): the members MainForm
// and SelfTest use, run on Debian's chromium, started headless and driven over the DevTools protocol
// on a loopback websocket.
namespace Microsoft.Web.WebView2.Core;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

internal sealed class Cdp
{
    readonly Process _p;
    readonly ClientWebSocket _ws = new();
    readonly SemaphoreSlim _send = new(1, 1);   // one frame on the socket at a time
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode>> _wait = new();
    int _id;
    bool _killed;
    internal string Session;                   // the page's, once attached; every call goes there
    internal Action<string, JsonObject> Event; // the page's events, on the socket's thread
    internal Action Died;

    Cdp(Process p) => _p = p;

    internal static async Task<Cdp> StartAsync(string exe, string dataDir, string args)
    {
        if (!File.Exists(exe)) throw new WebView2RuntimeNotFoundException("No browser at " + exe);
        var p = new Process
        {
            StartInfo = new ProcessStartInfo(exe, "--headless --remote-debugging-port=0 --user-data-dir=\"" + dataDir +
                "\" --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking" +
                " --disable-component-update --disable-sync " + args)
            { UseShellExecute = false, RedirectStandardError = true },
            EnableRaisingEvents = true
        };
        // The port chromium picked is in the line it writes when it listens.
        var url = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        p.ErrorDataReceived += (_, e) =>
        {
            var m = Regex.Match(e.Data ?? "", @"ws://\S+");
            if (m.Success) url.TrySetResult(m.Value);
        };
        p.Exited += (_, _) => url.TrySetException(new Exception("chromium exited"));
        p.Start();
        p.BeginErrorReadLine();
        var c = new Cdp(p);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => c.Kill();
        await c._ws.ConnectAsync(new Uri(await url.Task), CancellationToken.None);
        _ = Task.Run(c.Loop);
        return c;
    }

    internal void Kill()
    {
        _killed = true;
        try { _p.Kill(); } catch { }
    }

    internal async Task<JsonNode> Call(string method, JsonObject args = null)
    {
        int id = Interlocked.Increment(ref _id);
        var done = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        _wait[id] = done;
        var m = new JsonObject { ["id"] = id, ["method"] = method, ["params"] = args ?? new JsonObject() };
        if (Session != null) m["sessionId"] = Session;
        var bytes = Encoding.UTF8.GetBytes(m.ToJsonString());
        await _send.WaitAsync();
        try { await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception e) { _wait.TryRemove(id, out _); throw new Exception("chromium is gone", e); }
        finally { _send.Release(); }
        return await done.Task;
    }

    async Task Loop()
    {
        var buf = new byte[65536];
        var ms = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                ms.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                ms.Position = 0;
                var o = JsonNode.Parse(ms).AsObject();
                ms.SetLength(0);
                if (o["id"] is JsonNode id)
                {
                    if (!_wait.TryRemove((int)id, out var t)) continue;
                    if (o["error"] is JsonNode err) t.TrySetException(new Exception((string)err["message"]));
                    else t.TrySetResult(o["result"]);
                }
                else if (o["sessionId"] != null) Event?.Invoke((string)o["method"], o["params"].AsObject());
            }
        }
        catch { }
        foreach (var t in _wait.Values) t.TrySetException(new Exception("chromium is gone"));
        if (!_killed) Died?.Invoke();
    }
}

public sealed class WebView2RuntimeNotFoundException(string message) : Exception(message);

public sealed class CoreWebView2EnvironmentOptions
{
    public string AdditionalBrowserArguments { get; set; }
}

public sealed class CoreWebView2Environment
{
    internal Cdp Cdp;
    public string BrowserVersionString { get; private set; }

    public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
        string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
    {
        // With no folder given this runs /usr/bin/chromium; WebView2 with a null folder uses the
        // installed WebView2 Runtime.
        var c = await Cdp.StartAsync(Path.Combine(browserExecutableFolder ?? "/usr/bin", "chromium"),
            userDataFolder, options?.AdditionalBrowserArguments);
        var v = await c.Call("Browser.getVersion");
        // The version is chromium's own, the part after the slash in its product string, not a
        // WebView2 Runtime version.
        return new() { Cdp = c, BrowserVersionString = ((string)v["product"]).Split('/').Last() };
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode,
        string ReasonPhrase, string Headers) => new() { Content = Content, Status = StatusCode, Phrase = ReasonPhrase, Headers = Headers };
}

/// <summary>
/// These fields are internal here; WebView2's response exposes Content, Headers, StatusCode and
/// ReasonPhrase as public properties.
/// </summary>
public sealed class CoreWebView2WebResourceResponse
{
    internal Stream Content;
    internal int Status;
    internal string Phrase, Headers;
}

public sealed class CoreWebView2
{
    static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    readonly Cdp _c;
    readonly SynchronizationContext _ui;
    readonly List<(Regex url, CoreWebView2WebResourceContext kind, string pattern)> _filters = [];
    readonly ConcurrentDictionary<string, CoreWebView2DevToolsProtocolEventReceiver> _rx = new();
    string _target, _doc;   // the page's main frame, and its document's request now loading
    int _status;            // that document's HTTP status; -1 once it failed
    internal Action<byte[], int> Frame;

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Environment Environment { get; }
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
    public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs> ScriptDialogOpening;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
    // The DevTools protocol tells of no permission prompt: headless chromium refuses them itself, and
    // autoplay comes from the caller's browser arguments.
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested { add { } remove { } }

    CoreWebView2(CoreWebView2Environment env, SynchronizationContext ui) { Environment = env; _c = env.Cdp; _ui = ui; }

    internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment env)
    {
        // With no current context, the base SynchronizationContext posts to the thread pool, so
        // events then arrive on pool threads rather than on a window's thread as in WebView2.
        var w = new CoreWebView2(env, SynchronizationContext.Current ?? new());
        var c = w._c;
        w._target = (string)(await c.Call("Target.createTarget", new() { ["url"] = "about:blank" }))["targetId"];
        c.Session = (string)(await c.Call("Target.attachToTarget", new() { ["targetId"] = w._target, ["flatten"] = true }))["sessionId"];
        c.Event = w.On;
        c.Died = () => w.Ui(() => w.ProcessFailed?.Invoke(w, new()));
        foreach (var m in new[] { "Page.enable", "Network.enable", "Inspector.enable" }) await c.Call(m);
        await c.Call("Emulation.setFocusEmulationEnabled", new() { ["enabled"] = true });
        await w.Intercept();
        return w;
    }

    // Events reach the caller on its window's thread, as WebView2 raises them.
    internal void Ui(Action a)
    {
        try { _ui.Post(_ => a(), null); } catch { }
    }

    internal Task<JsonNode> Call(string method, JsonObject args = null) => _c.Call(method, args);

    // Every main-frame document is paused too, so that NavigationStarting can cancel it.
    Task Intercept() => _c.Call("Fetch.enable", new()
    {
        ["patterns"] = new JsonArray(_filters.Select(f => (JsonNode)new JsonObject { ["urlPattern"] = f.pattern })
            .Append(new JsonObject { ["urlPattern"] = "*", ["resourceType"] = "Document" }).ToArray())
    });

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
    {
        _filters.Add((new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase),
            ResourceContext, uri));
        _ = Intercept();
    }

    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
        (string)(await _c.Call("Page.addScriptToEvaluateOnNewDocument", new() { ["source"] = javaScript }))["identifier"];

    public void Navigate(string uri) => _ = _c.Call("Page.navigate", new() { ["url"] = uri });

    // The value's JSON text; "null" for undefined and for a script that throws.
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var r = await _c.Call("Runtime.evaluate", new() { ["expression"] = javaScript, ["returnByValue"] = true });
        return r["exceptionDetails"] == null && r["result"]["value"] is JsonNode v ? v.ToJsonString(Plain) : "null";
    }

    public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        var r = await _c.Call("Page.captureScreenshot", new()
            { ["format"] = imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? "png" : "jpeg" });
        var b = Convert.FromBase64String((string)r["data"]);
        await imageStream.WriteAsync(b, 0, b.Length);
    }

    public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) =>
        (await _c.Call(methodName, JsonNode.Parse(parametersAsJson).AsObject())).ToJsonString();

    public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName) =>
        _rx.GetOrAdd(eventName, _ => new());

    // On the socket's thread: anything the caller sees is posted to its thread.
    void On(string m, JsonObject p)
    {
        if (_rx.TryGetValue(m, out var rx)) { string j = p.ToJsonString(); Ui(() => rx.Raise(j)); }
        switch (m)
        {
            case "Fetch.requestPaused": Ui(() => Paused(p)); break;
            case "Page.javascriptDialogOpening": Ui(() => Dialog(p)); break;
            case "Page.windowOpen": Ui(() => Popup((string)p["url"])); break;
            case "Inspector.targetCrashed": Ui(() => ProcessFailed?.Invoke(this, new())); break;
            case "Page.screencastFrame": Frame?.Invoke(Convert.FromBase64String((string)p["data"]), (int)p["sessionId"]); break;
            case "Network.responseReceived" when (string)p["requestId"] == _doc: _status = (int)p["response"]["status"]; break;
            case "Network.loadingFailed" when (string)p["requestId"] == _doc:
                _status = -1;
                Done(false, (bool?)p["canceled"] == true || ((string)p["errorText"]).Contains("ABORTED")
                    ? CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.UnexpectedError, 0);
                break;
            case "Page.loadEventFired" when _status >= 0: Done(true, CoreWebView2WebErrorStatus.Unknown, _status); break;
        }
    }

    void Done(bool ok, CoreWebView2WebErrorStatus why, int status) => Ui(() =>
        NavigationCompleted?.Invoke(this, new() { IsSuccess = ok, WebErrorStatus = why, HttpStatusCode = status }));

    void Paused(JsonObject p)
    {
        string id = (string)p["requestId"], url = (string)p["request"]["url"], type = (string)p["resourceType"];
        if (type == "Document" && (string)p["frameId"] == _target)
        {
            _doc = (string)p["networkId"];
            var n = new CoreWebView2NavigationStartingEventArgs { Uri = url };
            NavigationStarting?.Invoke(this, n);
            if (n.Cancel) { _ = _c.Call("Fetch.failRequest", new() { ["requestId"] = id, ["errorReason"] = "Aborted" }); return; }
        }
        if (!Enum.TryParse(type == "XHR" ? "XmlHttpRequest" : type, true, out CoreWebView2WebResourceContext kind))
            kind = CoreWebView2WebResourceContext.Other;
        var e = new CoreWebView2WebResourceRequestedEventArgs { Request = new() { Uri = url }, ResourceContext = kind };
        if (_filters.Any(f => f.url.IsMatch(url) && (f.kind == 0 || f.kind == kind))) WebResourceRequested?.Invoke(this, e);
        var r = e.Response;
        if (r == null) { _ = _c.Call("Fetch.continueRequest", new() { ["requestId"] = id }); return; }
        var body = new MemoryStream();
        r.Content?.CopyTo(body);
        var headers = new JsonArray();
        foreach (string line in (r.Headers ?? "").Split('\n'))
        {
            int c = line.IndexOf(':');
            if (c > 0) headers.Add(new JsonObject { ["name"] = line.Substring(0, c).Trim(), ["value"] = line.Substring(c + 1).Trim() });
        }
        _ = _c.Call("Fetch.fulfillRequest", new()
        {
            ["requestId"] = id, ["responseCode"] = r.Status, ["responsePhrase"] = r.Phrase,
            ["responseHeaders"] = headers, ["body"] = Convert.ToBase64String(body.ToArray())
        });
    }

    void Dialog(JsonObject p)
    {
        Enum.TryParse((string)p["type"], true, out CoreWebView2ScriptDialogKind kind);
        var e = new CoreWebView2ScriptDialogOpeningEventArgs { Kind = kind, Message = (string)p["message"], Uri = (string)p["url"] };
        // Raised here whatever AreDefaultScriptDialogsEnabled says, unlike WebView2, which raises
        // it only when default dialogs are off.
        ScriptDialogOpening?.Invoke(this, e);
        var a = new JsonObject { ["accept"] = e.Accepted };
        if (e.Accepted) a["promptText"] = e.ResultText ?? "";
        _ = _c.Call("Page.handleJavaScriptDialog", a);
    }

    async void Popup(string url)
    {
        var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = url };
        NewWindowRequested?.Invoke(this, e);
        if (!e.Handled) return;
        // Handled: the window the page opened is closed again.
        foreach (var t in (await _c.Call("Target.getTargets"))["targetInfos"].AsArray())
            if ((string)t["openerId"] == _target) _ = _c.Call("Target.closeTarget", new() { ["targetId"] = (string)t["targetId"] });
    }
}

public sealed class CoreWebView2Settings
{
    // Kept for the caller: headless chromium shows none of these anyway.
    public bool AreDevToolsEnabled { get; set; }
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool AreDefaultScriptDialogsEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool IsZoomControlEnabled { get; set; }
    public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
}

public enum CoreWebView2WebResourceContext
{
    All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, TextTrack, EventSource,
    Websocket, Manifest, SignedExchange, Ping, CspViolationReport, Other
}
public enum CoreWebView2ScriptDialogKind { Alert, Confirm, Prompt, Beforeunload }
public enum CoreWebView2PermissionKind { UnknownPermission, Autoplay = 9 }
public enum CoreWebView2PermissionState { Default, Allow, Deny }
public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
/// <summary>
/// Only three members, keeping WebView2's numbers for them; WebView2 defines the other error
/// statuses between them.
/// </summary>
public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled = 14, UnexpectedError = 16 }

/// <summary>
/// Carries only Uri; WebView2's request also has Method, Headers and Content.
/// </summary>
public sealed class CoreWebView2WebResourceRequest
{
    public string Uri { get; internal set; }
}

public sealed class CoreWebView2WebResourceRequestedEventArgs
{
    public CoreWebView2WebResourceRequest Request { get; internal set; }
    public CoreWebView2WebResourceContext ResourceContext { get; internal set; }
    public CoreWebView2WebResourceResponse Response { get; set; }
}

public sealed class CoreWebView2ScriptDialogOpeningEventArgs
{
    internal bool Accepted;
    public CoreWebView2ScriptDialogKind Kind { get; internal set; }
    public string Message { get; internal set; }
    public string Uri { get; internal set; }
    public string ResultText { get; set; }
    public void Accept() => Accepted = true;
}

public sealed class CoreWebView2NavigationStartingEventArgs
{
    public string Uri { get; internal set; }
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs
{
    public bool IsSuccess { get; internal set; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    public int HttpStatusCode { get; internal set; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs
{
    public string Uri { get; internal set; }
    public bool Handled { get; set; }
}

public sealed class CoreWebView2PermissionRequestedEventArgs
{
    public CoreWebView2PermissionKind PermissionKind { get; internal set; }
    public CoreWebView2PermissionState State { get; set; }
}

/// <summary>
/// Carries nothing here; WebView2's arguments tell, among other things, the ProcessFailedKind.
/// </summary>
public sealed class CoreWebView2ProcessFailedEventArgs;

public sealed class CoreWebView2DevToolsProtocolEventReceivedEventArgs
{
    public string ParameterObjectAsJson { get; internal set; }
}

public sealed class CoreWebView2DevToolsProtocolEventReceiver
{
    public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> DevToolsProtocolEventReceived;
    internal void Raise(string json) => DevToolsProtocolEventReceived?.Invoke(this, new() { ParameterObjectAsJson = json });
}
