using System.Runtime.InteropServices;
using System.Threading;
using Xilium.CefGlue;

namespace LaVisio.Host;

internal static class Program
{
    // Per-monitor-v2 DPI awareness, set before Chromium/CEF initializes.
    [DllImport("user32.dll")] static extern int SetProcessDpiAwarenessContext(nint value);
    static void TrySetPerMonitorDpiAware()
    {
        // Failures to resolve or call the export are swallowed, so startup continues with the
        // default DPI mode.
        try { SetProcessDpiAwarenessContext(-4); } // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
        catch { }
    }
    /// <summary>
    /// Set from CEF threads. Once set it stays set, so repeated Set calls from several quit paths
    /// are harmless.
    /// </summary>
    internal static readonly ManualResetEventSlim QuitEvent = new(false);

    // Set when the next popup should open in a standard resizable window
    // instead of a frameless transparent one.
    internal static volatile bool NextPopupIsNormalWindow;

    static int Main(string[] args)
    {
        TrySetPerMonitorDpiAware();
        CefRuntime.Load();

        var mainArgs = new CefMainArgs(args);
        var app = new HostApp();

        // CEF subprocess dispatch (renderer, gpu, etc.)
        int code = CefRuntime.ExecuteProcess(mainArgs, app, System.IntPtr.Zero);
        // ExecuteProcess returns -1 only in the browser process. Because BrowserSubprocessPath
        // points back at this executable, renderer and GPU launches re-enter Main and must leave
        // here before Initialize runs.
        if (code != -1) return code;

        // The default directory includes the process id, so each host instance gets its own cache
        // root and concurrent instances never share one.
        var cacheBase = System.Environment.GetEnvironmentVariable("LAVISIO_CACHE_DIR")
                     ?? System.IO.Path.Combine(
                            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                            "LaVisioHost", $"cache-{System.Environment.ProcessId}");
        var settings = new CefSettings
        {
            MultiThreadedMessageLoop = true,
            NoSandbox = true,
            BackgroundColor = new CefColor(0, 0, 0, 0),
            LogSeverity = CefLogSeverity.Info,
            LogFile = System.Environment.GetEnvironmentVariable("LAVISIO_CEF_LOG") ?? @"C:\temp\lavisio\cef-debug.log",
            RootCachePath = cacheBase,
            CachePath = System.IO.Path.Combine(cacheBase, "cache"),
            BrowserSubprocessPath = System.Environment.ProcessPath,
        };

        CefRuntime.Initialize(mainArgs, settings, app, System.IntPtr.Zero);

        // Released by the root window's destruction, by the page's quit console message, or by a
        // browser closing in windowed test mode.
        QuitEvent.Wait();

        CefRuntime.Shutdown(false);
        return 0;
    }
}

internal sealed class HostApp : CefApp
{
    private readonly HostBrowserProcessHandler _browserProcessHandler = new();

    protected override CefBrowserProcessHandler GetBrowserProcessHandler() => _browserProcessHandler;

    protected override void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
    {
        // Apply only to the browser process (processType empty). Subprocesses
        // inherit via the forwarded command line.
        if (!string.IsNullOrEmpty(processType)) return;

        commandLine.AppendSwitch("enable-transparent-frameless-windows");
        // Keep timers, animation frames and rendering running while the
        // window is hidden or occluded.
        commandLine.AppendSwitch("disable-background-timer-throttling");
        commandLine.AppendSwitch("disable-backgrounding-occluded-windows");
        commandLine.AppendSwitch("disable-renderer-backgrounding");
        // Allow media playback without a user gesture.
        commandLine.AppendSwitch("autoplay-policy", "no-user-gesture-required");
        // Optional device-scale override.
        var scale = System.Environment.GetEnvironmentVariable("LAVISIO_DEVICE_SCALE");
        // The value is passed through unchecked, for example "1.5".
        if (!string.IsNullOrEmpty(scale)) commandLine.AppendSwitch("force-device-scale-factor", scale);
        commandLine.AppendSwitch("disable-popup-blocking");
        commandLine.AppendSwitch("disable-features", "WebRtcHideLocalIpsWithMdns,VideoCaptureUseGpuMemoryBuffer,CalculateNativeWinOcclusion");
        // Grant camera/microphone access without showing a permission prompt.
        commandLine.AppendSwitch("use-fake-ui-for-media-stream");
        if (System.Environment.GetEnvironmentVariable("LAVISIO_FAKE_MEDIA") == "1") // fake capture device: no real camera needed.
            commandLine.AppendSwitch("use-fake-device-for-media-stream");
        if (System.Environment.GetEnvironmentVariable("LAVISIO_DISABLE_GPU") == "1") // diagnostic: software rendering.
        {
            commandLine.AppendSwitch("disable-gpu");
            commandLine.AppendSwitch("disable-gpu-compositing");
            commandLine.AppendSwitch("enable-unsafe-swiftshader");
        }
    }
}

