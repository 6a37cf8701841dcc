/*
 * Shows a list of large files found by LargeFiles.Find and lets the user reveal each one in Finder
 * or move it to the Trash. The constructor builds a header, a status note and an empty list, then
 * calls Load. Load runs the search on a thread-pool thread and posts the result back to the UI
 * thread, which hides the status note and fills the list. Row builds each entry, and its button
 * handlers capture the path and that row's own controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using ObraNia.Core;

namespace ObraNia.UI;

public sealed class LargeFilesView : UserControl
{
    private readonly StackPanel _list;
    /// <summary>
    /// Set on the first Load so the search starts at most once per instance.
    /// </summary>
    private bool _loaded;

    public LargeFilesView()
    {
        _list = new StackPanel { Spacing = 8 };
        var status = AppTheme.Nota("Buscando archivos de más de 100 MB en Descargas, Escritorio, Documentos y Películas…");
        var note = new Border
        {
            Background = AppTheme.Alpha("#34D399", 0.12),
            BorderBrush = AppTheme.Verde,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(10, 8),
            Child = AppTheme.Texto13("Mover a la Papelera no borra para siempre.", AppTheme.Verde),
        };
        Content = new ScrollViewer
        {
            Content = new StackPanel { Spacing = 14, Children = { AppTheme.TituloGrande("Archivos grandes"), note, status, _list } },
        };
        Load(status);
    }

    private void Load(TextBlock status)
    {
        if (_loaded) return;
        _loaded = true;
        // The search runs off the UI thread. Every control change goes through
        // Dispatcher.UIThread.Post because Avalonia controls may only be touched on the UI thread.
        _ = Task.Run(() =>
        {
            var files = LargeFiles.Find();
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                status.IsVisible = false;
                // With an empty result the list gets a single explanatory note; the status note is
                // hidden in both cases.
                if (files.Count == 0)
                {
                    _list.Children.Add(AppTheme.Nota("No encontré archivos de más de 100 MB en tus carpetas comunes."));
                    return;
                }
                foreach (var (path, size) in files)
                    _list.Children.Add(Row(path, size));
            });
        });
    }

    /// <summary>
    /// Lays out one row: name and folder stacked in the wide first column, then size, date and the
    /// two buttons in auto-width columns.
    /// </summary>
    private static Control Row(string path, long size)
    {
        DateTime? modified = null;
        // Uses the directory timestamp when the path is not a file; an IOException leaves modified
        // null, so the date shows "—".
        try { modified = File.Exists(path) ? File.GetLastWriteTime(path) : Directory.GetLastWriteTime(path); }
        catch (IOException) { }

        var name = AppTheme.NombreFila(Path.GetFileName(path));
        var folder = AppTheme.Nota(Path.GetDirectoryName(path) ?? "");
        var sizeText = AppTheme.Texto13(MacCleaner.Format(size));
        var date = AppTheme.Nota(modified?.ToString("dd MMM yyyy") ?? "—");

        var finder = AppTheme.BotonSecundario("Finder", width: 72);
        finder.Height = 28;
        finder.FontSize = 12;
        finder.Click += (_, _) =>
        {
            // Runs open with -R, which reveals the item in a Finder window. The process object is
            // disposed at once without waiting, and a launch failure is ignored.
            try { System.Diagnostics.Process.Start("open", ["-R", path]).Dispose(); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException) { /* best-effort */ }
        };
        var trash = AppTheme.BotonSecundario("Papelera", width: 80);
        trash.Height = 28;
        trash.FontSize = 12;
        var container = new Border { Background = AppTheme.Fila, CornerRadius = new CornerRadius(9), Padding = new Thickness(12, 10) };
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,1.3*,Auto,Auto,Auto,Auto"),
            Margin = new Thickness(0),
        };
        grid.Children.Add(new StackPanel { Children = { name, folder } });
        var sizeCell = new Panel { Children = { sizeText }, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(sizeCell, 2);
        grid.Children.Add(sizeCell);
        var dateCell = new Panel { Children = { date }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0) };
        Grid.SetColumn(dateCell, 3);
        grid.Children.Add(dateCell);
        Grid.SetColumn(finder, 4);
        finder.Margin = new Thickness(0, 0, 8, 0);
        grid.Children.Add(finder);
        Grid.SetColumn(trash, 5);
        grid.Children.Add(trash);
        container.Child = grid;
        // Attached after the container exists because the handler uses it to find the dialog's
        // owner and to dim the row.
        trash.Click += async (_, _) =>
        {
            // The owning window comes from the row's visual root; if that root is not a Window,
            // the cast passes null.
            var ok = await Confirm.AskAsync(container.GetVisualRoot() as Window,
                "¿Mover a la Papelera?", "\"" + Path.GetFileName(path) + "\" se puede recuperar desde la Papelera.", "Mover a la Papelera");
            if (!ok) return;
            // Both buttons are disabled during the move so that a second click cannot start
            // another move or a reveal.
            trash.IsEnabled = finder.IsEnabled = false;
            // The move runs off the UI thread. On success the row stays in place, dimmed, with its
            // buttons still disabled; on failure both buttons are re-enabled so the user can
            // retry.
            if (await Task.Run(() => AppUninstaller.MoveToTrash(path)))
            {
                container.Opacity = 0.55;
                trash.Content = "✓ Movido";
            }
            else { trash.Content = "Error"; trash.IsEnabled = finder.IsEnabled = true; }
        };
        return container;
    }
}
