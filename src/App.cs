/*
 * Starts the desktop app and runs the window through three screens: a license check placeholder,
 * the activation form, and the main navigation shell. Once the window opens, any saved key is
 * checked through LicenseClient; a valid result leads to ShowMain, anything else to
 * ShowActivation, whose callbacks return to ShowMain on success. ShowMain builds every section
 * view, registers each one by Section for Navigate, and starts a one-second timer. On each tick,
 * Tick refreshes the remaining-time texts and falls back to activation once the token expires.
 * _token and _online are the shared license state: Tick reads them, and revalidation before a
 * clean refreshes them.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using ObraNia.Core;
using ObraNia.UI;

namespace ObraNia;

public sealed class MainWindow : Window
{
    /// <summary>
    /// _client holds the saved key and performs every check. _settings is loaded once, and the same
    /// instance is handed to both the home and settings views.
    /// </summary>
    private readonly LicenseClient _client;
    private readonly AppSettings _settings;
    /// <summary>
    /// Starts unset. Tick does nothing until ShowMain assigns a token.
    /// </summary>
    private LicenseToken _token;
    private bool _online;
    /// <summary>
    /// Only one timer is kept. It is stopped before being replaced and whenever the activation
    /// screen is shown.
    /// </summary>
    private DispatcherTimer _clock;

    private Sidebar _sidebar;
    private HomeView _home;
    private LicenseView _licenseView;
    /// <summary>
    /// Maps each sidebar section to its view. Each ShowMain call overwrites every entry, so views
    /// from an earlier session are replaced rather than kept alongside.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Section, Control> _views = new();
    private ContentControl _viewHost;

    public MainWindow()
    {
        _client = new LicenseClient();
        _settings = AppSettings.Load();

        Title = "MELVIRA Cleaner";
        Width = 1120;
        Height = 720;
        MinWidth = 980;
        MinHeight = 660;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = AppTheme.Fondo;
        // Titlebar integrado con fondo acrílico.
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.PreferSystemChrome;
        ExtendClientAreaTitleBarHeightHint = 44;
        TransparencyLevelHint = new[]
        {
            WindowTransparencyLevel.AcrylicBlur,
            WindowTransparencyLevel.None,
        };

        TryApplyIcon();

        Content = Center(new TextBlock
        {
            Text = "Verificando licencia…",
            Foreground = AppTheme.Gris,
            FontSize = 15,
        });

        // Checking waits for Opened so the placeholder text is on screen while the asynchronous
        // check runs. With no saved key, activation appears without calling CheckAsync.
        Opened += async (_, _) =>
        {
            var saved = _client.SavedKey;
            if (saved is null) ShowActivation(null);
            else
            {
                var result = await _client.CheckAsync(saved);
                if (result.Valid) ShowMain(result);
                else ShowActivation(result.Message);
            }
        };
    }

    private void TryApplyIcon()
    {
        // A missing or unreadable icon asset is ignored so window construction still completes.
        // Only IO and not-supported errors are caught; any other error propagates.
        try
        {
            var uri = new Uri("avares://ObraNia/Assets/logomark.png");
            if (Avalonia.Platform.AssetLoader.Exists(uri))
                Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(uri));
        }
        catch (Exception e) when (e is System.IO.IOException or NotSupportedException)
        { }
    }

    /// <summary>
    /// Wraps a control in a panel centered on both axes, used for the loading message.
    /// </summary>
    private static Control Center(Control c)
    {
        var panel = new Panel();
        panel.Children.Add(c);
        panel.HorizontalAlignment = HorizontalAlignment.Center;
        panel.VerticalAlignment = VerticalAlignment.Center;
        return panel;
    }

    // --- activación -------------------------------------------------------

    private void ShowActivation(string message)
    {
        // Stopping the countdown first keeps Tick from calling ShowActivation again while this
        // screen is up.
        _clock?.Stop();
        var view = new ActivationView(message);

        // On success, both callbacks replace the window content with the main shell. On failure,
        // this view stays and shows the result's message.
        view.OnTrial = async () =>
        {
            var result = await _client.StartTrialAsync();
            if (result.Valid) ShowMain(result);
            else view.SetError(result.Message);
        };
        view.OnActivate = async key =>
        {
            var result = await _client.CheckAsync(key);
            if (result.Valid) ShowMain(result);
            else view.SetError(result.Message);
        };

        Content = view;
    }

    // --- app principal ----------------------------------------------------

    private void ShowMain(LicenseResult license)
    {
        _token = license.Token;
        _online = license.Online;

        // Every view is rebuilt on each call, so returning from activation yields a fresh shell
        // bound to the new token.
        _sidebar = new Sidebar();
        _home = new HomeView(_token.Customer, _settings)
        {
            GoToLicense = () => _sidebar.Select(Section.License, raise: true),
            GoToLargeFiles = () => _sidebar.Select(Section.LargeFiles, raise: true),
            GoToDuplicates = () => _sidebar.Select(Section.Duplicates, raise: true),
            GoToUninstaller = () => _sidebar.Select(Section.Uninstaller, raise: true),
            OnFreeRam = () => Task.Run(Performance.FreeInactiveMemory),
            OnCheckUpdate = () => Updates.NewerVersionAsync(),
        };

        // Al limpiar revalida la licencia (detecta revocaciones).
        _home.BeforeClean += async () =>
        {
            // Returning false cancels the clean. A token still accepted by StillValid passes at
            // once. Otherwise the key is checked again: a valid result replaces the token and
            // online flag, and a rejected key sends the user back to activation.
            if (_client.StillValid(_token)) return true;
            var recheck = await _client.CheckAsync(_token.Key);
            if (recheck.Valid)
            {
                _token = recheck.Token;
                _online = recheck.Online;
                return true;
            }
            ShowActivation(recheck.Message);
            return false;
        };

        var cleaning = new CleaningView();
        var apps = new AppsView();
        var largeFiles = new LargeFilesView();
        var duplicates = new DuplicatesView();
        var uninstaller = new UninstallerView();

        _licenseView = new LicenseView
        {
            OnChangeKey = () =>
            {
                // The license and settings views share this path: drop the key through Clear, then
                // show an activation screen with no message.
                _client.Clear();
                ShowActivation(null);
            },
        };
        // The license view gets the token before it is first shown. After that, its own Tick is
        // called from this window's Tick every second.
        _licenseView.SetToken(_token, _online);

        var settingsView = new SettingsView(_settings)
        {
            OnRemoveKey = () =>
            {
                _client.Clear();
                ShowActivation(null);
            },
            OnCheckUpdate = () => Updates.NewerVersionAsync(),
        };

        _views[Section.Home] = _home;
        _views[Section.Cleaning] = cleaning;
        _views[Section.Apps] = apps;
        _views[Section.LargeFiles] = largeFiles;
        _views[Section.Duplicates] = duplicates;
        _views[Section.Uninstaller] = uninstaller;
        _views[Section.License] = _licenseView;
        _views[Section.Settings] = settingsView;

        // A top padding of 54 clears the 44-pixel integrated title bar set in the constructor.
        _viewHost = new ContentControl
        {
            Padding = new Thickness(22, 54, 22, 20),
        };

        // Every sidebar selection flows through Navigate, including those raised by the home
        // shortcuts.
        _sidebar.SectionChanged = section => Navigate(section);

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("232,*"),
        };
        layout.Children.Add(_sidebar);
        Grid.SetColumn(_viewHost, 1);
        layout.Children.Add(_viewHost);

        Content = layout;
        // Home is shown first. Tick runs once right away so the footer and home license text are
        // filled before the first timer interval elapses.
        Navigate(Section.Home);

        // Respeta la preferencia del usuario (Ajustes): puede analizar al
        // abrir o dejarlo manual.
        if (_settings.AnalyzeOnOpen) _home.Kickoff();
        Tick();

        // Stopping any earlier timer prevents a second ShowMain call from leaving two timers
        // ticking.
        _clock?.Stop();
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => Tick();
        _clock.Start();

        // Revisa actualizaciones en segundo plano si la opción está activa.
        if (_settings.CheckUpdatesOnOpen)
        {
            // The update check runs on an unawaited thread-pool task. The dialog is marshalled
            // back to the UI thread because Avalonia controls must be used there.
            _ = Task.Run(async () =>
            {
                // A null result means there is no newer version, and the task ends without a
                // prompt.
                if (await Updates.NewerVersionAsync() is not { } version) return;
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    if (await Confirm.AskAsync(this, $"¿Descargar la versión {version}?",
                            "Hay una versión nueva de MELVIRA Cleaner.", "Descargar"))
                        Updates.Open("https://descargas.example/descargas/Cleaner-Mac.zip");
                });
            });
        }
    }

    // Transición de vista: la vista entrante entra con fundido + ligero
    // desplazamiento vertical.
    private void Navigate(Section section)
    {
        // Does nothing before ShowMain creates the host, or for a section that has no registered
        // view.
        if (_viewHost is null || !_views.TryGetValue(section, out var view)) return;

        if (!AppTheme.ReduceMotion)
        {
            // The view starts transparent and shifted 6 pixels down before it joins the tree.
            // Posting the final values at Loaded priority lets the opacity transition run from 0
            // to 1 over 220 ms once the view is laid out.
            view.Opacity = 0;
            view.RenderTransform = new TranslateTransform(0, 6);
            view.Transitions = new Avalonia.Animation.Transitions
            {
                new Avalonia.Animation.DoubleTransition
                {
                    Property = Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(220),
                    Easing = AppTheme.SalidaFuerte,
                },
            };
        }

        _viewHost.Content = view;

        if (!AppTheme.ReduceMotion)
        {
            Dispatcher.UIThread.Post(() =>
            {
                view.Opacity = 1;
                view.RenderTransform = new TranslateTransform(0, 0);
            }, DispatcherPriority.Loaded);
        }
    }

    private void Tick()
    {
        if (_token is null) return;
        // With 2 days 5 hours 3 minutes left, soon is true and the text is "Quedan 2d 05h 03m".
        // With 7 hours 4 minutes 9 seconds left, it switches to the clock form 07:04:09. At zero
        // or below, it reads as expired.
        var remaining = _token.ExpiresAt - DateTime.UtcNow;
        bool soon = remaining.TotalDays < 3;
        string expires = remaining <= TimeSpan.Zero ? "Licencia vencida"
            : remaining.TotalDays >= 1
                ? $"Quedan {(int)remaining.TotalDays}d {remaining.Hours:00}h {remaining.Minutes:00}m"
                : $"Quedan {(int)remaining.TotalHours:00}:{remaining.Minutes:00}:{remaining.Seconds:00}";
        // The offline marker is added only while time remains.
        if (!_online && remaining > TimeSpan.Zero) expires += " · sin conexión";

        _sidebar?.SetFooter(_token.Customer, expires, _online, soon);
        // The home status uses whole days, so with less than a day left it reports 0 days in the
        // "due soon" wording.
        _home?.SetLicenseState(remaining > TimeSpan.Zero,
            soon ? $"● Vence pronto · quedan {(int)remaining.TotalDays} días"
                 : $"● Activa · quedan {(int)remaining.TotalDays} días");
        _licenseView?.Tick();

        // Expiry stops the timer before switching screens, so this branch runs once per session.
        if (remaining <= TimeSpan.Zero)
        {
            _clock?.Stop();
            ShowActivation("Tu licencia venció.");
        }
    }
}

internal static class Program
{
    /// <summary>
    /// Marks the main thread as a single-threaded COM apartment, which Windows UI services such as
    /// the clipboard and dialogs expect.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();
}

public sealed class App : Application
{
    public override void Initialize()
    {
        // The Fluent theme and dark variant are set before any window exists, so the main window
        // uses them from its first frame.
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // A window is created only under the classic desktop lifetime, which is the one Main
        // starts.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
