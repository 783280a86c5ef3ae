// Stands in for Xilium.CefGlue/CEF with the members the la Visio host calls: pages run in Debian's
// chromium, started headless and driven over its DevTools protocol; windows print what they would show.
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Xilium.CefGlue;

/// <summary>
/// Stands in for CEF by driving headless chromium over the DevTools protocol. Load finds chromium
/// on PATH. Initialize starts it, waits for DevToolsActivePort, opens the WebSocket and turns on
/// paused auto-attach. A background thread then runs OnContextInitialized and the Receive loop.
/// Send numbers each request and stores its reply callback; Receive hands replies to those
/// callbacks and events to Dispatch, which finds the CefBrowser by session. A target's attach event
/// and its createTarget reply can arrive in either order, so _unclaimed holds sessions until the
/// reply claims them. Popups are matched to their opener's queued Page.windowOpen events.
/// </summary>
public static class CefRuntime
{
    // Collects each page's elements with CSS app-region drag or no-drag: [x, y, width, height, drags].
    private const string RegionsScript = "[...document.querySelectorAll('*')].flatMap(e => { const a = getComputedStyle(e).appRegion,"
        + " r = e.getBoundingClientRect(); return a.includes('drag') ? [[r.x, r.y, r.width, r.height].map(Math.round).concat(a == 'drag')] : []; })";

    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private static readonly Dictionary<int, Action<JsonElement>> _replies = new();
    private static readonly Dictionary<string, CefBrowser> _targets = new();
    private static readonly Dictionary<string, CefBrowser> _sessions = new();
    // Pages attached before Target.createTarget gave their id: target id -> session.
    private static readonly Dictionary<string, string> _unclaimed = new();
    private static string _chromium;
    private static Process _process;
    private static ClientWebSocket _socket;
    private static int _lastId, _lastPopupId;

    /// <summary>
    /// Unlike CefGlue's Load, which loads the native CEF library, this only looks up a chromium
    /// executable on PATH and throws FileNotFoundException when none is found.
    /// </summary>
    public static void Load()
    {
        _chromium = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')
            .Select(dir => Path.Combine(dir, "chromium")).FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException("No chromium on PATH: apt-get install chromium");
    }

    // A CEF subprocess carries --type=X; chromium starts its own, so one here has nothing left to do.
    public static int ExecuteProcess(CefMainArgs args, CefApp app, IntPtr windowsSandboxInfo)
    {
        var type = args.Args.FirstOrDefault(a => a.StartsWith("--type="));
        if (type == null) return -1;
        app.OnBeforeCommandLineProcessing(type["--type=".Length..], new CefCommandLine());
        // CEF would run the subprocess here and return its exit code; this stub runs nothing and
        // returns 0 for any --type= argument.
        return 0;
    }

    public static void Initialize(CefMainArgs args, CefSettings settings, CefApp app, IntPtr windowsSandboxInfo)
    {
        var commandLine = new CefCommandLine();
        app.OnBeforeCommandLineProcessing("", commandLine);
        string[] sandbox = settings.NoSandbox ? ["--no-sandbox"] : [], log = settings.LogFile == null ? [] : ["--enable-logging",
            "--log-file=" + settings.LogFile, "--log-level=" + (int)settings.LogSeverity];
        var start = new ProcessStartInfo(_chromium, ["--headless", "--remote-debugging-port=0", "--no-first-run", "--disable-background-networking",
            "--disable-component-update", "--disable-sync", "--user-data-dir=" + settings.RootCachePath, "--disk-cache-dir=" + settings.CachePath,
            ..sandbox, ..log, ..commandLine.Switches]) { RedirectStandardOutput = true, RedirectStandardError = true };

        // chromium writes its DevTools port and path here once it listens; an old file is from an earlier run.
        var portFile = Path.Combine(Directory.CreateDirectory(settings.RootCachePath).FullName, "DevToolsActivePort");
        File.Delete(portFile);
        _process = Process.Start(start);
        _process.BeginOutputReadLine(); // chromium's own output stays out of the host's
        _process.BeginErrorReadLine();
        string[] port;
        while ((port = File.Exists(portFile) ? File.ReadAllLines(portFile) : []).Length < 2)
            if (_process.WaitForExit(50)) throw new InvalidOperationException("chromium exited with code " + _process.ExitCode);
        _socket = new ClientWebSocket();
        _socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port[0]}{port[1]}"), default).Wait();
        // New pages attach paused, so that no early console line is lost.
        Send("Target.setAutoAttach", new { autoAttach = true, waitForDebuggerOnStart = true, flatten = true });