internal sealed class HostBrowserProcessHandler : CefBrowserProcessHandler
{
    protected override void OnContextInitialized()
    {
        var url = System.Environment.GetEnvironmentVariable("LAVISIO_URL")
                  ?? "https://engine.example/engine.html";
        // This mode skips Views entirely, so no TransparentWindowDelegate exists and quitting
        // relies on OnBeforeClose.
        if (System.Environment.GetEnvironmentVariable("LAVISIO_WINDOWED") == "1") // test harness: plain native popup window.
        {
            var windowInfo = CefWindowInfo.Create();
            windowInfo.SetAsPopup(System.IntPtr.Zero, "la Visio (windowed test)");
            CefBrowserHost.CreateBrowser(windowInfo, new HostClient(), new CefBrowserSettings {
                BackgroundColor = new CefColor(0, 0, 0, 0) }, url, null, null);
            return;
        }
        var browserView = CefBrowserView.Create(
            new HostClient(),
            url,
            new CefBrowserSettings
            {
                BackgroundColor = new CefColor(0, 0, 0, 0),
            },
            null,
            null,
            new HostBrowserViewDelegate());

        var initialX = ParseEnvInt("LAVISIO_WINDOW_X", 200);
        var initialY = ParseEnvInt("LAVISIO_WINDOW_Y", 120);
        CefWindow.CreateTopLevel(
            new TransparentWindowDelegate(browserView, new CefRectangle(initialX, initialY, 480, 660), isRoot: true));
    }

    /// <summary>
    /// An unset or non-numeric variable yields the fallback. For example, "abc" for
    /// LAVISIO_WINDOW_X gives 200.
    /// </summary>
    private static int ParseEnvInt(string name, int fallback) =>
        int.TryParse(System.Environment.GetEnvironmentVariable(name), out var v) ? v : fallback;
}

// Frameless, non-resizable CefWindow with a transparent background that hosts
// a browser view. Destroying the root window quits the host.
internal sealed class TransparentWindowDelegate : CefWindowDelegate
{
    private readonly CefBrowserView _browserView;
    private readonly CefRectangle _initialBounds;
    private readonly bool _isRoot;
    private static readonly CefColor Transparent = new(0, 0, 0, 0);

    public TransparentWindowDelegate(CefBrowserView browserView, CefRectangle initialBounds, bool isRoot = false)
    {
        _browserView = browserView;
        _initialBounds = initialBounds;
        _isRoot = isRoot;
    }

    protected override bool IsFrameless(CefWindow window) => true;
    protected override bool CanResize(CefWindow window) => false;
    protected override CefRuntimeStyle GetWindowRuntimeStyle() => CefRuntimeStyle.Alloy;
    protected override CefRectangle GetInitialBounds(CefWindow window) => this._initialBounds;

    protected override void OnWindowCreated(CefWindow window)
    {
        // Transparent background on both the window and the browser view.
        window.SetBackgroundColor(Transparent);
        window.AddChildView(this._browserView);
        this._browserView.SetBackgroundColor(Transparent);
        window.Show();
    }

    protected override void OnWindowDestroyed(CefWindow window)
    {
        // Only the root window ends the host. Closing popup windows leaves it running.
        if (this._isRoot) Program.QuitEvent.Set();
    }
}

// Standard normal window (native title bar, resize, close).
internal sealed class NormalWindowDelegate : CefWindowDelegate
{
    private readonly CefBrowserView _browserView;
    private readonly CefRectangle _initialBounds;

    public NormalWindowDelegate(CefBrowserView browserView, CefRectangle initialBounds)
    {
        _browserView = browserView;
        _initialBounds = initialBounds;
    }

    protected override bool IsFrameless(CefWindow window) => false;
    protected override bool CanResize(CefWindow window) => true;
    protected override CefRuntimeStyle GetWindowRuntimeStyle() => CefRuntimeStyle.Alloy;
    protected override CefRectangle GetInitialBounds(CefWindow window) => _initialBounds;

    protected override void OnWindowCreated(CefWindow window)
    {
        window.AddChildView(_browserView);
        window.Show();
    }
}

internal sealed class HostBrowserViewDelegate : CefBrowserViewDelegate
{
    private static int _cascade;

