/*
 * Builds a page that lists installed apps as cards. Each card sets the app's own size against the
 * size of the leftover cache files found for it, and offers a button that moves those leftovers to
 * the Trash. The constructor lays out the page and calls Load, which lists and measures the apps
 * on a background task. Load posts each finished card to the UI thread, so the cards appear one by
 * one as their sizes are known. Card builds a single card from the measured values and wires up
 * its button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ObraNia.Core;

namespace ObraNia.UI;

/// <summary>Aplicaciones: tamaño de cada .app y sus restos en ~/Library.</summary>
public sealed class AppsView : UserControl {
    private readonly WrapPanel _grid;
    /// <summary>
    /// Set on the first call, so later calls to Load return without starting a second scan.
    /// </summary>
    private bool _loaded;

    public AppsView() {
        _grid = new WrapPanel { Orientation = Orientation.Horizontal };
        var status = AppTheme.Nota("Buscando apps instaladas…");

        Content = new ScrollViewer {
            Content = new StackPanel {
                Spacing = 14,
                Children = {
                    AppTheme.TituloGrande("Aplicaciones"),
                    AppTheme.Nota("Azul: tamaño de la app. Ámbar: restos de caché que puede dejar en tu Library."),
                    status,
                    _grid,
                },
            },
        };
        Load(status);
    }

    private void Load(TextBlock status) {
        if (_loaded) return;
        _loaded = true;
        Task.Run(() => {
            var apps = AppUninstaller.ListApps();
            // Hides the "searching" note as soon as the list is known, before any app has been
            // measured.
            Dispatcher.UIThread.Post(() => status.IsVisible = false);
            foreach (var app in apps) {
                var appSize = MacCleaner.SizeOf(app.Path, false);
                var leftovers = AppUninstaller.FindLeftovers(app);
                var cacheSize = leftovers.Sum(l => l.Size);
                // UI elements may only be changed on the UI thread, so each card is posted rather
                // than added from the worker.
                Dispatcher.UIThread.Post(() => _grid.Children.Add(Card(app, appSize, cacheSize, leftovers)));
            }
        });
    }

    private static Control Card(InstalledApp app, long appSize, long cacheSize, List<LeftoverItem> leftovers) {
        var total = appSize + cacheSize;
        // The app's share of the total. The zero check avoids dividing by zero and gives a full
        // amber bar. For example, a 300 MB app with 100 MB of cache gives 0.75: 142.5 px blue and
        // 47.5 px amber.
        var ratio = total == 0 ? 0.0 : (double)appSize / total;

        var name = AppTheme.NombreFila(app.Name);
        var size = AppTheme.Nota(MacCleaner.Format(total));
        var bar = new StackPanel {
            Orientation = Orientation.Horizontal, Spacing = 0,
            Children = {
                new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = AppTheme.Azul, Width = 190 * ratio, HorizontalAlignment = HorizontalAlignment.Left },
                new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = AppTheme.Ambar, Width = 190 * (1 - ratio), HorizontalAlignment = HorizontalAlignment.Left },
            },
        };
        var leftoverLine = AppTheme.Nota(cacheSize == 0 ? "Sin restos de caché encontrados" : "Caché: " + MacCleaner.Format(cacheSize));

        var clean = AppTheme.BotonSecundario("Limpiar caché", 190);
        // Disabled when no leftovers were found, since there would be nothing to move.
        clean.IsEnabled = cacheSize > 0;
        clean.Click += async (_, _) => {
            // The owner window is taken from the button's visual root, which assumes the card is
            // hosted in a Window.
            if (!await Confirm.AskAsync((Window)clean.GetVisualRoot()!, "¿Limpiar la caché de " + app.Name + "?",
                    "Mueve esos restos a la Papelera. La app no se toca.", "Limpiar caché")) return;
            // Stays disabled after the move, so the same leftovers cannot be sent to the Trash
            // twice.
            clean.IsEnabled = false;
            clean.Content = "Limpiando…";
            await Task.Run(() => { foreach (var l in leftovers) AppUninstaller.MoveToTrash(l.Path); });
            clean.Content = "✓ Caché movida a la Papelera";
        };

        return new Border {
            Width = 230,
            Margin = new Thickness(0, 0, 14, 14),
            Child = AppTheme.Tarjeta_(new StackPanel {
                Spacing = 8,
                Children = {
                    new StackPanel {
                        Orientation = Orientation.Horizontal, Spacing = 10,
                        Children = {
                            new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(10), Background = AppTheme.Tarjeta2, Child = Icons.Make("box", 18, AppTheme.Azul2) },
                            new StackPanel { Children = { name, size } },
                        },
                    },
                    bar,
                    leftoverLine,
                    clean,
                },
            }),
        };
    }
}
