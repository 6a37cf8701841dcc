/*
 * Builds the license tab: a card with the countdown, progress bar and license details, a key card
 * with a change button, and a right column of plans and purchase buttons. SetToken stores the
 * token and connection state, fills the fixed fields and then calls Tick. Tick recomputes the
 * countdown text, colours and bar from the stored token and can be called again to refresh them;
 * before any token is set it does nothing. The change button only raises OnChangeKey, so the host
 * decides what happens.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ObraNia.Core;

namespace ObraNia.UI;

/// <summary>
/// Pestaña Licencia: muestra el tiempo restante con cuenta atrás, los datos de la key y los planes.
/// </summary>
public sealed class LicenseView : UserControl
{
    private readonly TextBlock _big, _cliente, _plan, _equipo, _conexion, _keyText, _smallNote;
    private readonly ProgressBar _bar;
    /// <summary>
    /// Kept after SetToken so later Tick calls can recompute without the caller passing the token
    /// again.
    /// </summary>
    private LicenseToken? _token;
    private bool _online;

    /// <summary>
    /// When left null, clicking "Cambiar key" has no effect.
    /// </summary>
    public Action? OnChangeKey;

    public LicenseView()
    {
        _big = new TextBlock { Text = "—", Foreground = AppTheme.Texto, FontSize = 34, FontWeight = FontWeight.ExtraBold };
        _smallNote = AppTheme.Nota();
        _bar = new ProgressBar
        {
            Minimum = 0, Maximum = 100, Height = 8, CornerRadius = new CornerRadius(4),
            Background = AppTheme.Linea, Foreground = AppTheme.Verde, Margin = new Thickness(0, 10, 0, 0)
        };

        _cliente = AppTheme.Texto13(); _plan = AppTheme.Texto13(); _equipo = AppTheme.Texto13(); _conexion = AppTheme.Texto13();

        var datos = new StackPanel { Spacing = 8, Margin = new Thickness(0, 16, 0, 0) };
        datos.Children.Add(Fila("Cliente", _cliente));
        datos.Children.Add(Fila("Plan", _plan));
        datos.Children.Add(Fila("Equipo", _equipo));
        datos.Children.Add(Fila("Conexión", _conexion));

        _keyText = new TextBlock { Foreground = AppTheme.Texto, FontFamily = new FontFamily("Menlo, SF Mono, Consolas, monospace"), FontSize = 15, FontWeight = FontWeight.SemiBold, LetterSpacing = 0.6 };
        var boton = AppTheme.BotonSecundario("Cambiar key", 150);
        boton.Click += (_, _) => OnChangeKey?.Invoke();

        var keyBox = new StackPanel { Spacing = 10 };
        keyBox.Children.Add(AppTheme.Etiqueta("Tu key"));
        keyBox.Children.Add(_keyText);
        keyBox.Children.Add(boton);

        var arriba = new StackPanel { Spacing = 0 };
        arriba.Children.Add(AppTheme.TituloGrande("Licencia"));
        var stack = new StackPanel();
        stack.Children.Add(_big);
        stack.Children.Add(_smallNote);
        stack.Children.Add(_bar);
        stack.Children.Add(datos);
        // WithMargin returns the same control, so the margin is set inline while the card is
        // added.
        arriba.Children.Add(AppTheme.Tarjeta_(stack, new Thickness(20)).WithMargin(0, 14, 0, 14));
        arriba.Children.Add(AppTheme.Tarjeta_(keyBox));

        var precios = new StackPanel { Spacing = 10 };
        precios.Children.Add(AppTheme.Subtitulo("Planes"));
        precios.Children.Add(PlanRow("1 mes", "$5"));
        precios.Children.Add(PlanRow("3 meses", "$12"));
        precios.Children.Add(PlanRow("1 año", "$35"));

        var comprar = AppTheme.BotonPrincipal("Comprar en lumenlabs.example", 260);
        comprar.Click += (_, _) => Updates.Open("https://lumenlabs.example");
        var wa = AppTheme.BotonSecundario("Comprar por WhatsApp", 260);
        wa.Click += (_, _) => Updates.Open("https://wa.me/15550100000?text=" + Uri.EscapeDataString("Hola Lumen Labs, quiero comprar una licencia de MELVIRA Cleaner para Mac."));

        var derecha = new StackPanel { Width = 280, Margin = new Thickness(14, 40, 0, 0), Spacing = 12 };
        derecha.Children.Add(AppTheme.Tarjeta_(precios));
        derecha.Children.Add(comprar);
        derecha.Children.Add(wa);

        // The left column takes all width not used by the fixed 280-wide right column.
        var arribaBar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        arribaBar.Children.Add(arriba);
        Grid.SetColumn(derecha, 1);
        arribaBar.Children.Add(derecha);

        Content = new ScrollViewer { Content = arribaBar };
    }

    private static Control Fila(string label, TextBlock value)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        g.Children.Add(AppTheme.Nota(label));
        // The value is right-aligned in the star column, so each label sits at the left edge and
        // its value at the right edge.
        Grid.SetColumn(value, 1); value.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        g.Children.Add(value);
        return g;
    }

    private static Control PlanRow(string label, string price)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        g.Children.Add(AppTheme.Texto13(label));
        var p = new TextBlock { Text = price, Foreground = AppTheme.Azul2, FontWeight = FontWeight.Bold, FontSize = 14 };
        Grid.SetColumn(p, 1); g.Children.Add(p);
        return new Border { Background = AppTheme.Tarjeta2, CornerRadius = new CornerRadius(9), Padding = new Thickness(10, 8), Child = g };
    }

    /// <summary>Recibe los datos de la licencia y actualiza la vista.</summary>
    public void SetToken(LicenseToken token, bool online)
    {
        _token = token;
        _online = online;
        _cliente.Text = token.Customer;
        // Plan length is the issue-to-expiry span in whole days, truncated: 30 days and 12 hours
        // shows "30 días".
        _plan.Text = $"{(token.ExpiresAt - token.IssuedAt).Days} días";
        // Only the first 12 characters of the machine id are shown, followed by an ellipsis.
        _equipo.Text = MacId.Compute()[..12] + "…";
        _conexion.Text = online ? "En línea" : "Sin conexión (modo de gracia)";
        var k = token.Key;
        // Keys longer than 10 characters keep their first and last five characters around a fixed
        // mask, e.g. a 20-character key becomes "ABCDE-•••••-•••••-VWXYZ". Shorter keys are shown
        // whole.
        _keyText.Text = k.Length > 10 ? k[..5] + "-•••••-•••••-" + k[^5..] : k;
        // Refreshes the countdown right away instead of waiting for the next external Tick.
        Tick();
    }

    public void Tick()
    {
        if (_token == null) return;
        // Compared with UtcNow, so ExpiresAt is treated as a UTC time.
        var left = _token.ExpiresAt - DateTime.UtcNow;
        // A remaining time of exactly zero also counts as expired.
        if (left <= TimeSpan.Zero)
        {
            _big.Text = "Vencida"; _big.Foreground = AppTheme.Rojo; _smallNote.Text = "Renueva para seguir limpiando.";
            _bar.Value = 0; return;
        }
        // With a day or more left the text reads like "2d 05h 07m". Under a day it switches to
        // hh:mm:ss, so 5h 3m 9s shows "05:03:09".
        _big.Text = left.TotalDays >= 1 ? $"{(int)left.TotalDays}d {left.Hours:00}h {left.Minutes:00}m" : $"{(int)left.TotalHours:00}:{left.Minutes:00}:{left.Seconds:00}";
        // The same under-3-days threshold drives the text colour, the "Vence pronto" prefix and
        // the bar colour.
        _big.Foreground = left.TotalDays < 3 ? AppTheme.Ambar : AppTheme.Texto;
        _smallNote.Text = (left.TotalDays < 3 ? "Vence pronto · " : "") + (_online ? "licencia verificada en línea" : "sin conexión · gracia de 3 días");
        // The floor of one second avoids dividing by zero when the issue and expiry times are
        // equal or reversed.
        var total = Math.Max((_token.ExpiresAt - _token.IssuedAt).TotalSeconds, 1);
        // The bar shows the fraction of the total span still left: a 30-day token with 15 days
        // remaining shows 50.
        _bar.Value = Math.Clamp(left.TotalSeconds / total * 100, 0, 100);
        _bar.Foreground = left.TotalDays < 3 ? AppTheme.Ambar : AppTheme.Verde;
    }
}

internal static class ControlMarginExt
{
    public static Control WithMargin(this Control c, double l, double t, double r, double b) { c.Margin = new Thickness(l, t, r, b); return c; }
}