    protected override CefRuntimeStyle GetBrowserRuntimeStyle() => CefRuntimeStyle.Alloy;

    protected override CefBrowserViewDelegate GetDelegateForPopupBrowserView(
        CefBrowserView browserView,
        CefBrowserSettings settings,
        CefClient client,
        bool isDevtools)
        => new HostBrowserViewDelegate();

    protected override bool OnPopupBrowserViewCreated(
        CefBrowserView browserView,
        CefBrowserView popupBrowserView,
        bool isDevtools)
    {
        // Returning false leaves devtools popups to CEF's default window handling.
        if (isDevtools) return false;

        // Flagged popups get a real resizable window with the system's native
        // title bar. Every other popup keeps the frameless transparent
        // treatment.
        if (Program.NextPopupIsNormalWindow)
        {
            Program.NextPopupIsNormalWindow = false;
            System.Console.WriteLine("[lavisio-host] popup -> normal window (Carbone playground)");
            CefWindow.CreateTopLevel(new NormalWindowDelegate(
                popupBrowserView,
                new CefRectangle(200, 120, 1200, 800)));
            // Returning true tells CEF the host created the popup's window itself.
            return true;
        }

        // Stack new top-level transparent windows with a small offset so they
        // don't all pile at exactly the same screen position.
        var offset = 40 * (Interlocked.Increment(ref _cascade) % 8);
        System.Console.WriteLine($"[lavisio-host] popup -> transparent CefWindow (#{_cascade})");
        CefWindow.CreateTopLevel(new TransparentWindowDelegate(
            popupBrowserView,
            new CefRectangle(760 + offset, 200 + offset, 280, 280)));
        return true;
    }
}

internal sealed class HostDisplayHandler : CefDisplayHandler
{
    protected override bool OnConsoleMessage(CefBrowser browser, CefLogSeverity level, string message, string source, int line)
    {
        System.Console.WriteLine("[page] " + message);
        // The page asks the host to quit through a console message.
        if (message is not null && message.Contains("[lavisio] quit"))
            Program.QuitEvent.Set();
        // Returning false lets the message continue to CEF's own console logging.
        return false;
    }
}

internal sealed class HostClient : CefClient
{
    private readonly HostDisplayHandler _displayHandler = new();
    private readonly HostLifeSpanHandler _lifeSpanHandler = new();
    private readonly HostDragHandler _dragHandler = new();

    protected override CefDisplayHandler GetDisplayHandler() => _displayHandler;
    protected override CefDragHandler GetDragHandler() => _dragHandler;
    protected override CefLifeSpanHandler GetLifeSpanHandler() => _lifeSpanHandler;
}

internal sealed class HostLifeSpanHandler : CefLifeSpanHandler
{
    protected override bool OnBeforePopup(
        CefBrowser browser, CefFrame frame, int popupId,
        string targetUrl, string targetFrameName,
        CefWindowOpenDisposition targetDisposition, bool userGesture,
        CefPopupFeatures popupFeatures, CefWindowInfo windowInfo,
        ref CefClient client, CefBrowserSettings settings,
        ref CefDictionaryValue extraInfo, ref bool noJavascriptAccess)
    {
        // Popups to the playground are flagged here on the target URL; the
        // flag is read when the popup's browser view is created.
        var isCarbone = targetUrl != null && targetUrl.Contains("/playground/");
        // Assigned on every popup, so a non-playground popup clears any leftover true.
        Program.NextPopupIsNormalWindow = isCarbone;
        return false; // still allow Chromium to create it normally
    }

    protected override void OnBeforeClose(CefBrowser browser)
    {
        // The popup's client is left unchanged, so popups share this handler, and in this mode any
        // closing browser ends the host.
        if (System.Environment.GetEnvironmentVariable("LAVISIO_WINDOWED") == "1") // windowed test mode: closing the browser quits the host.
            Program.QuitEvent.Set();
    }
}

// Forwards the page's draggable regions to the hosting CefWindow so the
// frameless window can be moved.
internal sealed class HostDragHandler : CefDragHandler
{
    /// <summary>
    /// Returning false lets the drag proceed with default handling.
    /// </summary>
    protected override bool OnDragEnter(
        CefBrowser browser, CefDragData dragData, CefDragOperationsMask mask)
        => false;

    protected override void OnDraggableRegionsChanged(
        CefBrowser browser, CefFrame frame, CefDraggableRegion[] regions)
    {
        // A browser not hosted in a CefBrowserView, as in windowed test mode, yields null here and
        // its regions are dropped.
        CefBrowserView.GetForBrowser(browser)?.GetWindow()?.SetDraggableRegions(regions);
    }
}
