/*
 * Each test builds a temporary folder of one-script pages and starts the built host on it with
 * dotnet. The test's settings go both into the environment and onto the command line. It then
 * checks the host's exit code, its standard output, or the files it left in the cache and log
 * paths.
 */
using System.Diagnostics;
using Xunit;

namespace LaVisio.Host.Tests;

// Runs the built host on small local pages and reads what it prints and its exit code.
public sealed class HostTests
{
    // Each script is a page, 0.html, 1.html…, also under playground/; the host opens 0.html.
    // Settings are NAME=value, set in the environment and passed as arguments too (--type=X).
    private static (int Code, string Output, string Dir) Run(string[] settings, params string[] scripts)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The link points back at the same folder, so a page opening playground/2.html gets page 2
        // through it.
        Directory.CreateSymbolicLink(dir + "/playground", dir);
        for (var i = 0; i < scripts.Length; i++) File.WriteAllText($"{dir}/{i}.html", $"<script>{scripts[i]}</script>");
        var start = new ProcessStartInfo("dotnet", [AppContext.BaseDirectory + "LaVisio.Host.dll", ..settings]) { RedirectStandardOutput = true };
        // Only the text between the first and second '=' becomes the value. An argument such as
        // --type=renderer also lands in the environment, as a variable named --type.
        foreach (var pair in settings.Concat([$"LAVISIO_URL=file://{dir}/0.html", $"LAVISIO_CACHE_DIR={dir}/cache", $"LAVISIO_CEF_LOG={dir}/cef.log"]))
            start.Environment[pair.Split('=')[0]] = pair.Split('=')[1];
        using var host = Process.Start(start)!;
        // Reading starts before the wait, so the host cannot stall on a full output pipe.
        var output = host.StandardOutput.ReadToEndAsync();
        // A host still running after 30 seconds is killed along with its children.
        if (!host.WaitForExit(30_000)) host.Kill(true);
        return (host.ExitCode, output.Result, dir);
    }

    [Fact]
    public void Start_PrintsWindowAndConsole_AndQuitsWhenAsked()
    {
        var (code, output, _) = Run(["LAVISIO_WINDOW_X=10", "LAVISIO_WINDOW_Y=down"], "console.log('hello', 2); console.log('[lavisio] quit')");
        Assert.Equal(0, code);
        Assert.Contains("[cef] window 10,120 480x660 frameless fixed\n[page] hello 2\n[page] [lavisio] quit\n", output);
    }

    [Fact]
    public void Switches_ScaleAndFakeMedia_ReachThePage()
    {
        var (_, output, _) = Run(["LAVISIO_DEVICE_SCALE=2", "LAVISIO_FAKE_MEDIA=1"], "navigator.mediaDevices.enumerateDevices()"
            + ".then(d => { console.log('scale', devicePixelRatio, d.map(x => x.kind).join()); console.log('[lavisio] quit'); })");
        Assert.Matches(@"\[page\] scale 2 .*videoinput", output);
    }

    [Fact]
    public void Settings_PutProfileInCacheDir_AndLogInLogFile()
    {
        var dir = Run([], "console.log('[lavisio] quit')").Dir;
        Assert.True(File.Exists(dir + "/cache/Local State"));
        Assert.True(Directory.Exists(dir + "/cache/cache"));
        Assert.NotEmpty(File.ReadAllText(dir + "/cef.log"));
    }

    [Fact]
    public void Subprocess_ExitsAtOnce_WithoutWindow()
    {
        // Run as a subprocess, the host must exit with code 0 and print nothing at all.
        var (code, output, _) = Run(["--type=renderer"], "console.log('[lavisio] quit')");
        Assert.Equal((0, ""), (code, output));
    }

    [Fact]
    public void Popups_OpenTransparentOrPlaygroundWindows_AndPrintTheirConsole()
    {
        // Page 0 opens page 1. Page 1 logs and opens playground/2.html, which through the link is
        // page 2, and that page quits the host.
        var (_, output, _) = Run([], "open('1.html')", "console.log('popup'); open('playground/2.html')", "console.log('[lavisio] quit')");
        Assert.Contains("[lavisio-host] popup -> transparent CefWindow (#1)\n[cef] window 800,240 280x280 frameless fixed\n[page] popup\n"
            + "[lavisio-host] popup -> normal window (Carbone playground)\n[cef] window 200,120 1200x800 framed resizable\n", output);
    }

    [Fact]
    public void Closing_APopupKeepsTheHost_ClosingTheRootQuits()
    {
        // The root polls every 300 ms; once the popup has closed itself, the root logs 'root' and
        // closes. Both calls run because '+' evaluates both operands.
        var (code, output, _) = Run([], "const w = open('1.html'); setInterval(() => w.closed && console.log('root') + close(), 300)", "close()");
        Assert.Equal(0, code);
        Assert.Contains("[page] root", output);
    }

    [Fact]
    public void Windowed_OpensWithoutCefWindow_AndQuitsOnClose()
    {
        var (code, output, _) = Run(["LAVISIO_WINDOWED=1"], "close()");
        // Windowed mode makes no CefWindow, so the only line printed is the stub's CreateBrowser
        // title line.
        Assert.Equal((0, "[cef] popup window \"la Visio (windowed test)\"\n"), (code, output));
    }

    [Fact]
    public void DraggableRegions_ReachTheWindow()
    {
        // The drag div fills the 480-wide window at 0,0 for 30 px, and the 9x9 no-drag paragraph
        // sits at 0,0 inside it. The 500 ms delay after onload leaves time for the load-event
        // region scan to print before quitting.
        var (_, output, _) = Run([], "document.write('<body style=margin:0><div style=\"app-region:drag;height:30px\"><p style=\"app-region:no-drag;"
            + "margin:0;width:9px;height:9px\">'); onload = () => setTimeout(() => console.log('[lavisio] quit'), 500)");
        Assert.Contains("[cef] draggable regions: 0,0 480x30 drag, 0,0 9x9 no-drag\n", output);
    }
}
