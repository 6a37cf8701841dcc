/*
 * Builds a page with one card per cleaning category, each showing its paths, its current size and
 * a button to clean it. Sizes are measured on background tasks and written back on the UI thread
 * as each finishes. Cleaning also runs off the UI thread, and afterwards the size is replaced with
 * the amount freed. The cards are collected and handed to AppTheme.EntradaEscalonada once the page
 * is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using ObraNia.Core;

namespace ObraNia.UI;

/// <summary>Muestra exactamente lo que se va a borrar en cada categoría.</summary>
public sealed class CleaningView : UserControl {
    public CleaningView() {
        var list = new StackPanel { Spacing = 14 };
        var cards = new List<Control>();

        foreach (var item in MacCleaner.Items) {
            var size = AppTheme.NombreFila("…", AppTheme.Gris);
            var clean = AppTheme.BotonSecundario("Limpiar esta categoría", 180);

            var paths = new StackPanel { Spacing = 2, Margin = new Thickness(0, 8, 0, 0) };
            foreach (var p in item.Paths())
                paths.Children.Add(AppTheme.Nota("· " + p.Replace(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "~")));

            // Column 0 takes the remaining width for the name and description; columns 1 and 2
            // size to the size label and the button.
            var grid = new Grid { ColumnDefinitions = new("*,Auto,Auto") };
            grid.Children.Add(new StackPanel { Children = { AppTheme.NombreFila(item.Name), AppTheme.Nota(item.Description) } });
            size.SetValue(Grid.ColumnProperty, 1);
            size.VerticalAlignment = VerticalAlignment.Center;
            size.Margin = new Thickness(0, 0, 12, 0);
            clean.SetValue(Grid.ColumnProperty, 2);
            grid.Children.Add(size);
            grid.Children.Add(clean);

            var body = new StackPanel { Children = { grid, paths } };
            var card = AppTheme.Tarjeta_(body);
            list.Children.Add(card);
            cards.Add(card);

            // The measurement runs in parallel for every category, and each label updates
            // independently when its own result arrives.
            Task.Run(item.Measure).ContinueWith(t => Dispatcher.UIThread.Post(() => {
                size.Text = MacCleaner.Format(t.Result);
                // Keeps the raw byte count on the label next to its formatted text.
                size.Tag = t.Result;
            }));

            clean.Click += async (_, _) => {
                if (!await Confirm.AskAsync((Window)VisualRoot!, $"¿Limpiar {item.Name}?",
                        "Esto borra lo que haya en esa categoría ahora mismo.", "Limpiar")) return;
                clean.IsEnabled = false;
                var freed = await Task.Run(item.Clean);
                size.Text = "✓ " + MacCleaner.Format(freed);
                size.Foreground = AppTheme.Verde;
                // Re-enabled so the category can be cleaned again once it fills up.
                clean.IsEnabled = true;
            };
        }

        Content = new ScrollViewer {
            Content = new StackPanel {
                Spacing = 14,
                Children = {
                    AppTheme.TituloGrande("Limpieza"),
                    AppTheme.Nota("Esto es exactamente lo que se borra en cada categoría."),
                    list,
                },
            },
        };
        AppTheme.EntradaEscalonada(cards);
    }
}
