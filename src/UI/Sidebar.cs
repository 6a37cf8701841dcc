/*
 * Builds the fixed-width navigation column: a brand header, section buttons split into two groups
 * by a divider, and a footer with a status dot, name and clock text. A blue pill on a canvas sits
 * behind the buttons, and Select moves it to the chosen row by working out its top offset from the
 * row's index. The move is animated unless reduced motion is on or animate is false. Row clicks go
 * through Select, which then reports the section through SectionChanged. Buttons and badges are
 * kept per section, so SetBadge and SetFooter can update them later.
 */
namespace ObraNia.UI;

using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

/// <summary>Sidebar navy con índice animado. La píldora apunta al activo y se desliza.</summary>
public sealed class Sidebar : UserControl
{
    /// <summary>
    /// The pill uses the same height, so it covers a whole row.
    /// </summary>
    private const double RowHeight = 40;
    /// <summary>
    /// Keyed by section; a section built twice would replace the earlier entry.
    /// </summary>
    private readonly Dictionary<Section, Button> _buttons = new();
    private readonly Dictionary<Section, Border> _badges = new();
    private readonly Border _pill;
    private readonly Canvas _navCanvas;
    private readonly TextBlock _footName, _footClock;
    private readonly Border _dot;
    private Section _current;
    /// <summary>
    /// This is a plain public field, so assigning it replaces any earlier handler rather than
    /// adding another.
    /// </summary>
    public Action<Section>? SectionChanged;

    // Orden de la barra: Inicio, Limpieza, Apps, Archivos
    // grandes, Duplicados, Desinstalador | Licencia, Configuración.
    private static readonly (Section S, string Icon, string Label)[] Items =
    {
        (Section.Home, "home", "Inicio"),
        (Section.Cleaning, "broom", "Limpieza"),
        (Section.Apps, "grid", "Aplicaciones"),
        (Section.LargeFiles, "files", "Archivos grandes"),
        (Section.Duplicates, "copy", "Duplicados"),
        (Section.Uninstaller, "box", "Desinstalador"),
    };
    /// <summary>
    /// These are drawn below the divider, and Select adds the divider's extra height when it
    /// positions the pill on them.
    /// </summary>
    private static readonly (Section S, string Icon, string Label)[] ItemsBottom =
    {
        (Section.License, "key", "Licencia"), (Section.Settings, "gear", "Configuración")
    };

    public Sidebar()
    {
        Width = 232;

        var brand = new StackPanel { Margin = new Thickness(20, 50, 0, 18) };
        brand.Children.Add(new TextBlock { Text = "MELVIRA", Foreground = AppTheme.Texto,
            FontSize = 17, FontWeight = FontWeight.ExtraBold });
        brand.Children.Add(new TextBlock { Text = "C L E A N E R", Foreground = AppTheme.Cian,
            FontSize = 10, FontWeight = FontWeight.Bold });

        _pill = new Border { Background = AppTheme.Azul, CornerRadius = new CornerRadius(9),
            Height = RowHeight, Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        if (!AppTheme.ReduceMotion)
        {
            // Only Canvas.Top is animated, which is the value Select changes.
            _pill.Transitions = new Transitions { new DoubleTransition {
                Property = Canvas.TopProperty, Duration = TimeSpan.FromMilliseconds(320),
                Easing = AppTheme.SalidaFuerte } };
        }
        Canvas.SetLeft(_pill, 0);
        Canvas.SetTop(_pill, 0);
        _navCanvas = new Canvas { Width = 200 };
        _navCanvas.Children.Add(_pill);

        var rows = new StackPanel { Spacing = 2 };
        void AddRow(Section s, string icon, string label)
        {
            rows.Children.Add(MakeRow(s, icon, label));
        }
        foreach (var it in Items) AddRow(it.S, it.Icon, it.Label);
        rows.Children.Add(new Border { Height = 1, Background = AppTheme.Linea,
            Margin = new Thickness(4, 10) });
        foreach (var it in ItemsBottom) AddRow(it.S, it.Icon, it.Label);

        // The canvas is added before the rows, so the pill is drawn behind the row buttons.
        var navStack = new Panel();
        navStack.Children.Add(_navCanvas);
        navStack.Children.Add(rows);

        _dot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
            Background = AppTheme.Verde, VerticalAlignment = VerticalAlignment.Center };
        _footName = new TextBlock { Text = "Cliente", Foreground = AppTheme.Texto,
            FontSize = 13, FontWeight = FontWeight.SemiBold };
        _footClock = new TextBlock { Text = "", Foreground = AppTheme.Gris, FontSize = 11 };
        var foot = new Border { BorderBrush = AppTheme.Linea, BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(20, 14),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                Children = { _dot, new StackPanel { Children = { _footName, _footClock } } } } };

