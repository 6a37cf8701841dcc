global using Avalonia.Controls;
global using Avalonia.Headless.XUnit;
global using ObraNia.Core;
global using ObraNia.UI;
global using Xunit;
global using static ObraNia.Tests.TestApp;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ObraNia.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObraNia.Tests;

/// <summary>The program's own App, headless, with HOME, PATH and the stand-ins' addresses set first.</summary>
public static class TestApp
{
    /// <summary>
    /// These are filled in by Init before any test runs.
    /// </summary>
    public static string NewerUpdates = "", SameUpdates = "", Unreachable = "";
    /// <summary>
    /// This folder is put first on PATH so fake commands shadow real ones.
    /// </summary>
    public static readonly string Bin = Directory.CreateTempSubdirectory("melvira-bin-").FullName;
    public static readonly string OpenLog = Path.Combine(Bin, "open.log");

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Runs before any test code in the assembly, so the App sees these variables from its first
    /// read.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        NewHome();
        // Cleared so settings land under HOME/.config, as the settings test expects.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("PATH", Bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        // The fake `open` only logs its arguments, and Opened reads them back.
        Command("open", $"echo \"$*\" >> '{OpenLog}'");

        int newer = FreePort(), same = FreePort();
        StubLicenseServer.Start(newer, "99.0.0");
        StubLicenseServer.Start(same, Updates.Current);
        // This port was found free and then released, with no server behind it.
        Unreachable = $"http://127.0.0.1:{FreePort()}";
        NewerUpdates = $"http://127.0.0.1:{newer}/descargas/version.txt";
        SameUpdates = $"http://127.0.0.1:{same}/descargas/version.txt";
        Environment.SetEnvironmentVariable("MELVIRA_LICENSE_URL", $"http://127.0.0.1:{newer}/api/v1/check");
        Environment.SetEnvironmentVariable("MELVIRA_UPDATES_URL", NewerUpdates);
    }

    /// <summary>
    /// Port 0 lets the OS choose. The listener is stopped so the caller can use the port, though
    /// another process could take it first.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A fresh, empty home (with its ~/.Trash) for one test.</summary>
    public static string NewHome()
    {
        var home = Directory.CreateTempSubdirectory("melvira-home-").FullName;
        Directory.CreateDirectory(Path.Combine(home, ".Trash"));
        // HOME is process-wide. That is why the assembly disables parallel tests.
        Environment.SetEnvironmentVariable("HOME", home);
        return home;
    }

    /// <summary>A shell command on PATH with the given body.</summary>
    public static void Command(string name, string body)
    {
        var path = Path.Combine(Bin, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // 0b111_101_101 is 0755 (rwxr-xr-x), so the shell can run the script.
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
    }

    public static string MakeFile(string home, string relative, long size)
    {
        var path = Path.Combine(home, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = File.Create(path);
        // SetLength gives the exact size without writing any data.
        stream.SetLength(size);
        return path;
    }

    public static string Opened() => File.Exists(OpenLog) ? File.ReadAllText(OpenLog) : "";

    public static Window Show(Control view)
    {
        var window = new Window { Content = view, Width = 1120, Height = 720 };
        window.Show();
        return window;
    }

    public static IEnumerable<T> All<T>(ILogical root) => root.GetLogicalDescendants().OfType<T>();

    public static IEnumerable<string> Texts(ILogical root) => All<TextBlock>(root).Select(t => t.Text ?? "");

    public static Button ButtonOf(ILogical root, string label) => All<Button>(root).First(b => b.Content as string == label);

    public static void Click(Button button)
    {
        // A disabled button fails the test, as a real click would do nothing.
        Assert.True(button.IsEffectivelyEnabled);
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    public static void Press(Control control) =>
        control.RaiseEvent(new PointerPressedEventArgs(control, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true),
            (Visual)control.GetVisualRoot()!, default, 0,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));

    public static async Task Until(Func<bool> done)
    {
        // Polls up to 750 × 20 ms, about 15 s. The final check then makes a timeout fail.
        for (var i = 0; i < 750 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    /// <summary>Answers the app's own confirm dialog with its action button.</summary>
    public static async Task Accept(Window owner, string action)
    {
        // Clicks the action button of the newest window owned by owner.
        await Until(() => owner.OwnedWindows.Count > 0);
        Click(ButtonOf(owner.OwnedWindows[^1], action));
    }
}
