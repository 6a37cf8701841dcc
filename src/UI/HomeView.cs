/*
 * Builds the cleaner's home screen: a greeting header, a ring showing how many bytes can be freed,
 * status metrics, a checklist of the cleaning categories from MacCleaner.Items, quick-action cards
 * and a system-info card. Analyze measures each category on a worker thread, one at a time, and
 * stores the byte count in that row's result Tag. Estimate then sums the Tags of the checked rows
 * into the ring and the status line. CleanAsync asks the BeforeClean handler and a confirmation
 * dialog first, then cleans only the checked rows in order and reports a running total.
 * Navigation, RAM freeing and update checks go through callbacks the host assigns, and
 * RefreshSystemInfo gathers memory, battery and disk figures off the UI thread and posts them
 * back.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ObraNia.Core;

namespace ObraNia.UI;

public sealed class HomeView : UserControl
{
    /// <summary>
    /// One entry per MacCleaner item, in list order. The result TextBlock's Tag holds the last
    /// measured size in bytes as a long, which Estimate reads, so a row adds nothing to the total
    /// until Analyze has set its Tag.
    /// </summary>
    private readonly List<(CleanItem Item, CheckBox Check, TextBlock Result)> _rows = new();
    private readonly TextBlock _ringVal;
    private readonly TextBlock _ringLbl;
    /// <summary>
    /// Foreground arc drawn over the grey track. It starts at -90 (the top), and AnimateRing sets
    /// its sweep angle to the estimate's share of a 10 GiB scale.
    /// </summary>
    private readonly Arc _ringFg;
    private readonly TextBlock _status;
    /// <summary>
    /// Both buttons are disabled while Analyze or CleanAsync runs, so runs cannot overlap. Clean
    /// stays disabled until the first analysis finishes.
    /// </summary>
    private readonly Button _analyze, _clean;
    private readonly ProgressBar _progress;
    private readonly TextBlock _greet, _heroMsg, _lastClean, _licState, _diskInfo;
    private readonly ProgressBar _diskBar;
    private readonly Border _fdaBanner;
    private readonly TextBlock _qaUpdateTitle, _ramInfo, _sysInfo;

    /// <summary>
    /// Assigned by the host. Each quick-action card invokes its callback with a null-conditional
    /// call, so a card whose callback is unassigned does nothing when clicked.
    /// </summary>
    public Action? GoToLicense, GoToLargeFiles, GoToDuplicates, GoToUninstaller;   // que App cambie de pestaña
    public Func<Task<bool>>? OnFreeRam;                          // que App libere RAM; false si no pudo
    /// <summary>
    /// A null result means no newer version was found, and the update card's text switches on that.
    /// </summary>
    public Func<Task<string?>>? OnCheckUpdate;                   // que App busque actualización y devuelva la versión nueva

    /// <summary>Se llama antes de empezar a borrar. Si devuelve false, no se borra nada.</summary>
    public event Func<Task<bool>>? BeforeClean;

    /// <summary>
    /// customerName only feeds the greeting, and settings only decides whether the row named
    /// "Papelera" starts checked. The layout is built top-down, then system info is refreshed, and
    /// the event handlers are attached last.
    /// </summary>
    public HomeView(string customerName, AppSettings settings)
    {
        // ── Encabezado tipo hero ──────────────────────────────────────────
        _greet = AppTheme.TituloGrande($"{Saludo()}, {customerName}");
        _heroMsg = AppTheme.Texto13("Tu Mac está en buen estado. Analiza para ver cuánto espacio puedes recuperar.",
            AppTheme.Gris);
        _heroMsg.TextWrapping = TextWrapping.Wrap;

        // When the image is unavailable, the hero grid keeps only its left column with the
        // greeting and message.
        var hero = TryHero();

        var heroGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var heroLeft = new StackPanel { Spacing = 6, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        heroLeft.Children.Add(_greet);
        heroLeft.Children.Add(_heroMsg);
        heroGrid.Children.Add(heroLeft);
        if (hero is not null)
        {
            Grid.SetColumn(hero, 1);
            heroGrid.Children.Add(hero);
        }

        var heroBorder = new Border
        {
            CornerRadius = new Avalonia.CornerRadius(14),
            BorderBrush = AppTheme.Alpha("#5AB0FF", .25),
            BorderThickness = new Avalonia.Thickness(1),
            Padding = new Avalonia.Thickness(20),
            Child = heroGrid,
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#15306A"), 0),
                    new GradientStop(Color.Parse("#0F1C44"), 1),
                }
            },
        };

        // ── Anillo central con la promesa ─────────────────────────────────
        _ringVal = new TextBlock
        {
            Text = "0 KB",
            Foreground = AppTheme.Texto,
            FontSize = 30,
            FontWeight = Avalonia.Media.FontWeight.ExtraBold,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        _ringLbl = AppTheme.Nota("listo para analizar");
        _ringLbl.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        // Starts with a zero sweep, so the ring stays empty until an estimate exists.
        _ringFg = new Arc
        {
            Width = 150, Height = 150, StartAngle = -90, SweepAngle = 0,
            Stroke = RingBrush(), StrokeThickness = 12, StrokeLineCap = PenLineCap.Round,
        };
        var track = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 150, Height = 150,
            Stroke = AppTheme.Linea2, StrokeThickness = 12,
        };
        var ring = new Panel
        {
            Width = 150, Height = 150,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Children = { track, _ringFg },
        };
        ring.Children.Add(new StackPanel
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Spacing = 2,
            Children = { _ringVal, _ringLbl },
        });

        // ── Estado del Mac ────────────────────────────────────────────────
        _diskInfo = AppTheme.Nota("");
        // The 0–100 range matches the percentage computed in RefreshSystemInfo.
        _diskBar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 4, Foreground = AppTheme.Cian, Background = AppTheme.Linea, CornerRadius = new Avalonia.CornerRadius(2) };
        _lastClean = AppTheme.Nota("Todavía no limpiaste con esta app.");
        _licState = AppTheme.Nota("", AppTheme.Verde);

        var status = new StackPanel { Spacing = 12, Margin = new Avalonia.Thickness(0, 14, 0, 0) };
        var diskStack = new StackPanel { Spacing = 4 };
        diskStack.Children.Add(_diskInfo);
        diskStack.Children.Add(_diskBar);
        status.Children.Add(Metrica("disk", "Espacio en disco", diskStack));
        status.Children.Add(Metrica("clock", "Última limpieza", _lastClean));
        status.Children.Add(Metrica("shield", "Licencia", _licState));

        var statusStack = new StackPanel();
        statusStack.Children.Add(ring);
        statusStack.Children.Add(status);
        var statusCard = AppTheme.Tarjeta_(statusStack);

        // ── Tarjeta: qué se puede limpiar ─────────────────────────────────
        _fdaBanner = BuildFdaBanner();

        var howMuch = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        howMuch.Children.Add(AppTheme.Subtitulo("¿Qué limpiar?"));
        var selectAll = AppTheme.BotonSecundario("Seleccionar todo"); selectAll.Height = 28; selectAll.FontSize = 12;
        Grid.SetColumn(selectAll, 1); howMuch.Children.Add(selectAll);

        var itemsList = new StackPanel { Spacing = 8, Margin = new Avalonia.Thickness(0, 10, 0, 0) };
        foreach (var item in MacCleaner.Items)
        {
            var result = new TextBlock { Text = "—", Foreground = AppTheme.Gris, FontWeight = Avalonia.Media.FontWeight.SemiBold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            // Only the item whose name is exactly "Papelera" takes its default from settings;
            // every other item uses its own DefaultOn.
            bool defaultOn = item.Name == "Papelera" ? settings.TrashCheckedByDefault : item.DefaultOn;
            var check = new CheckBox { IsChecked = defaultOn, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            // Items that need full disk access get a lock marker after their name.
            check.Content = new StackPanel
            {
                Children =
                {
                    AppTheme.NombreFila(item.NeedsFullDiskAccess ? $"{item.Name}  🔒" : item.Name),
                    AppTheme.Nota(item.Description),
                }
            };
            var rowGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            rowGrid.Children.Add(check);
            Grid.SetColumn(result, 1); rowGrid.Children.Add(result);
            itemsList.Children.Add(new Border
            {
                Background = AppTheme.Fila,
                CornerRadius = new Avalonia.CornerRadius(9),
                Padding = new Avalonia.Thickness(12, 10),
                Child = rowGrid,
            });
            _rows.Add((item, check, result));
        }
        selectAll.Click += (_, _) =>
        {
            // If every row is checked, the click unchecks them all; otherwise it checks them all.
            // With three rows and two checked, one click checks the third. Each change also fires
            // Estimate through the handlers attached at the end of the constructor.
            var allOn = _rows.All(r => r.Check.IsChecked == true);
            foreach (var r in _rows) r.Check.IsChecked = !allOn;
        };

        // Barra de acciones
        _status = AppTheme.Nota("Pulsa Analizar para empezar.");
        _analyze = AppTheme.BotonSecundario("Analizar", 110);
        _clean = AppTheme.BotonPrincipal("Limpiar ✦", 130);
        // Enabled only at the end of Analyze, so cleaning cannot start before the sizes have been
        // measured.
        _clean.IsEnabled = false;

        var actionBar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        actionBar.Children.Add(_status);
        Grid.SetColumn(_analyze, 1); actionBar.Children.Add(_analyze);
        Grid.SetColumn(_clean, 2); _clean.Margin = new Avalonia.Thickness(8, 0, 0, 0); actionBar.Children.Add(_clean);
        _progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 4, Foreground = AppTheme.Cian, Background = AppTheme.Linea, Margin = new Avalonia.Thickness(0, 10, 0, 0) };

        var howMuchStack = new StackPanel();
        howMuchStack.Children.Add(howMuch);
        howMuchStack.Children.Add(_fdaBanner);
        howMuchStack.Children.Add(itemsList);
        howMuchStack.Children.Add(actionBar);
        howMuchStack.Children.Add(_progress);
        var howMuchCard = AppTheme.Tarjeta_(howMuchStack);

        // ── Tarjeta: accesos rápidos ──────────────────────────────────────
        var qaUpdate = QuickAction("check", _qaUpdateTitle = AppTheme.NombreFila("Buscando actualización…"), "Comprobando versión…", out var qaUpdateSub);
        // Keeps the download handler from being attached more than once across repeated clicks.
        var downloadHooked = false;
        // Every click reruns the update check. Once a newer version has been seen, later clicks
        // also open the download through the extra handler, alongside the check.
        qaUpdate.PointerPressed += async (_, _) =>
        {
            if (OnCheckUpdate is null) return;
            var newVersion = await OnCheckUpdate();
            _qaUpdateTitle.Text = newVersion is null ? "Ya tienes la última versión" : $"Descargar versión {newVersion}";
            qaUpdateSub.Text = newVersion is null
                ? $"Versión {Updates.Current}"
                : "Haz clic para abrir la descarga";
            if (newVersion is not null && !downloadHooked)
            {
                downloadHooked = true;
                // Attached only after the first click that finds a newer version, so that click
                // just reports the version and later clicks open the download.
                qaUpdate.PointerPressed += (_, _) => Updates.Open("https://descargas.example/descargas/Cleaner-Mac.zip");
            }
        };

        var qaRam = QuickAction("chip", "Liberar RAM inactiva", "Calculando…", out var qaRamSub);
        // Kept as a field so RefreshSystemInfo can overwrite this sub-line with the current free
        // RAM.
        _ramInfo = qaRamSub;
        qaRam.PointerPressed += async (_, _) =>
        {
            if (OnFreeRam is null) return;
            qaRamSub.Text = "Liberando…";
            // On failure the message stays until a later refresh replaces it. On success, the
            // refresh posts the new free-RAM figure.
            if (!await OnFreeRam()) { qaRamSub.Text = "No se pudo liberar: requiere permiso de administrador"; return; }
            RefreshSystemInfo();
        };
        var qaKey = QuickAction("key", "Cambiar key", "Ver tu licencia", out _);
        qaKey.PointerPressed += (_, _) => GoToLicense?.Invoke();
        var qaLarge = QuickAction("files", "Archivos grandes", "Ver qué ocupa espacio", out _);
        qaLarge.PointerPressed += (_, _) => GoToLargeFiles?.Invoke();
        var qaDup = QuickAction("copy", "Archivos duplicados", "Buscar copias repetidas", out _);
        qaDup.PointerPressed += (_, _) => GoToDuplicates?.Invoke();
        var qaUninst = QuickAction("box", "Desinstalar apps", "Quitar apps que no usas", out _);
        qaUninst.PointerPressed += (_, _) => GoToUninstaller?.Invoke();

        var quick = new StackPanel { Spacing = 10 };
        quick.Children.Add(AppTheme.Subtitulo("Accesos rápidos"));
        quick.Children.Add(qaUpdate);
        quick.Children.Add(qaRam);
        quick.Children.Add(qaKey);
        quick.Children.Add(qaLarge);
        quick.Children.Add(qaDup);
        quick.Children.Add(qaUninst);

        // ── Este Mac ──────────────────────────────────────────────────────
        _sysInfo = AppTheme.Nota("Cargando…");
        var sysStack = new StackPanel { Spacing = 8 };
        sysStack.Children.Add(AppTheme.Subtitulo("Este Mac"));
        sysStack.Children.Add(_sysInfo);
        var sysCard = AppTheme.Tarjeta_(sysStack);

        // Columna derecha
        var rightCol = new StackPanel { Spacing = 14, Width = 272 };
        rightCol.Children.Add(statusCard);
        rightCol.Children.Add(AppTheme.Tarjeta_(quick));
        rightCol.Children.Add(sysCard);

        // Columna izquierda
        var left = new StackPanel { Spacing = 14 };
        left.Children.Add(heroBorder);
        left.Children.Add(howMuchCard);

        var outer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        outer.Children.Add(left);
        Grid.SetColumn(rightCol, 1);
        rightCol.Margin = new Avalonia.Thickness(14, 0, 0, 0);
        outer.Children.Add(rightCol);

        // The right column has a fixed width of 272 and the left column takes the remaining space.
        // The ScrollViewer lets the whole page scroll vertically.
        Content = new ScrollViewer { Content = outer, Padding = new Avalonia.Thickness(0, 0, 4, 0) };

        // Runs on a background task, so the "Cargando…" and "Calculando…" placeholders show until
        // its results are posted.
        RefreshSystemInfo();

        // ── Eventos ───────────────────────────────────────────────────────
        foreach (var r in _rows)
            r.Check.IsCheckedChanged += (_, _) => Estimate();
        // Attached after all rows exist. Checkbox changes before any analysis recompute an
        // estimate in which unmeasured rows count as zero.
        _analyze.Click += async (_, _) => await Analyze();
        _clean.Click += async (_, _) => await CleanAsync();
    }

    // ── Componentes visuales ──────────────────────────────────────────────
    private static string Saludo()
    {
        // Uses the local hour: before 12 is morning, 12 to 18 is afternoon, and 19 onward is
        // night. For example, 18:59 gives "Buenas tardes" and 19:00 gives "Buenas noches".
        var h = DateTime.Now.Hour;
        if (h < 12) return "Buenos días";
        if (h < 19) return "Buenas tardes";
        return "Buenas noches";
    }

    /// <summary>
    /// Returns a new gradient brush on every call.
    /// </summary>
    private static IBrush RingBrush() => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        GradientStops = { new GradientStop(Color.Parse("#38BDF8"), 0), new GradientStop(Color.Parse("#2F6BFF"), 1) }
    };

    /// <summary>Ilustración 3D del encabezado, o null si no está disponible.</summary>
    private static Control? TryHero() => Assets.TryImage("hero-3d.png", 150);

    /// <summary>
    /// Two columns: a fixed icon square on the left, with the label above the value on the right.
    /// The value control is passed in so the caller keeps a reference to it and can update its text
    /// later.
    /// </summary>
    private static Control Metrica(string icon, string label, Control value)
    {
        var iconBox = new Border
        {
            Width = 30, Height = 30, CornerRadius = new Avalonia.CornerRadius(8),
            Background = AppTheme.Tarjeta2,
            Child = Icons.Make(icon, 15, AppTheme.Azul2),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
        };
        var stack = new StackPanel { Margin = new Avalonia.Thickness(10, 0, 0, 0), Spacing = 2 };
        stack.Children.Add(AppTheme.NombreFila(label));
        stack.Children.Add(value);
        Grid.SetColumn(stack, 1);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        grid.Children.Add(iconBox);
        grid.Children.Add(stack);
        return grid;
    }

    /// <summary>Tarjeta de acceso rápido: icono cuadrado, título, detalle y chevron. El detalle se entrega aparte para cambiarlo después.</summary>
    private static Border QuickAction(string icon, string title, string sub, out TextBlock subText)
        => QuickAction(icon, new TextBlock
        {
            Text = title,
            Foreground = AppTheme.Texto,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            FontSize = 13,
        }, sub, out subText);

    // Versión que acepta el título ya construido.
    private static Border QuickAction(string icon, TextBlock titleBlock, string sub, out TextBlock subText)
    {
        // Handed out through the out parameter so the caller can rewrite the detail text after the
        // card is built.
        subText = AppTheme.Nota(sub);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(new Border
        {
            Width = 32, Height = 32, CornerRadius = new Avalonia.CornerRadius(9),
            Background = AppTheme.Fila,
            Child = Icons.Make(icon, 15, AppTheme.Azul2),
        });
        var text = new StackPanel { Margin = new Avalonia.Thickness(10, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        text.Children.Add(titleBlock);
        text.Children.Add(subText);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var chev = Icons.Make("chev", 13, AppTheme.Gris2);
        Grid.SetColumn(chev, 2);
        grid.Children.Add(chev);
        // Callers attach PointerPressed to the returned border to make the whole card clickable.
        return AppTheme.AccesoRapido(grid);
    }

    /// <summary>Franja que aparece sólo si falta el acceso total al disco; desaparece al revisar cuando ya está concedido.</summary>
    private Border BuildFdaBanner()
    {
        var openSettings = AppTheme.BotonSecundario("Abrir Configuración"); openSettings.Height = 30; openSettings.FontSize = 12;
        var recheck = AppTheme.BotonSecundario("Ya lo activé, revisar"); recheck.Height = 30; recheck.FontSize = 12;

        openSettings.Click += (_, _) => MacCleaner.OpenFullDiskAccessSettings();

        // Visibility is computed once, when the banner is built; after that only the recheck
        // button updates it.
        var banner = new Border
        {
            Background = AppTheme.Alpha("#D9A441", .14),
            BorderBrush = AppTheme.Ambar,
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(10),
            Padding = new Avalonia.Thickness(12, 10),
            Margin = new Avalonia.Thickness(0, 10, 0, 0),
            IsVisible = !MacCleaner.HasFullDiskAccess(),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    AppTheme.Texto13("🔒 Para vaciar la Papelera y limpiar Mail, dale \"Acceso total al disco\" a MELVIRA Cleaner."),
                    new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { openSettings, recheck } },
                }
            }
        };

        recheck.Click += async (_, _) =>
        {
            // If access is now granted, the banner hides and a fresh analysis runs, so the sizes
            // are measured again with the new access.
            banner.IsVisible = !MacCleaner.HasFullDiskAccess();
            if (!banner.IsVisible) await Analyze();
        };
        return banner;
    }

    /// <summary>
    /// Called at construction, after a successful RAM release and after cleaning. Each call starts
    /// a new background task.
    /// </summary>
    private void RefreshSystemInfo()
    {
        // Medir memoria, batería y disco se hace fuera del hilo de la interfaz.
        Task.Run(() =>
        {
            var mem = Performance.GetMemoryInfo();
            var batt = Performance.GetBatteryInfo();
            var ramLine = "RAM libre: " + MacCleaner.Format(mem.FreeBytes) + " de " + MacCleaner.Format(mem.TotalBytes);
            var sysText = $"{ramLine}\nBatería: {batt.Percent}% · {batt.Condition} ({batt.CycleCount} ciclos)";

            try
            {
                // Picks the ready drive mounted at "/". If there is none, the disk line and bar
                // keep their previous values.
                var drive = DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady && d.RootDirectory.FullName == "/");
                if (drive is not null)
                {
                    var used = drive.TotalSize - drive.AvailableFreeSpace;
                    // The zero check avoids dividing by zero. With 500 GB total and 200 GB free,
                    // used is 300 GB and pct is 60.
                    var pct = drive.TotalSize == 0 ? 0 : (double)used / drive.TotalSize * 100;
                    // Controls may only be touched on the UI thread, so the computed values are
                    // posted back to it.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        _diskInfo.Text = $"{MacCleaner.Format(used)} usados de {MacCleaner.Format(drive.TotalSize)}";
                        _diskBar.Value = pct;
                    });
                }
            }
            catch (IOException) { }

            // Posted whatever happened with the disk. An IOException from the drive query is
            // swallowed, so memory and battery still appear.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                _ramInfo.Text = ramLine;
                _sysInfo.Text = sysText;
            });
        });
    }

    // ── Lógica de limpieza ────────────────────────────────────────────────
    private void Estimate()
    {
        // Rows never measured have no long Tag and add 0 to the sum.
        long total = _rows.Where(r => r.Check.IsChecked == true)
                          .Sum(r => r.Result.Tag is long b ? b : 0);
        _ringVal.Text = MacCleaner.Format(total);
        _ringLbl.Text = "para liberar";
        _status.Text = $"Puedes liberar unos {MacCleaner.Format(total)}.";
        // The ring fills relative to 10 GiB (10×1024³ bytes) and caps at full. For example, 2.5
        // GiB gives 0.25, a 90° sweep, and 12 GiB gives a full circle.
        AnimateRing(total == 0 ? 0 : Math.Min(1.0, total / (10.0 * 1024 * 1024 * 1024)));
    }

    /// <summary>
    /// The clamp keeps any fraction outside 0..1 within a single turn.
    /// </summary>
    private void AnimateRing(double fraction)
        => _ringFg.SweepAngle = 360 * Math.Clamp(fraction, 0, 1);

    /// <summary>
    /// Starts an analysis without awaiting it, so this returns while measurement continues.
    /// </summary>
    public void Kickoff() => Analyze();

    /// <summary>
    /// The note text is shown as given, in green when active and in amber otherwise.
    /// </summary>
    public void SetLicenseState(bool active, string note)
    {
        _licState.Text = note;
        _licState.Foreground = active ? AppTheme.Verde : AppTheme.Ambar;
    }

    private async Task Analyze()
    {
        _analyze.IsEnabled = _clean.IsEnabled = false;
        _status.Text = "Analizando tu Mac…";
        int done = 0;
        foreach (var r in _rows)
        {
            r.Result.Text = "…";
            // Measures one category at a time on the thread pool. The await resumes on the UI
            // thread, where the row and the progress bar are then updated.
            long b = await Task.Run(r.Item.Measure);
            r.Result.Tag = b;
            r.Result.Text = MacCleaner.Format(b);
            r.Result.Foreground = AppTheme.Gris;
            // Progress after each row: with 5 rows the bar reads 20, 40, 60, 80 and 100, then
            // resets to 0 after the loop.
            _progress.Value = ++done * 100.0 / _rows.Count;
        }
        _progress.Value = 0;
        // Recomputes the ring and the status line from the Tags just stored.
        Estimate();
        _analyze.IsEnabled = _clean.IsEnabled = true;
    }

    private async Task CleanAsync()
    {
        // The host can veto the run. If BeforeClean returns false, nothing is deleted and no
        // dialog is shown.
        if (BeforeClean is not null && !await BeforeClean()) return;

        // The checked rows are captured before the dialog, so checkbox changes made later do not
        // alter this run.
        var selected = _rows.Where(r => r.Check.IsChecked == true).ToList();
        if (selected.Count == 0) { _status.Text = "No marcaste nada."; return; }

        // The dialog's parent is the window hosting this view, or null when VisualRoot is not a
        // Window.
        if (!await Confirm.AskAsync(
                VisualRoot as Avalonia.Controls.Window,
                "¿Limpiar lo seleccionado?",
                $"Se van a borrar {selected.Count} categorías. Lo que vaya a la Papelera se puede recuperar; lo demás no.",
                "Limpiar"))
            return;

        _analyze.IsEnabled = _clean.IsEnabled = false;
        // During cleaning, the ring's number shows the freed total instead of the estimate; the
        // arc keeps its earlier sweep.
        _ringLbl.Text = "liberado";
        long freed = 0; int done = 0;
        foreach (var r in selected)
        {
            _status.Text = $"Limpiando: {r.Item.Name}…";
            // Each Clean returns the bytes it freed, which are added to the running total.
            long b = await Task.Run(r.Item.Clean);
            freed += b;
            // The row's Tag keeps the measured size, so estimates made before the next Analyze
            // still use the earlier measurements.
            r.Result.Text = $"✓ {MacCleaner.Format(b)}";
            r.Result.Foreground = AppTheme.Verde;
            _ringVal.Text = MacCleaner.Format(freed);
            _progress.Value = ++done * 100.0 / selected.Count;
        }
        _progress.Value = 0;
        _status.Text = $"¡Listo! Se liberaron {MacCleaner.Format(freed)}.";
        _lastClean.Text = $"Hoy · {MacCleaner.Format(freed)} liberados";
        // Only Analyze is re-enabled. Clean stays disabled until a new analysis has measured the
        // sizes again.
        _analyze.IsEnabled = true;
        RefreshSystemInfo();
    }
}