        var full = new DockPanel();
        DockPanel.SetDock(brand, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        full.Children.Add(brand);
        full.Children.Add(foot);
        full.Children.Add(new Border { Margin = new Thickness(16, 0), Child = navStack }); // centro: nav

        Content = new Border { Background = AppTheme.Lateral, Child = full };
        // SectionChanged is still null at this point, so nothing is raised during construction.
        Select(Section.Home, animate: false);
    }

    private Button MakeRow(Section section, string icon, string label)
    {
        var text = new TextBlock { Text = label, Foreground = AppTheme.Texto, FontSize = 13.5,
            FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        var badge = new Border { Background = AppTheme.Ambar, Padding = new Thickness(6, 2),
            CornerRadius = new CornerRadius(999), IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = "Vence pronto", Foreground = Brushes.Black,
                FontSize = 9.5, FontWeight = FontWeight.Bold } };
        // Badges start hidden and only SetBadge or SetFooter shows them.
        _badges[section] = badge;

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
            Margin = new Thickness(12, 0),
            Children = { Icons.Make(icon, 16, AppTheme.Texto), text, badge } };

        var btn = new Button { Content = content, Height = RowHeight,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
            Margin = new Thickness(0, 0, 0, 2) };
        // Every click goes through Select with animation and raises SectionChanged, even when the
        // row is already selected.
        btn.Click += (_, _) => Select(section, animate: true);
        _buttons[section] = btn;
        return btn;
    }

    public void Select(Section section, bool animate = true, bool raise = true)
    {
        _current = section;
        int idx = Array.FindIndex(Items, i => i.S == section);
        double top;
        // Each row takes 44 px: the 40 px height, the button's 2 px bottom margin and the panel's
        // 2 px spacing. For example, Duplicates at index 4 gives a top of 176.
        if (idx >= 0) top = idx * 44;
        else
        {
            int idx2 = Array.FindIndex(ItemsBottom, i => i.S == section);
            // With six top items, License gives 264 + 23 = 287 and Settings gives 331. A section
            // found in neither array gives idx2 = -1 and a top of 243.
            top = Items.Length * 44 + 10 + 1 + 10 + 2 + idx2 * 44; // 10 margen + 1 divider + 10 margen + 2 espacio
        }
        if (!animate)
        {
            // The transitions are removed while Top changes and then put back, so the pill jumps
            // at once but later calls still animate.
            var saved = _pill.Transitions;
            _pill.Transitions = null;
            Canvas.SetTop(_pill, top);
            _pill.Transitions = saved;
        }
        else Canvas.SetTop(_pill, top);

        // The raise argument lets callers move the pill without notifying listeners, for example
        // when echoing a change that came from outside.
        if (raise) SectionChanged?.Invoke(section);
    }

    public void SetBadge(Section section, bool show)
    {
        if (_badges.TryGetValue(section, out var b)) b.IsVisible = show;
    }

    public void SetFooter(string name, string clockText, bool online, bool expiring)
    {
        _footName.Text = name;
        _footClock.Text = clockText;
        // An expiring license turns the dot amber and also shows the License row's badge.
        _dot.Background = expiring ? AppTheme.Ambar : AppTheme.Verde;
        SetBadge(Section.License, expiring);
    }
}
