using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ObraNia.Core;

namespace ObraNia.UI;

/// <summary>Desinstalador: cada app con sus restos en ~/Library; todo va a la Papelera.</summary>
public sealed class UninstallerView : UserControl {
    private readonly StackPanel _list;

    public UninstallerView() {
        _list = new StackPanel { Spacing = 8 };
        var status = AppTheme.Nota("Buscando apps instaladas…");

        Content = new ScrollViewer {
            Content = new StackPanel {
                Spacing = 14,
                Children = {
                    AppTheme.TituloGrande("Desinstalador"),
                    AppTheme.Nota("La app y sus restos van a la Papelera: se pueden recuperar."),
                    status,
                    _list,
                },
            },
        };
        Load(status);
    }

    private void Load(TextBlock status) {
        // Status and the "no apps" note are posted before any leftovers are measured. After that,
        // each app's row is posted as soon as its size is known.
        Task.Run(() => {
            var apps = AppUninstaller.ListApps();
            Dispatcher.UIThread.Post(() => {
                status.IsVisible = false;
                if (apps.Count == 0) _list.Children.Add(AppTheme.Nota("No encontré apps instaladas."));
            });
            foreach (var app in apps) {
                var leftovers = AppUninstaller.FindLeftovers(app);
                // The total is the bundle plus every leftover.
                var size = MacCleaner.SizeOf(app.Path, false) + leftovers.Sum(l => l.Size);
                Dispatcher.UIThread.Post(() => _list.Children.Add(Row(app, size, leftovers)));
            }
        });
    }

    private static Control Row(InstalledApp app, long size, List<LeftoverItem> leftovers) {
        // For example "5 MB · 2 restos". The suffix is dropped when there are no leftovers.
        var note = AppTheme.Nota(MacCleaner.Format(size) + (leftovers.Count == 0 ? "" : $" · {leftovers.Count} restos"));
        var uninstall = AppTheme.BotonSecundario("Desinstalar", 120);
        uninstall.Click += async (_, _) => {
            // The row must be shown inside a Window, or this cast throws.
            if (!await Confirm.AskAsync((Window)uninstall.GetVisualRoot()!, "¿Desinstalar " + app.Name + "?",
                    "La app y sus restos se mueven a la Papelera.", "Desinstalar")) return;
            // This is never re-enabled, even when some items fail.
            uninstall.IsEnabled = false;
            var failed = await Task.Run(() =>
                leftovers.Select(l => l.Path).Prepend(app.Path).Count(p => !AppUninstaller.MoveToTrash(p)));
            note.Text = failed == 0 ? "✓ Movida a la Papelera con sus restos" : $"No se pudieron mover {failed} elementos";
            note.Foreground = failed == 0 ? AppTheme.Verde : AppTheme.Rojo;
        };

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(9), Background = AppTheme.Tarjeta2, Child = Icons.Make("box", 16, AppTheme.Azul2) });
        var texts = new StackPanel { Margin = new Thickness(10, 0), VerticalAlignment = VerticalAlignment.Center, Children = { AppTheme.NombreFila(app.Name), note } };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);
        Grid.SetColumn(uninstall, 2);
        grid.Children.Add(uninstall);
        return new Border { Background = AppTheme.Fila, CornerRadius = new CornerRadius(9), Padding = new Thickness(12, 10), Child = grid };
    }
}