        var handler = app.GetBrowserProcessHandler();
        new Thread(() => { handler?.OnContextInitialized(); Receive(); }) { IsBackground = true }.Start();
    }

    public static void Shutdown(bool wait)
    {
        // The wait argument is ignored, and chromium with its child processes is killed outright
        // rather than shut down.
        _process.Kill(true);
        _process.WaitForExit();
    }

    // On its URL directly: a page opened on about:blank, then navigated, may not close itself.
    internal static void Open(CefBrowser browser, string url, CefRectangle? bounds) =>
        Send("Target.createTarget", new { url, left = bounds?.X, top = bounds?.Y, width = bounds?.Width, height = bounds?.Height, newWindow = true },
            null, result =>
            {
                var target = result.GetProperty("targetId").GetString();
                _targets[target] = browser;
                if (_unclaimed.Remove(target, out var session)) Attach(browser, session);
            });

    private static void Attach(CefBrowser browser, string session)
    {
        _sessions[session] = browser;
        Send("Runtime.enable", null, session);
        Send("Page.enable", null, session);
        Send("Runtime.runIfWaitingForDebugger", null, session);
    }

    private static void Send(string method, object parameters, string session = null, Action<JsonElement> reply = null)
    {
        lock (_replies)
        {
            var id = ++_lastId;
            if (reply != null) _replies[id] = reply;
            var message = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters, sessionId = session }, Json);
            _socket.SendAsync(message, WebSocketMessageType.Text, true, default).Wait();
        }
    }

    // The stand-in's own thread: every reply and event, and so every handler, runs here in order.
    private static void Receive()
    {
        var buffer = new byte[1 << 16];
        var message = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult received;
            try { received = _socket.ReceiveAsync(buffer, default).Result; }
            catch (AggregateException) { return; } // chromium has ended
            if (received.MessageType == WebSocketMessageType.Close) return;
            message.Write(buffer, 0, received.Count);
            if (!received.EndOfMessage) continue;
            var m = JsonDocument.Parse(message.ToArray()).RootElement;
            message.SetLength(0);
            if (m.TryGetProperty("id", out var id))
            {
                Action<JsonElement> reply;
                lock (_replies) _replies.Remove(id.GetInt32(), out reply);
                if (reply != null && m.TryGetProperty("result", out var result)) reply(result);
            }
            else
                Dispatch(m.GetProperty("method").GetString(), m.GetProperty("params"), m.TryGetProperty("sessionId", out var s) ? s.GetString() : "");
        }
    }

    private static void Dispatch(string method, JsonElement p, string session)
    {
        var browser = _sessions.GetValueOrDefault(session);
        switch (method)
        {
            case "Target.attachedToTarget":
                var info = p.GetProperty("targetInfo");
                var target = info.GetProperty("targetId").GetString();
                var attached = p.GetProperty("sessionId").GetString();
                if (info.TryGetProperty("openerId", out var opener) && _targets.TryGetValue(opener.GetString(), out var openerBrowser))
                    Popup(openerBrowser, target, attached);
                else if (_targets.TryGetValue(target, out var own)) Attach(own, attached);
                else _unclaimed[target] = attached;
                break;
            case "Target.detachedFromTarget" when _sessions.Remove(p.GetProperty("sessionId").GetString(), out var closed):
                closed.Client.GetLifeSpanHandler()?.OnBeforeClose(closed);
                var window = closed.View?.Window;
                window?.Delegate.OnWindowDestroyed(window);
                break;
            case "Page.windowOpen" when browser != null:
                browser.Opening.Enqueue(p);
                break;
            case "Runtime.consoleAPICalled" when browser != null:
                var text = string.Join(" ", p.GetProperty("args").EnumerateArray().Select(a =>
                    a.TryGetProperty("value", out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText())
                    : a.TryGetProperty("description", out var d) ? d.GetString() : a.GetProperty("type").GetString()));
                var frame = p.GetProperty("stackTrace").GetProperty("callFrames")[0];
                var level = p.GetProperty("type").GetString() switch { "error" => CefLogSeverity.Error, "warning" => CefLogSeverity.Warning, _ => CefLogSeverity.Info };
                browser.Client.GetDisplayHandler()?.OnConsoleMessage(browser, level, text,
                    frame.GetProperty("url").GetString(), frame.GetProperty("lineNumber").GetInt32() + 1);
                break;
            case "Page.loadEventFired" when browser != null:
                Send("Runtime.evaluate", new { expression = RegionsScript, returnByValue = true }, session, result =>
                {
                    var regions = result.GetProperty("result").GetProperty("value").EnumerateArray().Select(r => new CefDraggableRegion(
                        new CefRectangle(r[0].GetInt32(), r[1].GetInt32(), r[2].GetInt32(), r[3].GetInt32()), r[4].GetBoolean())).ToArray();
                    // CEF passes the frame whose regions changed; this stub passes null and
                    // reports regions only once, at each load event, not when they change later.
                    if (regions.Length > 0) browser.Client.GetDragHandler()?.OnDraggableRegionsChanged(browser, null, regions);
                });
                break;
        }
    }

    // A popup has attached, paused: CEF's popup calls run now, back to back, before it runs.
    private static void Popup(CefBrowser opener, string target, string session)
    {
        var client = opener.Client;
        var settings = new CefBrowserSettings();
        CefDictionaryValue extraInfo = null;
        var noJavascriptAccess = false;
        var open = opener.Opening.Dequeue(); // Page.windowOpen comes before its popup attaches
        var url = open.GetProperty("url").GetString();
        // Unlike CEF, where returning true from OnBeforePopup cancels the popup, the result is
        // ignored here and the popup page is kept anyway; frame, popupFeatures and windowInfo are
        // passed as null.
        client.GetLifeSpanHandler()?.OnBeforePopup(opener, null, ++_lastPopupId, url, open.GetProperty("windowName").GetString(),
            // a plain window.open lists a toolbar: CEF opens it as a tab
            open.GetProperty("windowFeatures").EnumerateArray().Any(f => f.GetString() == "toolbar")
                ? CefWindowOpenDisposition.NewForegroundTab : CefWindowOpenDisposition.NewPopup,
            open.GetProperty("userGesture").GetBoolean(), null, null, ref client, settings, ref extraInfo, ref noJavascriptAccess);
        var popup = new CefBrowser { Client = client };
        _targets[target] = popup;
        if (opener.View?.Delegate is { } openerDelegate)
        {
            popup.View = new CefBrowserView { Client = client, Url = url, Browser = popup,
                Delegate = openerDelegate.GetDelegateForPopupBrowserView(opener.View, settings, client, false) };
            openerDelegate.OnPopupBrowserViewCreated(opener.View, popup.View, false);
        }
        Attach(popup, session);
    }
}

