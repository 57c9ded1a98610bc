/*
 * Hosts the whole interface as bundled web pages inside a WebView2 control and bridges them to the
 * audio engine, music player, phone link and recordings folder. The page calls in through prompt()
 * with an "MFA:"-prefixed JSON array. OnPrompt parses it, Call dispatches it, and the answer goes
 * back as the prompt's result text. Later, JSON objects are pushed to window.MF_on through Emit.
 * Engine, music, phone, theme and device callbacks may arrive off the UI thread and are posted
 * back with Later before they touch the form. Nothing is emitted until the page's init call sets
 * _ready, and from then on a ticker streams meters and playback at a rate RestartTicker picks.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Valnovik.Common;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MicFlow;

/// The whole app window. The interface is HTML + CSS + js run inside WebView2 under
/// app.micflow/ - served from the copy bundled here, not a network. This file is the
/// bridge and the shell around it.
internal sealed class MainForm : Form
{
  // The test folder, or null outside --test.
  private readonly string _testDir;

  // ---- web -------------------------------------------------------------------------
  // The whole interface runs off the files bundled inside the program, served under an
  // app.micflow origin. Nothing is fetched from the network. The page talks back through
  // prompt calls only.
  private const string Origin = "https://app.micflow/";
  /// <summary>
  /// Null until StartWebAsync has created the browser; OnWebFile, Emit and Js check it, so calls
  /// made earlier do nothing or give "null".
  /// </summary>
  private CoreWebView2 _core;

  // ---- shell ------------------------------------------------------------------------

  private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
  /// <summary>
  /// Left click reopens the window and the menu is rebuilt by RefreshTray; the icon is not shown
  /// under --test.
  /// </summary>
  private readonly NotifyIcon _tray;
  /// <summary>
  /// Cleared and refilled by RefreshTray whenever the live state or the language changes, so no
  /// item is ever updated in place.
  /// </summary>
  private readonly ContextMenuStrip _menu = new();
  /// <summary>
  /// Drives OnTick; RestartTicker switches its interval between 600 and 70 ms.
  /// </summary>
  private readonly System.Windows.Forms.Timer _ticker = new() { Interval = 600 };
  /// <summary>
  /// _ready is set by the page's init call and cleared when the browser process fails. _quitting
  /// lets OnFormClosing close for real. _hintShown limits the tray balloon to once per run.
  /// _lastSilent holds the silence flag last reported, so OnTick sends only changes.
  /// </summary>
  private bool _ready, _quitting, _hintShown, _lastSilent;

  // The web assets among the embedded resources, by their path under web/.
  private static readonly Dictionary<string, string> WebFiles =
    typeof(MainForm).Assembly.GetManifestResourceNames()
      .Where(n => n.StartsWith("web/", StringComparison.Ordinal))
      .ToDictionary(n => n.Substring("web/".Length).Replace('\\', '/'), n => n,
                    StringComparer.OrdinalIgnoreCase);

  // ---- engine + services (wired in) --------------------------------------------------

  private Preview _preview;                         // playing a recording through the output
  /// <summary>
  /// Empty when nothing plays; it goes to the page as "previewing" and is compared by name when a
  /// recording is deleted.
  /// </summary>
  private string _playing = "";                     // its file name
  private DeviceWatch _watch;                       // a mic or a speaker appears or goes

  // A re-check is due and has not run yet. Several callbacks can ask for one at once,
  // so they collapse into a single 500 ms check.
  private readonly System.Windows.Forms.Timer _devTimer = new() { Interval = 500 };

  // ---- test hook ----------------------------------------------------------------------

  internal SelfTest Test;                        // set only in --test mode
  /// <summary>
  /// Counts every script dialog the page opens, bridge call or not.
  /// </summary>
  internal int PromptCount;

  // What the page did since startup, kept for --test.
  internal string NavLog = "";
  /// <summary>
  /// Filled from DevTools log, exception and console events, which are subscribed only when a
  /// SelfTest exists.
  /// </summary>
  internal string ConsoleLog = "";

  /// <summary>
  /// Sets up the window, tray and every callback before a handle exists. The browser starts later
  /// in OnHandleCreated, because Later can only post to a form that has a handle.
  /// </summary>
  public MainForm(string testDir)
  {
    _testDir = testDir;
    Program.Ui = this;

    Text = "MicFlow";
    AutoScaleDimensions = new SizeF(96f, 96f);
    // Sizes below are given for 96 DPI and scale with the monitor; at 144 DPI the 1000×720 client
    // area becomes 1500×1080.
    AutoScaleMode = AutoScaleMode.Dpi;
    ClientSize = new Size(1000, 720);
    MinimumSize = new Size(440, 660);
    StartPosition = FormStartPosition.CenterScreen;
    Icon = AppIcon.ForWindow();
    // The background a frame of the page paints is the one it will paint anyway.
    bool dark = ThemeDark();
    BackColor = Bg(dark);
    _web.DefaultBackgroundColor = Bg(dark);
    Controls.Add(_web);

    if (testDir != null)
    {
      // Out of the way, not off-screen: WebView2 renders only what it believes is on a
      // monitor, so a window parked far away makes a page capture come back black.
      StartPosition = FormStartPosition.Manual;
      Location = new Point(40, 40);
      // Under --test the window also stays out of the taskbar.
      ShowInTaskbar = false;
    }

    _tray = new NotifyIcon
    {
      Text = "MicFlow",
      // Loaded from the resource at the size the tray actually uses.
      Icon = SmallIcon(),
      Visible = testDir == null,
      ContextMenuStrip = _menu
    };
    // Only the left button opens the window; the right button is left to the context menu.
    _tray.MouseUp += (_, e) => { if (e.Button == MouseButtons.Left) ShowWindow(); };
    // Builds the menu once now from the engine's current state and the current language.
    RefreshTray();

    // The data folder is created before the saved preferences are handed to the engine.
    Directory.CreateDirectory(Paths.Data);
    // The engine gets its Config from the stored preferences before the page or the tray can start
    // it.
    Engine.Shared.Settings(Prefs.Get());

    // Every engine event crosses to here.
    Engine.Shared.OnEvent = (t, d) => Later(() => EngineEvent(t, d));
    // A music change sends a full state tagged "music" and may move the ticker to its fast rate.
    Music.Shared.OnChange = () => Later(() => { Emit(State("music", "")); RestartTicker(); });
    Phone.Shared.OnChange = () => Later(() =>
      Emit(new JsonObject { ["type"] = "phone", ["phone"] = Phone.Shared.Json }));
    // When a phone search turns up an address, it is saved. A running engine that takes its input
    // from the phone is reopened so it uses the new address.
    Phone.Shared.Found = a => Later(() =>
    {
      SavePhone(a);
      if (Engine.Shared.Wanted && Engine.Shared.Config.InKey == "phone") Engine.Shared.Reopen();
    });
    _ticker.Tick += (_, _) => OnTick();

    // A freshly opened endpoint keeps settling after it fires - its driver is not ready for
    // a second or two - so the check the page sees is always the last of several.
    _devTimer.Tick += (_, _) =>
    {
      // Stopped first, so a burst of device callbacks leads to exactly one check.
      _devTimer.Stop();
      Emit(new JsonObject { ["type"] = "devices", ["devices"] = Devices.Json() });
      // After the device list goes out, the engine is reopened only if its current route no longer
      // holds.
      if (Engine.Shared.RouteStale()) Engine.Shared.Reopen();
    };

    // The OS theme can change while the app is open.
    ValnovikTheme.Changed += (_, _) => Later(() =>
    {
      // The page gets the raw OS setting. ApplyTheme then recolours the window, which changes only
      // when the saved theme follows the system.
      Emit(new JsonObject { ["type"] = "system", ["dark"] = ValnovikTheme.ReadIsDark() });
      ApplyTheme();
    });

    if (testDir != null) Test = new SelfTest(this, testDir);
  }

  /// <summary>
  /// Falls back to the stock application icon when the resource is missing or reading it throws.
  /// </summary>
  private static Icon SmallIcon()
  {
    try
    {
      using var s = typeof(MainForm).Assembly.GetManifestResourceStream("app.ico");
      if (s != null) return new Icon(s, SystemInformation.SmallIconSize);
    }
    catch { }
    return SystemIcons.Application;
  }

  /// <summary>
  /// Posts work to the UI thread without waiting for it. Work posted before the handle exists or
  /// after disposal is dropped. A BeginInvoke that throws while the form closes is swallowed, so
  /// callers on any thread never see an exception.
  /// </summary>
  internal void Later(Action a)
  {
    try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch { }
  }

  /// <summary>
  /// ApplyTheme runs here because the dark title bar needs a window handle, which the constructor
  /// did not have yet.
  /// </summary>
  protected override void OnHandleCreated(EventArgs e)
  {
    base.OnHandleCreated(e);
    ApplyTheme();

    // A mic or a speaker that appears or goes restarts the pending re-check.
    try
    {
      // Each device callback restarts _devTimer, so a burst of arrivals and removals produces one
      // check 500 ms after the last of them.
      _watch = new DeviceWatch(() => Later(() =>
      {
        _devTimer.Stop();
        _devTimer.Start();
      }));
      // If setting up the watch throws, start-up goes on without device notifications.
      Devices.En.RegisterEndpointNotificationCallback(_watch);
    }
    catch { }
    // Started without waiting on it; the method catches and reports its own failures.
    StartWebAsync();
  }

  /// <summary>
  /// A saved theme of "dark" forces dark, and "system" or an empty value follows the OS. Any other
  /// value, such as "light", gives light.
  /// </summary>
  private static bool ThemeDark()
  {
    string t = Prefs.Str("theme");
    return t == "dark" || ((t == "system" || t.Length == 0) && ValnovikTheme.ReadIsDark());
  }

  private static Color Bg(bool dark) => dark
    ? Color.FromArgb(0x0C, 0x0A, 0x0E) : Color.FromArgb(0xF8, 0xF7, 0xF9);

  private void ApplyTheme()
  {
    bool dark = ThemeDark();
    BackColor = Bg(dark);
    _web.DefaultBackgroundColor = Bg(dark);
    // The title bar can only be recoloured once a handle exists; before that only the background
    // colours change.
    if (IsHandleCreated) ValnovikNative.UseDarkTitleBar(Handle, dark);
  }

  // ---- tray -------------------------------------------------------------------

  private void RefreshTray()
  {
    bool going = Engine.Shared.Wanted;
    _tray.Text = going ? Prefs.W("MicFlow is live", "MicFlow يبث الآن") : "MicFlow";
    _menu.Items.Clear();
    // The menu flows right to left when the preferences select Arabic.
    _menu.RightToLeft = Prefs.Arabic ? RightToLeft.Yes : RightToLeft.No;
    _menu.Items.Add(going ? Prefs.W("Stop", "إيقاف")
                          : Prefs.W("Go live", "ابدأ البث"), null, (_, _) =>
    {
      // Wanted is read again at click time, because the menu text may be stale by then.
      if (Engine.Shared.Wanted) { Engine.Shared.Stop(); RefreshTray(); } else StartLive();
    });
    _menu.Items.Add(Prefs.W("Show MicFlow", "إظهار MicFlow"), null, (_, _) => ShowWindow());
    _menu.Items.Add(new ToolStripSeparator());
    _menu.Items.Add(Prefs.W("Quit MicFlow", "إنهاء MicFlow"), null, (_, _) => Quit());
  }

  /// <summary>
  /// Works from hidden, minimized or background states: it shows, then restores, then activates.
  /// </summary>
  internal void ShowWindow()
  {
    if (!Visible) Show();
    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
    Activate();
    BringToFront();
  }

  protected override void OnFormClosing(FormClosingEventArgs e)
  {
    // Hide to the tray instead of quitting while the engine runs - the broadcast has to
    // stay alive. Quitting from the tray menu closes it for real.
    if (!_quitting && e.CloseReason == CloseReason.UserClosing && Engine.Shared.Wanted)
    {
      // Cancelling keeps the form and its WebView2 alive, so reopening from the tray shows the
      // same page without reloading it.
      e.Cancel = true;
      Hide();
      if (!_hintShown)
      {
        _hintShown = true;
        _tray.ShowBalloonTip(4000, "MicFlow",
          Prefs.W("MicFlow is still live. Click its icon here to open it.",
          "MicFlow ما زال يبث. انقر أيقونته هنا لفتحه."), ToolTipIcon.None);
      }
      return;
    }
    // Every other close, such as Quit, a system shutdown or a close while nothing is live, falls
    // through to a full Shutdown.
    base.OnFormClosing(e);
    Shutdown();
  }

  /// <summary>
  /// The engine stop and the callback removal are each wrapped, so a failure in one does not keep
  /// the tray icon from being hidden and disposed.
  /// </summary>
  private void Shutdown()
  {
    _ticker.Stop();
    try { Engine.Shared.Stop(); } catch { }
    StopPreview();
    Music.Shared.Forget();
    try { if (_watch != null) Devices.En.UnregisterEndpointNotificationCallback(_watch); } catch { }
    _tray.Visible = false;
    _tray.Dispose();
  }

  /// <summary>
  /// Setting _quitting before Close makes OnFormClosing skip the hide-to-tray branch.
  /// </summary>
  internal void Quit()
  {
    _quitting = true;
    Close();
  }

  // ---- web (the whole interface) ----------------------------------------------------

  private static string TypeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
  {
    ".html" => "text/html; charset=utf-8",
    ".js" or ".mjs" => "text/javascript; charset=utf-8",
    ".css" => "text/css; charset=utf-8",
    ".json" => "application/json",
    ".svg" => "image/svg+xml",
    ".png" => "image/png",
    ".jpeg" or ".jpg" => "image/jpeg",
    ".webp" => "image/webp",
    ".otf" => "font/otf",
    ".ttf" => "font/ttf",
    ".woff" => "font/woff",
    ".woff2" => "font/woff2",
    ".ico" => "image/x-icon",
    _ => "application/octet-stream",
  };

  /// <summary>
  /// Serves every request under the app origin from the embedded web/ resources. The URL path is
  /// unescaped and loses its leading slash, so /css/a%20b.css looks up "css/a b.css". An empty path
  /// means index.html, and the lookup ignores case. A hit is returned with its content type and
  /// no-store caching; a miss gets an empty 404.
  /// </summary>
  private void OnWebFile(object sender, CoreWebView2WebResourceRequestedEventArgs e)
  {
    // Requests outside the origin are left to the browser untouched.
    if (_core == null || !e.Request.Uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) return;
    if (Test != null) NavLog += "get " + e.Request.Uri.Substring(Origin.Length) + " (" + e.ResourceContext + "); ";
    string path = Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var url)
      ? Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/') : "";
    if (path.Length == 0) path = "index.html";
    if (WebFiles.TryGetValue(path, out string resource))
    {
      var src = typeof(MainForm).Assembly.GetManifestResourceStream(resource);
      if (src != null)
      {
        var ms = new MemoryStream();
        // The resource stream is closed here; the response gets its own in-memory copy, rewound to
        // the start.
        using (src) src.CopyTo(ms);
        ms.Position = 0;
        e.Response = _core.Environment.CreateWebResourceResponse(
          ms, 200, "OK",
          "Content-Type: " + TypeOf(path) + "\r\nAccess-Control-Allow-Origin: *\r\nCache-Control: no-store");
        return;
      }
    }
    e.Response = _core.Environment.CreateWebResourceResponse(null, 404, "Not Found",
      "Content-Type: text/plain");
  }

  /// <summary>
  /// Creates the browser environment, locks down its settings, installs the resource handler, the
  /// bridge script and the navigation rules, then loads index.html. The order matters. The request
  /// filter, WebResourceRequested and the document-created script must be in place before Navigate.
  /// Otherwise the first page would load without its files or without window.MFA.
  /// </summary>
  private async Task StartWebAsync()
  {
    try
    {
      // Under --test the browser data lives in the test folder.
      string dir = _testDir != null
        ? Path.Combine(_testDir, "WebView2")
        : Path.Combine(AppPaths.ForCurrentUser(Program.Product).LocalDataDir, "WebView2");
      // Under --test the profile lives in the test folder; otherwise it lives in the user's local
      // data folder.
      Directory.CreateDirectory(dir);
      // The page may start audio without a user click.
      var opts = new CoreWebView2EnvironmentOptions
      { AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required" };
      CoreWebView2Environment env =
        await CoreWebView2Environment.CreateAsync(null, dir, opts);
      await _web.EnsureCoreWebView2Async(env);
      _core = _web.CoreWebView2;
      // The browser's own menus, zoom, shortcuts and autofill are not part of the product.
      _core.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("MICFLOW_INSPECT") == "1";
      _core.Settings.AreDefaultContextMenusEnabled = false;
      // With default dialogs off, prompt() raises ScriptDialogOpening instead of showing a box,
      // which is what lets OnPrompt answer bridge calls.
      _core.Settings.AreDefaultScriptDialogsEnabled = false;
      _core.Settings.IsStatusBarEnabled = false;
      _core.Settings.IsZoomControlEnabled = false;
      _core.Settings.AreBrowserAcceleratorKeysEnabled = false;
      _core.Settings.IsPasswordAutosaveEnabled = false;
      _core.Settings.IsGeneralAutofillEnabled = false;
      if (Test != null)
      {
        // Every page error and console line, on the channel the tests read.
        try
        {
          // Both domains must be enabled before their events are delivered. A failure is only
          // written to NavLog.
          await _core.CallDevToolsProtocolMethodAsync("Log.enable", "{}");
          await _core.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");
          _core.GetDevToolsProtocolEventReceiver("Log.entryAdded").DevToolsProtocolEventReceived +=
            (_, e) => ConsoleLog += "log " + e.ParameterObjectAsJson + "\n";
          _core.GetDevToolsProtocolEventReceiver("Runtime.exceptionThrown").DevToolsProtocolEventReceived +=
            (_, e) => ConsoleLog += "exception " + e.ParameterObjectAsJson + "\n";
          _core.GetDevToolsProtocolEventReceiver("Runtime.consoleAPICalled").DevToolsProtocolEventReceived +=
            (_, e) => ConsoleLog += "console " + e.ParameterObjectAsJson + "\n";
        }
        catch (Exception ex) { NavLog += "devtools: " + ex.Message + "; "; }
      }
      // Routes every request under the origin, of every resource kind, to OnWebFile.
      _core.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
      _core.WebResourceRequested += OnWebFile;
      await _core.AddScriptToExecuteOnDocumentCreatedAsync(Shim);
      _core.ScriptDialogOpening += OnPrompt;
      // Navigation results are appended to NavLog in every mode, not only under --test.
      _core.NavigationCompleted += (_, e) =>
        NavLog += "nav " + e.IsSuccess + " " + e.WebErrorStatus + " " + e.HttpStatusCode + "; ";
      NavLog += "runtime " + env.BrowserVersionString + "; ";
      // Only the app origin may load in the view. Other http, https and mailto targets are
      // cancelled and handed to Browser.Open; any other scheme is simply cancelled.
      _core.NavigationStarting += (_, e) =>
      {
        if (e.Uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) return;
        e.Cancel = true;
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) &&
            (u.Scheme == "http" || u.Scheme == "https" || u.Scheme == "mailto"))
          Browser.Open(u.ToString(), this);
      };
      // No popup window ever opens. http and https targets go to Browser.Open and everything else,
      // mailto included, is dropped.
      _core.NewWindowRequested += (_, e) =>
      {
        e.Handled = true;
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) &&
            (u.Scheme == "http" || u.Scheme == "https"))
          Browser.Open(u.ToString(), this);
      };
      // Autoplay is the only permission granted; every other kind, such as microphone or
      // notifications, is denied.
      _core.PermissionRequested += (_, e) =>
        e.State = e.PermissionKind == CoreWebView2PermissionKind.Autoplay
          ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
      // _ready drops so nothing is emitted to a dead page. The reload runs the page's init again,
      // which sets it back.
      _core.ProcessFailed += (_, _) =>
      {
        _ready = false;
        Later(() => _core?.Navigate(Origin + "index.html"));
      };
      // Straight from the bundle - there is no server and no state to wait for.
      _core.Navigate(Origin + "index.html");
    }
    catch (Exception ex) when (ex is WebView2RuntimeNotFoundException || ex is FileNotFoundException)
    {
      // Under --test a missing runtime fails the run and ends it instead of showing the download
      // offer.
      if (Test != null) { Test.Fail("WebView2 missing: " + ex.Message); Test.Finish(); return; }
      if (MessageBox.Show(this,
        Prefs.W("MicFlow needs Microsoft Edge WebView2, a free part of Windows. Open the download page?",
                "يحتاج MicFlow إلى Microsoft Edge WebView2، وهو جزء مجاني من ويندوز. هل تفتح صفحة التنزيل؟"),
        "MicFlow", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
        Browser.Open(
          "https://developer.microsoft.com/microsoft-edge/webview2/", this);
    }
    catch (Exception ex) { Test?.Fail("start: " + ex.Message); }
  }


  // The entry script: a page error is recorded, and window.MFA calls the host through prompt.
  private const string Shim = """
  (() => {
    if (location.origin !== "https://app.micflow") return;
    addEventListener("error", (e) => { const t = e.target && (e.target.src || e.target.href); window.__mfErr = (window.__mfErr || "") + (t ? "load failed: " + t : e.message + " @" + e.filename + ":" + e.lineno) + "\n"; }, true);
    addEventListener("unhandledrejection", (e) => { window.__mfErr = (window.__mfErr || "") + "promise: " + e.reason + "\n"; });
    const C = (m, a) => prompt("MFA:" + JSON.stringify([m].concat(a)));
    window.MFA = {
      init: () => C("init", []), set: (p) => { C("set", [p]); }, start: () => { C("start", []); }, stop: () => { C("stop", []); },
      devices: () => C("devices", []), music: (c, a) => { C("music", [c, Number(a) || 0]); }, link: (u) => C("link", [u]) === "true",
      rec: (c, n) => C("rec", [c, n || ""]), share: () => C("share", []), ask: (w) => { C("ask", [w]); }, open: (w) => { C("open", [w]); },
      quit: () => { C("quit", []); }, phone: (c, a) => { C("phone", [c, a || ""]); },
    };
  })();
  """;

  /// <summary>
  /// Answers bridge calls. Only a prompt whose text starts "MFA:" and whose page is on the app
  /// origin is handled; any other prompt returns without being accepted. The rest of the text must
  /// be a non-empty JSON array whose first item is the method name. For example,
  /// MFA:["music","seek",42] reaches Call with m = "music" and the whole array, so arguments start
  /// at index 1. A null answer leaves the prompt unaccepted.
  /// </summary>
  private void OnPrompt(object sender, CoreWebView2ScriptDialogOpeningEventArgs e)
  {
    PromptCount++;
    if (e.Kind != CoreWebView2ScriptDialogKind.Prompt || !e.Message.StartsWith("MFA:", StringComparison.Ordinal) ||
        !e.Uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) return;
    try
    {
      // Malformed JSON throws inside Parse, and a non-string method name throws in GetValue; both
      // only produce a note for tests.
      if (JsonNode.Parse(e.Message.Substring(4)) is not JsonArray a || a.Count == 0) return;
      string m = a[0]?.GetValue<string>() ?? "";
      string r = Call(m, a);
      if (r != null) { e.ResultText = r; e.Accept(); }
    }
    catch (Exception ex) { Test?.Note("call failed: " + ex.Message); }
  }

  /// <summary>
  /// Pushes one JSON message into the page by calling window.MF_on. The object is serialized, then
  /// serialized again as a JSON string literal, so the script receives a string to parse, and
  /// quotes or line breaks in values cannot break the script. Calls from other threads re-post
  /// themselves. Messages before init or after a process failure are dropped.
  /// </summary>
  internal void Emit(JsonObject o)
  {
    if (InvokeRequired) { Later(() => Emit(o)); return; }
    if (!_ready || _core == null) return;
    string message = "window.MF_on&&MF_on(" + JsonSerializer.Serialize(o.ToJsonString()) + ")";
    try { _core.ExecuteScriptAsync(message); } catch { }
  }

  /// <summary>
  /// Gives "null" instead of failing while the browser does not exist yet.
  /// </summary>
  internal Task<string> Js(string code) =>
    _core?.ExecuteScriptAsync(code) ?? Task.FromResult("null");

  /// <summary>
  /// Writes a PNG of the current view into the caller's stream; it needs the browser to exist.
  /// </summary>
  internal Task CaptureAsync(Stream s) =>
    _core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, s);

  /// <summary>
  /// recSaved sends the refreshed list with the saved name. route reopens the engine only while
  /// live is wanted. recBusy is dropped. Every other event goes out as a full state carrying the
  /// event name and detail. The tray and ticker are refreshed after each event, since live or
  /// recording may have changed.
  /// </summary>
  private void EngineEvent(string t, string d)
  {
    // Nothing here decides how to react - that is the page's.
    switch (t)
    {
      case "recSaved":
        Emit(new JsonObject { ["type"] = "recSaved", ["name"] = d, ["list"] = RecList() });
        break;
      case "route":
        if (Engine.Shared.Wanted) Engine.Shared.Reopen();
        break;
      case "recBusy": break;   // the engine already refused this one - do not talk about it
      default:
        Emit(State(t, d));
        break;
    }
    RefreshTray();
    RestartTicker();
  }

  // ---- state sent to the web -----------------------------------------------------

  private static JsonObject MusicState() => new()
  {
    ["title"] = Music.Shared.Title,
    ["has"] = Music.Shared.Has,
    ["dur"] = Music.Shared.Duration,
    ["pos"] = Music.Shared.Position,
    ["playing"] = Music.Shared.Playing,
    ["ended"] = Music.Shared.Ended,
    ["failed"] = Music.Shared.Failed,
  };

  /// <summary>
  /// The full snapshot the page renders from. The share block is fixed at not running, port 0 and
  /// no listeners. perms.mic is false only when the engine's last error is exactly "permission".
  /// event and detail are added only when a name is given, so State("silent", "true") carries event
  /// "silent" and detail "true".
  /// </summary>
  internal JsonObject State(string ev = null, string detail = "")
  {
    var o = new JsonObject
    {
      ["type"] = "state",
      ["settings"] = Prefs.Get(),
      ["wanted"] = Engine.Shared.Wanted,
      ["live"] = Engine.Shared.Live,
      ["error"] = Engine.Shared.LastError,
      ["silent"] = Engine.Shared.Silent,
      ["rec"] = Engine.Shared.Recording,
      ["perms"] = new JsonObject { ["mic"] = Engine.Shared.LastError != "permission", ["notif"] = true },
      ["music"] = MusicState(),
      ["share"] = new JsonObject { ["running"] = false, ["port"] = 0, ["addrs"] = new JsonArray(), ["listeners"] = 0 },
      ["previewing"] = _playing,
      ["phone"] = Phone.Shared.Json,
    };
    if (ev != null)
    {
      o["event"] = ev;
      o["detail"] = detail;
    }
    return o;
  }

  private JsonObject TickJson()
  {
    var e = Engine.Shared;
    var o = new JsonObject
    {
      ["type"] = "tick",
      ["in"] = (double)e.InPeak,
      ["out"] = (double)e.OutPeak,
      ["wanted"] = e.Wanted,
      ["live"] = e.Live,
      ["music"] = MusicState(),
      ["recSec"] = e.RecSeconds,
      ["listeners"] = 0,
      ["previewing"] = _playing
    };
    // The peaks are zeroed once read, so each tick reports what the engine stored since the
    // previous tick rather than a running value.
    e.InPeak = 0; e.OutPeak = 0;
    return o;
  }

  // 70 ms while something is live, playing or recording; 600 ms otherwise.
  private void RestartTicker()
  {
    // Called after anything that can change these flags; it also starts the ticker the first time.
    int want = (Engine.Shared.Wanted || Music.Shared.Playing || Engine.Shared.Recording) ? 70 : 600;
    if (_ticker.Interval != want) _ticker.Interval = want;
    if (!_ticker.Enabled) _ticker.Start();
  }

  /// <summary>
  /// Each tick first sends any pending one-shot events, then the meters. GuardHz is consumed: it is
  /// read, reset to 0 and sent once as a truncated whole number, so 49.7 goes out as detail "49".
  /// Silent is sent only when it differs from _lastSilent. The closing RestartTicker drops the rate
  /// back to 600 ms once nothing is live, playing or recording.
  /// </summary>
  private void OnTick()
  {
    // Before init there is no page to receive anything, and GuardHz stays pending until then.
    if (!_ready) return;
    var e = Engine.Shared;
    if (e.GuardHz > 0)
    {
      float hz = e.GuardHz;
      e.GuardHz = 0;
      Emit(State("guard", ((int)hz).ToString(CultureInfo.InvariantCulture)));
    }
    if (e.Silent != _lastSilent)
    {
      _lastSilent = e.Silent;
      Emit(State("silent", e.Silent ? "true" : "false"));
    }
    Emit(TickJson());
    RestartTicker();
  }

  // ---- bridge ---------------------------------------------------------------------

  internal void StartLive()
  {
    // A playing preview is stopped before going live.
    StopPreview();
    var cfg = Engine.Shared.Config;
    // With phone input and no saved address, a search starts first; when it finds one, the Found
    // callback saves it and reopens the engine.
    if (cfg.InKey == "phone" && cfg.PhoneAddr.Length == 0) Phone.Shared.Find();
    Engine.Shared.Start();
    RefreshTray();
    RestartTicker();
  }

  /// The address a Find turned up is kept in the preferences.
  internal void SavePhone(string a) =>
    Engine.Shared.Settings(Prefs.Update(new JsonObject { ["phoneAddr"] = a }));

  // ---- recordings -------------------------------------------------------------------

  internal JsonArray RecList()
  {
    // The file being recorded right now is left out.
    string except = Engine.Shared.RecordingFile != null
      ? Path.GetFileName(Engine.Shared.RecordingFile) : null;
    // Each row carries its write time so the list can be sorted newest first.
    var rows = new List<(DateTime t, JsonObject o)>();
    try
    {
      foreach (string p in Directory.EnumerateFiles(Paths.Recordings))
      {
        string ext = Path.GetExtension(p).ToLowerInvariant();
        string n = Path.GetFileName(p);
        // Only .m4a and .wav files are listed; the extension is compared in lower case.
        if (ext != ".m4a" && ext != ".wav") continue;
        if (n == except) continue;
        var fi = new FileInfo(p);
        // time is the UTC write time in Unix milliseconds.
        rows.Add((fi.LastWriteTimeUtc,
          new JsonObject { ["name"] = n, ["time"] = new DateTimeOffset(fi.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
            ["sec"] = Seconds(fi), ["size"] = fi.Length }));
      }
    }
    catch { }
    // A missing or unreadable folder yields whatever rows were gathered before the failure,
    // possibly none.
    return new JsonArray(rows.OrderByDescending(x => x.t).Select(x => (JsonNode)x.o).ToArray());
  }

  // The recordings folder is walked on every list refresh, and a file's length is read by
  // opening it. A file is known by its path, its size and when it was written, and either
  // moves if it is written again.
  private readonly Dictionary<string, double> _secCache = new();

  /// <summary>
  /// Reads a duration with NAudio: WaveFileReader for .wav, MediaFoundationReader for anything
  /// else. Every result is cached under path|size|write-ticks, including 0 for a file that cannot
  /// be opened, so a file is opened only once until it is rewritten.
  /// </summary>
  private double Seconds(FileInfo fi)
  {
    string key = fi.FullName + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
    if (_secCache.TryGetValue(key, out double got)) return got;
    try
    {
      using var r = fi.Extension.Equals(".wav", StringComparison.OrdinalIgnoreCase)
        ? (NAudio.Wave.WaveStream)new NAudio.Wave.WaveFileReader(fi.FullName)
        : new NAudio.Wave.MediaFoundationReader(fi.FullName);
      got = r.TotalTime.TotalSeconds;
    }
    catch { got = 0; }
    _secCache[key] = got;
    return got;
  }

  /// <summary>
  /// Returns the full path only for a plain file name that exists in the recordings folder, else
  /// null. An empty name, any slash or backslash, or ".." anywhere in the name is refused, so
  /// "x..y.m4a" is refused too.
  /// </summary>
  private static string RecFile(string name)
  {
    // A name, not a path - nothing from the page reaches out of the recordings folder.
    if (name.Length == 0 || name.Contains('/') || name.Contains('\\') || name.Contains("..")) return null;
    string p = Path.Combine(Paths.Recordings, name);
    return File.Exists(p) ? p : null;
  }

  /// <summary>
  /// Plays a recording on the engine's output device. The end callback captures this Preview
  /// instance, so a late callback from a stopped or replaced preview is ignored.
  /// </summary>
  private void StartPreview(string name)
  {
    StopPreview();
    string file = RecFile(name);
    if (file == null) return;
    try
    {
      // Declared before construction so the callback can refer to the instance it belongs to.
      Preview me = null;
      me = new Preview(file, Engine.Shared.Config.OutKey, () => Later(() =>
      {
        if (!ReferenceEquals(_preview, me)) return;   // already stopped or replaced
        StopPreview();
        Emit(new JsonObject { ["type"] = "previewEnd" });
      }));
      _preview = me;
      _playing = name;
    }
    catch { _preview = null; _playing = ""; }
  }

  /// <summary>
  /// The fields are cleared before Dispose, so an end callback raised during disposal no longer
  /// matches _preview and does nothing.
  /// </summary>
  private void StopPreview()
  {
    var p = _preview;
    _preview = null;
    _playing = "";
    if (p == null) return;
    p.Dispose();
  }

  /// <summary>
  /// A string argument comes back as is. A number or an object comes back as its JSON text, so 42
  /// becomes "42". A missing or null argument gives "".
  /// </summary>
  private static string Arg(JsonArray a, int i)
  {
    // A bad argument is the page's mistake, never the app's - the default is the same as
    // when the argument is simply missing.
    try { return a.Count > i ? a[i]?.GetValue<string>() ?? "" : ""; }
    catch { return a.Count > i ? a[i]?.ToJsonString() ?? "" : ""; }
  }

  /// <summary>
  /// Anything that is not a JSON number, including a numeric string, gives 0.
  /// </summary>
  private static double Num(JsonArray a, int i)
  {
    try { return a.Count > i ? a[i]?.GetValue<double>() ?? 0 : 0; }
    catch { return 0; }
  }

  /// <summary>
  /// Dispatches one bridge method and returns the prompt's answer, or null when there is none.
  /// Window, dialog and engine-start work is posted with Later, so the call returns before it runs.
  /// Unknown methods return null.
  /// </summary>
  private string Call(string m, JsonArray a)
  {
    switch (m)
    {
      case "ping": return "pong";
      case "init":
        // _ready is set before the reply, so any Emit from now on reaches the page. The reply is
        // the full state plus devices, recordings and platform facts.
        _ready = true;
        RestartTicker();
        var s = State();
        s["devices"] = Devices.Json();
        s["recs"] = RecList();
        s["version"] = "1.0.3";
        s["sdk"] = 0;
        s["systemDark"] = ValnovikTheme.ReadIsDark();
        s["platform"] = "win";
        // Only Arabic is recognised; every other UI language reports "en".
        s["sysLang"] = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar" ? "ar" : "en";
        if (Test != null) Later(Test.PageReady);
        return s.ToJsonString();

      case "set":
        // Arg turns an object argument back into JSON text, so both an object and a JSON string
        // reach Parse. Anything that does not parse to an object is ignored.
        if (JsonNode.Parse(Arg(a, 1)) is not JsonObject o) return null;
        bool wasAr = Prefs.Arabic;
        var applied = Prefs.Update(o);
        Engine.Shared.Settings(applied);
        if (o.ContainsKey("theme")) ApplyTheme();
        // The tray is rebuilt only when the language actually changed.
        if (Prefs.Arabic != wasAr) RefreshTray();
        return null;

      case "start":
        Later(StartLive);
        return null;

      case "stop":
        Later(() => { Engine.Shared.Stop(); RefreshTray(); });
        return null;

      case "devices":
        return Devices.Json().ToJsonString();

      case "music":
        // An unknown music command does nothing, but a music state is still sent.
        switch (Arg(a, 1))
        {
          case "pick":
            Later(PickSong);
            break;
          case "play":
            if (!Engine.Shared.Wanted) Later(StartLive);   // the engine needs to be live to hear it
            Music.Shared.Play();
            break;
          case "pause": Music.Shared.Pause(); break;
          case "stop": Music.Shared.StopToStart(); break;
          case "seek": Music.Shared.Seek(Num(a, 2)); break;
          case "forget": Music.Shared.Forget(); break;
        }
        Later(() => { Emit(State("music")); RestartTicker(); });
        return null;

      case "link":
        // Accepts only absolute http or https addresses with a host; anything else answers "false"
        // without touching the player.
        string txt = Arg(a, 1).Trim();
        bool web = Uri.TryCreate(txt, UriKind.Absolute, out var page) &&
          (page.Scheme == "http" || page.Scheme == "https") && page.Host.Length > 0;
        if (!web) return "false";
        // A name for the history, from the address.
        string name = Path.GetFileNameWithoutExtension(
          Uri.UnescapeDataString(page.AbsolutePath.TrimEnd('/')));
        if (name.Length == 0 || name.Length > 80)
          name = page.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            ? page.Host.Substring(4) : page.Host;
        Music.Shared.Open(page.ToString(), name);
        if (!Engine.Shared.Wanted) Later(StartLive);
        Music.Shared.Play();
        Later(() => { Emit(State("music")); RestartTicker(); });
        return "true";

      case "rec":
        // Every rec command answers with the refreshed recordings list.
        switch (Arg(a, 1))
        {
          case "start":
            // StartLive runs at once here, not through Later, so the engine is started before
            // recording is requested.
            if (!Engine.Shared.Wanted) StartLive();
            Engine.Shared.Record(true);
            break;
          case "stop": Engine.Shared.Record(false); break;
          case "play":
            // Posted, so the preview event reports _playing after StartPreview has set it, or ""
            // if it failed.
            Later(() =>
            {
              StartPreview(Arg(a, 2));
              Emit(new JsonObject { ["type"] = "preview", ["name"] = _playing });
            });
            break;
          case "stopPlay": Later(StopPreview); break;
          case "delete":
            // A recording that is being previewed is stopped before its file is deleted.
            if (_playing == Arg(a, 2)) StopPreview();
            string dead = RecFile(Arg(a, 2));
            // A failed delete is ignored; the list that follows shows whether the file is still
            // there.
            if (dead != null) { try { File.Delete(dead); } catch { } }
            break;
          case "share":
            string show = RecFile(Arg(a, 2));
            if (show != null)
              try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + show + "\"") { UseShellExecute = false })?.Dispose(); } catch { }
            break;
          case "save": Later(() => SaveCopy(Arg(a, 2))); break;
        }
        RestartTicker();
        return RecList().ToJsonString();

      case "share":
        // Sharing always reports as not running.
        return new JsonObject { ["running"] = false, ["port"] = 0, ["addrs"] = new JsonArray(), ["listeners"] = 0 }
          .ToJsonString();

      case "ask":
        // Only "mic" is recognised here.
        if (Arg(a, 1) == "mic") OpenPrivacy();
        return null;

      case "open":
        if (Arg(a, 1) == "site") Browser.Open("https://valnovik.app", this);
        if (Arg(a, 1) == "appinfo") OpenPrivacy();
        return null;

      case "quit":
        Later(Quit);
        return null;

      case "phone":
        // "connect" passes the address given as the third array item.
        if (Arg(a, 1) == "find") Phone.Shared.Find();
        if (Arg(a, 1) == "connect") Phone.Shared.Connect(Arg(a, 2));
        return null;
    }
    return null;
  }

  /// <summary>
  /// Opens the Windows microphone privacy page through its ms-settings URI, which needs the shell
  /// to resolve it.
  /// </summary>
  private static void OpenPrivacy()
  {
    try { Process.Start(new ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true }); }
    catch { }
  }

  /// <summary>
  /// Runs through Later as a modal dialog on this window; cancelling leaves the player unchanged.
  /// </summary>
  private void PickSong()
  {
    using var pick = new OpenFileDialog
    {
      Title = Prefs.W("Choose a song", "اختر أغنية"),
      Filter = Prefs.W("Songs", "الأغاني") + "|*.mp3;*.m4a;*.aac;*.wav;*.wma;*.flac;*.mp4|"
        + Prefs.W("All files", "كل الملفات") + "|*.*",
      CheckFileExists = true,
      Multiselect = false
    };
    if (pick.ShowDialog(this) != DialogResult.OK) return;
    Music.Shared.Open(pick.FileName, Path.GetFileNameWithoutExtension(pick.FileName));
    Emit(State("music"));
  }

  /// <summary>
  /// Offers to save a copy of a recording, starting in Documents, with the filter matching the
  /// source extension. The page gets a "saved" message with ok only after the dialog is accepted;
  /// cancelling sends nothing.
  /// </summary>
  private void SaveCopy(string name)
  {
    string src = RecFile(name);
    if (src == null) return;
    string ext = Path.GetExtension(src);
    using var dlg = new SaveFileDialog
    {
      FileName = name,
      Filter = ext == ".wav" ? "WAV|*.wav" : "M4A|*.m4a",
      OverwritePrompt = true,
      InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
    };
    if (dlg.ShowDialog(this) != DialogResult.OK) return;
    bool ok;
    // Overwrite is allowed because the dialog has already asked before replacing a file.
    try { File.Copy(src, dlg.FileName, true); ok = true; }
    catch { ok = false; }
    Emit(new JsonObject { ["type"] = "saved", ["ok"] = ok });
  }
}
