/*
 * Shows groups of duplicate files and moves the copies the user ticks to the Trash. The
 * constructor builds the layout and calls Load, which runs DuplicateFinder.Find on a background
 * task and posts the results back to the UI thread, where GroupCard builds one card per group.
 * Every checkbox goes into _checks, which UpdateGoLabel reads to count ticked files and GoClick
 * reads to collect their paths. The first path of each group starts unticked and is marked as
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ObraNia.Core;

namespace ObraNia.UI;

public sealed class DuplicatesView : UserControl
{
    private readonly StackPanel _groups;
    private readonly Button _goBtn;
    private readonly List<CheckBox> _checks = new();
    /// <summary>
    /// Guards Load so the search starts at most once for this view.
    /// </summary>
    private bool _loaded;

    public DuplicatesView()
    {
        _groups = new StackPanel { Spacing = 16 };
        var status = AppTheme.Nota("Buscando duplicados… puede tardar hasta 25 segundos.");

        _goBtn = AppTheme.BotonPrincipal("Mover 0 a la Papelera", 220);
        _goBtn.IsVisible = false;
        _goBtn.Click += GoClick;

        Content = new ScrollViewer { Content = new StackPanel
        {
            Spacing = 14,
            Children =
            {
                AppTheme.TituloGrande("Duplicados"),
                AppTheme.Nota("Busca en Descargas, Escritorio, Documentos y Películas. Dejamos una copia marcada para conservar."),
                status,
                _groups,
                _goBtn,
            },
        }};

        Load(status);
    }

    private void Load(TextBlock status)
    {
        if (_loaded) return;
        _loaded = true;
        // The search runs off the UI thread so the view stays responsive while the status note is
        // shown.
        _ = Task.Run(() =>
        {
            var groups = DuplicateFinder.Find();
            // Controls may only be changed on the UI thread, so the result is posted back before
            // the view is built.
            Dispatcher.UIThread.Post(() =>
            {
                status.IsVisible = false;
                if (groups.Count == 0)
                {
                    _groups.Children.Add(AppTheme.Nota("No encontré duplicados en esas carpetas."));
                    return;
                }
                foreach (var g in groups)
                    _groups.Children.Add(GroupCard(g));
                // The move button is shown only when at least one group was found.
                _goBtn.IsVisible = true;
                UpdateGoLabel();
            });
        });
    }

    private Control GroupCard(DuplicateGroup group)
    {
        // Treats Size as one copy's size, so the reclaimable space leaves out the kept copy: for
        // example, 3 copies of 10 MB give 20 MB.
        var header = AppTheme.NombreFila(
            $"{group.Paths.Count} copias de {MacCleaner.Format(group.Size)} — recuperas {MacCleaner.Format(group.Size * (group.Paths.Count - 1))}");
        var list = new StackPanel { Spacing = 4, Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        for (int i = 0; i < group.Paths.Count; i++)
        {
            var path = group.Paths[i];
            // Only index 0 starts unticked, but the user can still tick it.
            var keeper = i == 0;
            var check = new CheckBox
            {
                IsChecked = !keeper,
                Tag = path,
                Content = keeper
                    ? new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                        Children = { AppTheme.Texto13(path, AppTheme.Gris), Pill("Se conserva", AppTheme.Verde) } }
                    : AppTheme.Texto13(path),
            };
            _checks.Add(check);
            // Each toggle recounts all checkboxes across every group.
            check.IsCheckedChanged += (_, _) => UpdateGoLabel();
            list.Children.Add(check);
        }
        var stack = new StackPanel { Children = { header, list } };
        return AppTheme.Tarjeta_(stack);
    }

    private static Control Pill(string text, IBrush color)
    {
        // A corner radius far larger than the badge's height rounds its ends fully.
        return new Border
        {
            Background = color,
            CornerRadius = new Avalonia.CornerRadius(999),
            Padding = new Avalonia.Thickness(8, 2),
            Child = new TextBlock
            {
                Text = text, FontSize = 10.5, FontWeight = FontWeight.Bold, Foreground = Brushes.Black,
            },
        };
    }

    private void UpdateGoLabel()
    {
        // IsChecked is a nullable bool, so comparing with true leaves out both unchecked and null.
        var n = _checks.Count(c => c.IsChecked == true);
        _goBtn.Content = $"Mover {n} a la Papelera";
    }

    private async void GoClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The Tag of each checkbox holds the path that GroupCard set.
        var toRemove = _checks.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList();
        if (toRemove.Count == 0) return;
        if (!await Confirm.AskAsync(VisualRoot as Window, "¿Mover duplicados a la Papelera?",
            $"Se van a mover {toRemove.Count} archivos. Se pueden recuperar desde la Papelera.", "Mover a la Papelera"))
            return;

        // The button stays disabled after the run and its label is replaced with the result, so
        // the move can't be started again.
        _goBtn.IsEnabled = false;
        _goBtn.Content = "Moviendo…";
        // A file counts as failed when MoveToTrash returns false. The await resumes on the UI
        // thread, so the button can be updated afterwards.
        var (moved, failed) = await Task.Run(() =>
        {
            int ok = 0, bad = 0;
            foreach (var p in toRemove)
            {
                if (AppUninstaller.MoveToTrash(p)) ok++; else bad++;
            }
            return (ok, bad);
        });
        _goBtn.Content = failed == 0 ? $"✓ {moved} movidos a la Papelera" : $"Movidos {moved}, {failed} fallaron";
    }
}