public enum CefLogSeverity { Info, Warning, Error } // chromium's --log-level numbers
public enum CefRuntimeStyle { Default, Alloy }
public enum CefWindowOpenDisposition { NewForegroundTab, NewPopup }
public enum CefDragOperationsMask { }

public readonly record struct CefColor(byte Alpha, byte Red, byte Green, byte Blue);
public readonly record struct CefRectangle(int X, int Y, int Width, int Height);
public sealed record CefDraggableRegion(CefRectangle Bounds, bool Draggable);

public sealed class CefFrame { }
public sealed class CefDictionaryValue { }
public sealed class CefRequestContext { }
public sealed class CefPopupFeatures { }
public sealed class CefDragData { }

public sealed class CefMainArgs(string[] args)
{
    internal readonly string[] Args = args;
}

public sealed class CefCommandLine
{
    internal readonly List<string> Switches = new();
    public void AppendSwitch(string name) => Switches.Add("--" + name);
    public void AppendSwitch(string name, string value) => Switches.Add($"--{name}={value}");
}

public sealed class CefSettings
{
    public bool MultiThreadedMessageLoop, NoSandbox;
    public CefColor BackgroundColor;
    public CefLogSeverity LogSeverity;
    public string LogFile, RootCachePath, CachePath, BrowserSubprocessPath;
}

public sealed class CefBrowserSettings
{
    public CefColor BackgroundColor;
}

public abstract class CefApp
{
    protected internal virtual CefBrowserProcessHandler GetBrowserProcessHandler() => null;
    protected internal virtual void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine) { }
}

public abstract class CefBrowserProcessHandler
{
    protected internal virtual void OnContextInitialized() { }
}

public abstract class CefClient
{
    protected internal virtual CefDisplayHandler GetDisplayHandler() => null;
    protected internal virtual CefDragHandler GetDragHandler() => null;
    protected internal virtual CefLifeSpanHandler GetLifeSpanHandler() => null;
}

public abstract class CefDisplayHandler
{
    protected internal virtual bool OnConsoleMessage(CefBrowser browser, CefLogSeverity level, string message, string source, int line) => false;
}

public abstract class CefLifeSpanHandler
{
    protected internal virtual bool OnBeforePopup(CefBrowser browser, CefFrame frame, int popupId, string targetUrl, string targetFrameName,
        CefWindowOpenDisposition targetDisposition, bool userGesture, CefPopupFeatures popupFeatures, CefWindowInfo windowInfo,
        ref CefClient client, CefBrowserSettings settings, ref CefDictionaryValue extraInfo, ref bool noJavascriptAccess) => false;

    protected internal virtual void OnBeforeClose(CefBrowser browser) { }
}

