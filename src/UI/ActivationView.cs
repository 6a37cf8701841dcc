/*
 * Builds the license activation screen: a promotional column on the left and, on the right, a form
 * with a trial button, a key box that regroups input as it is typed, an activate button and an
 * error line. The owner supplies OnTrial and OnActivate and reports failures through SetError.
 * While its callback runs, each button disables itself and shows a progress label, then restores
 * itself afterwards. A message passed to the constructor is shown in the error line from the
 * start.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ObraNia.Core;

namespace ObraNia.UI;

/// <summary>
/// Pantalla de activación: prueba de 7 días o activar una key comprada.
/// </summary>
public sealed class ActivationView : UserControl
{
    /// <summary>
    /// Kept as fields because the click handlers, FormatKey and SetError change them after
    /// construction.
    /// </summary>
    private readonly TextBox _keyBox;
    private readonly TextBlock _error;
    private readonly Button _trial;
    private readonly Button _activate;

    /// <summary>
    /// Set by the owner after construction. If a callback is null, its button only toggles its busy
    /// label and does nothing else.
    /// </summary>
    public Func<System.Threading.Tasks.Task> OnTrial;
    public Func<string, System.Threading.Tasks.Task> OnActivate;

    public ActivationView(string message)
    {
        // Lado publicitario.
        var badge = new Border
        {
            Width = 120, Height = 120, CornerRadius = new CornerRadius(60),
            Background = AppTheme.Alpha("#2F8CFF", 0.14),
            Child = Icons.Make("shield", 56, AppTheme.Azul2),
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var bullets = new StackPanel { Spacing = 14, Margin = new Thickness(0, 24, 0, 0) };
        bullets.Children.Add(Advantage("spark", "Limpieza real, no inventada", "Vemos exactamente qué carpetas se van a borrar."));
        bullets.Children.Add(Advantage("shield", "Nunca borra sin avisar", "Todo lo sensible va a la Papelera, no se pierde."));
        bullets.Children.Add(Advantage("clock", "Funciona 3 días sin internet", "Tu licencia se guarda firmada en el equipo."));

        var promo = new StackPanel
        {
            Width = 420, Margin = new Thickness(40),
            VerticalAlignment = VerticalAlignment.Center,
        };
        promo.Children.Add(badge);
        promo.Children.Add(bullets);

        // Lado de activación.
        var form = new StackPanel
        {
            Width = 340, Spacing = 12, VerticalAlignment = VerticalAlignment.Center,
        };

        form.Children.Add(AppTheme.TituloGrande("Activa tu Mac"));
        form.Children.Add(AppTheme.Nota("Necesitas una licencia para limpiar. Puedes probarla gratis 7 días."));

        _trial = AppTheme.BotonPrincipal("Empezar 7 días gratis", 340);
        _trial.HorizontalAlignment = HorizontalAlignment.Stretch;
        form.Children.Add(_trial);

        var divider = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*"), Margin = new Thickness(0, 18) };
        divider.Children.Add(new Border { Height = 1, Background = AppTheme.Linea, VerticalAlignment = VerticalAlignment.Center });
        var orLabel = AppTheme.Nota("o");
        orLabel.Margin = new Thickness(10, 0);
        Grid.SetColumn(orLabel, 1);
        divider.Children.Add(orLabel);
        var rightLine = new Border { Height = 1, Background = AppTheme.Linea, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(rightLine, 2);
        divider.Children.Add(rightLine);
        form.Children.Add(divider);

        _keyBox = new TextBox
        {
            Watermark = "PRILETRO-XXXXX-XXXXX-XXXXX-XXXXX",
            FontFamily = new FontFamily("Menlo, SF Mono, Consolas, monospace"),
            FontSize = 15,
            Width = 340, HorizontalContentAlignment = HorizontalAlignment.Center,
            Height = 36,
            Background = AppTheme.Tarjeta2, Foreground = AppTheme.Texto,
            BorderBrush = AppTheme.Linea2, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9),
        };
        // Formato mientras escribe.
        _keyBox.TextChanged += (_, _) => FormatKey();
        form.Children.Add(_keyBox);

        _activate = AppTheme.BotonSecundario("Activar key", 340);
        _activate.HorizontalAlignment = HorizontalAlignment.Stretch;
        form.Children.Add(_activate);

        // A null message leaves the error line empty.
        _error = new TextBlock { Text = message ?? "", Foreground = AppTheme.Rojo, TextWrapping = TextWrapping.Wrap, Width = 340, FontSize = 12.5 };
        form.Children.Add(_error);

        var buy = new TextBlock
        {
            Text = "Comprar licencia", Foreground = AppTheme.Azul2, FontSize = 12.5,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0),
        };
        // The purchase link is a clickable text that hands the store address to Updates.Open.
        buy.PointerPressed += (_, _) => Updates.Open("https://store.example");
        form.Children.Add(buy);

        var card = new Border { Child = form, Margin = new Thickness(40), HorizontalAlignment = HorizontalAlignment.Center };

        // Star, Auto and Star columns give the promo and the form equal width on either side of a
        // 1-pixel separator.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
        layout.Children.Add(promo);
        var sep = new Border { Width = 1, Background = AppTheme.Linea };
        Grid.SetColumn(sep, 1);
        layout.Children.Add(sep);
        Grid.SetColumn(card, 2);
        layout.Children.Add(card);

        Content = layout;

        // The error is cleared before the callback runs, so a failure message set through SetError
        // during the call stays visible afterwards.
        _trial.Click += async (_, _) =>
        {
            _trial.IsEnabled = false;
            _trial.Content = "Activando prueba…";
            _error.Text = "";
            if (OnTrial != null) await OnTrial();
            _trial.IsEnabled = true;
            _trial.Content = "Empezar 7 días gratis";
        };
        _activate.Click += async (_, _) =>
        {
            // An empty or whitespace-only entry shows a prompt and never reaches OnActivate.
            string key = (_keyBox.Text ?? "").Trim().ToUpperInvariant();
            if (key.Length == 0) { _error.Text = "Escribe tu key."; return; }
            _activate.IsEnabled = false;
            _activate.Content = "Verificando…";
            _error.Text = "";
            if (OnActivate != null) await OnActivate(key);
            _activate.IsEnabled = true;
            _activate.Content = "Activar key";
        };
    }

    public void SetError(string message) => _error.Text = message;

    // PRILETRO-XXXXX-XXXXX-XXXXX-XXXXX
    private void FormatKey()
    {
        // Keeps only letters and digits, uppercased. When the fixed eight-character prefix is
        // present, it becomes its own group; the rest is cut into groups of five. For example,
        // abcde123 becomes ABCDE-123. Until all eight prefix characters are typed, they are
        // grouped by five like any other input, and they regroup once the prefix is complete.
        string raw = new string((_keyBox.Text ?? "").ToUpperInvariant()
            .Where(char.IsLetterOrDigit).ToArray());
        var parts = new System.Collections.Generic.List<string>();
        int i = 0;
        if (raw.StartsWith("PRILETRO")) { parts.Add("PRILETRO"); i = 8; }
        for (; i < raw.Length; i += 5) parts.Add(raw.Substring(i, Math.Min(5, raw.Length - i)));
        string formatted = string.Join("-", parts);
        // Assigning Text raises TextChanged again. That second pass produces the same string and
        // returns here, which ends the recursion.
        if (formatted == _keyBox.Text) return;
        int caret = _keyBox.CaretIndex;
        // With the caret mid-text, the old index is kept and clamped to the new length. It is not
        // shifted for hyphens that were added or removed before it.
        bool atEnd = caret >= (_keyBox.Text ?? "").Length; // escribiendo al final, el cursor sigue al final
        _keyBox.Text = formatted;
        _keyBox.CaretIndex = atEnd ? formatted.Length : Math.Min(formatted.Length, caret);
    }

    /// <summary>
    /// Builds one promo row: a rounded icon tile, followed by the title and note stacked beside it.
    /// </summary>
    private static Control Advantage(string icon, string title, string note)
    {
        var iconBox = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(9), Background = AppTheme.Tarjeta2,
            Child = Icons.Make(icon, 16, AppTheme.Azul2),
        };
        var texts = new StackPanel { Margin = new Thickness(10, 0, 0, 0), Spacing = 2 };
        texts.Children.Add(AppTheme.NombreFila(title));
        texts.Children.Add(AppTheme.Nota(note));
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(iconBox);
        row.Children.Add(texts);
        return row;
    }
}