public abstract class CefDragHandler
{
    protected internal virtual bool OnDragEnter(CefBrowser browser, CefDragData dragData, CefDragOperationsMask mask) => false;
    protected internal virtual void OnDraggableRegionsChanged(CefBrowser browser, CefFrame frame, CefDraggableRegion[] regions) { }
}

public abstract class CefWindowDelegate
{
    protected internal virtual bool IsFrameless(CefWindow window) => false;
    protected internal virtual bool CanResize(CefWindow window) => true;
    protected internal virtual CefRuntimeStyle GetWindowRuntimeStyle() => default;
    protected internal virtual CefRectangle GetInitialBounds(CefWindow window) => default;
    protected internal virtual void OnWindowCreated(CefWindow window) { }
    protected internal virtual void OnWindowDestroyed(CefWindow window) { }
}

public abstract class CefBrowserViewDelegate
{
    protected internal virtual CefRuntimeStyle GetBrowserRuntimeStyle() => default;
    protected internal virtual CefBrowserViewDelegate GetDelegateForPopupBrowserView(
        CefBrowserView browserView, CefBrowserSettings settings, CefClient client, bool isDevtools) => this;
    protected internal virtual bool OnPopupBrowserViewCreated(CefBrowserView browserView, CefBrowserView popupBrowserView, bool isDevtools) => false;
}

// A chromium page (target).
public sealed class CefBrowser
{
    internal CefClient Client;
    internal CefBrowserView View;
    // Page.windowOpen events whose popups have not attached yet.
    internal readonly Queue<JsonElement> Opening = new();
}

public sealed class CefWindowInfo
{
    internal string Title;
    public static CefWindowInfo Create() => new();
    public void SetAsPopup(IntPtr parent, string title) => Title = title;
}

public static class CefBrowserHost
{
    public static void CreateBrowser(CefWindowInfo windowInfo, CefClient client, CefBrowserSettings settings,
        string url, CefDictionaryValue extraInfo, CefRequestContext requestContext)
    {
        // Unlike CEF, only the window info's title is used, and it is printed; the page opens with
        // no bounds, and settings, extraInfo and requestContext are ignored.
        Console.WriteLine($"[cef] popup window \"{windowInfo.Title}\"");
        CefRuntime.Open(new CefBrowser { Client = client }, url, null);
    }
}

public sealed class CefBrowserView
{
    internal CefClient Client;
    internal string Url;
    internal CefBrowserViewDelegate Delegate;
    internal CefBrowser Browser;
    internal CefWindow Window;

    public static CefBrowserView Create(CefClient client, string url, CefBrowserSettings settings,
        CefDictionaryValue extraInfo, CefRequestContext requestContext, CefBrowserViewDelegate viewDelegate)
        => new() { Client = client, Url = url, Delegate = viewDelegate };

    public static CefBrowserView GetForBrowser(CefBrowser browser) => browser.View;
    public CefWindow GetWindow() => Window;
    public void SetBackgroundColor(CefColor color) { } // headless: there is nothing to paint
}

public sealed class CefWindow
{
    internal CefWindowDelegate Delegate;
    private CefRectangle _bounds;
    private string _look;

    public static CefWindow CreateTopLevel(CefWindowDelegate windowDelegate)
    {
        var window = new CefWindow { Delegate = windowDelegate };
        window._bounds = windowDelegate.GetInitialBounds(window);
        window._look = (windowDelegate.IsFrameless(window) ? "frameless" : "framed") + (windowDelegate.CanResize(window) ? " resizable" : " fixed");
        windowDelegate.GetWindowRuntimeStyle();
        windowDelegate.OnWindowCreated(window);
        return window;
    }

    public void SetBackgroundColor(CefColor color) { } // headless: there is nothing to paint

    // A popup's view comes with its page; any other view's page opens now, in this window's bounds.
    public void AddChildView(CefBrowserView view)
    {
        view.Window = this;
        if (view.Browser == null)
            CefRuntime.Open(view.Browser = new CefBrowser { Client = view.Client, View = view }, view.Url, _bounds);
    }

    /// <summary>
    /// Nothing is displayed: the window's bounds and look are only printed.
    /// </summary>
    public void Show() => Console.WriteLine($"[cef] window {_bounds.X},{_bounds.Y} {_bounds.Width}x{_bounds.Height} {_look}");

    public void SetDraggableRegions(CefDraggableRegion[] regions) => Console.WriteLine("[cef] draggable regions: " + string.Join(", ",
        regions.Select(r => $"{r.Bounds.X},{r.Bounds.Y} {r.Bounds.Width}x{r.Bounds.Height} {(r.Draggable ? "drag" : "no-drag")}")));
}
