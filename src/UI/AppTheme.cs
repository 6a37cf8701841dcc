/*
 * Holds the shared palette, easing curves and factory methods that build styled text blocks, cards
 * and buttons, so every screen gets matching controls from one place. Brushes are built once as
 * static fields, while each factory returns a new control on every call. The reduce-motion flag is
 * read once through Motion, which runs the macOS defaults tool. EntradaEscalonada and the sidebar
 * pill check that flag before adding transitions. EntradaEscalonada fades and slides controls in
 * one after another: it sets a start state, attaches transitions, then posts the end state to the
 * UI dispatcher.
 */
namespace ObraNia.UI;

using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;

/// <summary>Paleta y tokens del diseño (dark mode default).</summary>
public static class AppTheme
{
    /// <summary>
    /// Color.Parse throws on a string it cannot read, so a bad token here fails when the class
    /// first initializes.
    /// </summary>
    public static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));
    /// <summary>
    /// The second argument is the brush opacity, so the same color can be reused at different
    /// strengths.
    /// </summary>
    public static IBrush Alpha(string hex, double a) =>
        new SolidColorBrush(Color.Parse(hex), a);

    // Tokens del diseño
    public static readonly IBrush Fondo = B("#0B1228"), Lateral = B("#0E1832");
    public static readonly IBrush Tarjeta = B("#111C3A"), Tarjeta2 = B("#16244A");
    public static readonly IBrush Fila = B("#13203F");
    /// <summary>
    /// Same base color as Linea2 at a lower opacity, giving a fainter border line.
    /// </summary>
    public static readonly IBrush Linea = new SolidColorBrush(Color.Parse("#80A0E6"), 0.16);
    public static readonly IBrush Linea2 = new SolidColorBrush(Color.Parse("#80A0E6"), 0.28);
    public static readonly IBrush Azul = B("#2F8CFF"), Azul2 = B("#5AB0FF"), Cian = B("#38BDF8");
    public static readonly IBrush Texto = B("#EAF1FF"), Gris = B("#93A3C4"), Gris2 = B("#63739A");
    public static readonly IBrush Verde = B("#34D399"), Ambar = B("#FBBF24");
    public static readonly IBrush Rojo = B("#F87171"), RojoBoton = B("#E5484D");

    // Curvas: salida firme / ida-vuelta. Sin rebote.
    public static readonly Easing SalidaFuerte = new SplineEasing(0.23, 1, 0.32, 1);
    public static readonly Easing IdaVuelta = new SplineEasing(0.77, 0, 0.175, 1);

    /// <summary>
    /// Captura única al inicio. No sondear nunca: <c>defaults read</c> es un
    /// proceso nuevo por cada llamada.
    /// </summary>
    public static bool ReduceMotion { get; } = Motion.ReadReduceMotion();

    /// <summary>
    /// Factories from here on return a fresh control on each call, so callers may add the result to
    /// exactly one parent.
    /// </summary>
    public static TextBlock TituloGrande(string text) => new()
    {
        Text = text, Foreground = Texto, FontSize = 26, FontWeight = FontWeight.ExtraBold,
        LetterSpacing = -0.7
    };
    public static TextBlock Subtitulo(string text) => new()
    {
        Text = text, Foreground = Texto, FontSize = 15.5, FontWeight = FontWeight.Bold
    };
    /// <summary>
    /// A null color falls back to Texto, while Nota falls back to Gris.
    /// </summary>
    public static TextBlock Texto13(string text = "", IBrush? color = null) => new()
    {
        Text = text, Foreground = color ?? Texto, FontSize = 13.5
    };
    public static TextBlock NombreFila(string text, IBrush? color = null) => new()
    {
        Text = text, Foreground = color ?? Texto, FontSize = 13.5, FontWeight = FontWeight.SemiBold
    };
    public static TextBlock Nota(string text = "", IBrush? color = null) => new()
    {
        Text = text, Foreground = color ?? Gris, FontSize = 11.5, TextWrapping = TextWrapping.Wrap
    };
    /// <summary>
    /// The label is upper-cased with invariant culture, so the result does not depend on the user's
    /// locale.
    /// </summary>
    public static TextBlock Etiqueta(string text) => new()
    {
        Text = text.ToUpperInvariant(), Foreground = Gris2, FontSize = 11,
        FontWeight = FontWeight.SemiBold, LetterSpacing = 0.8
    };

    public static Border Tarjeta_(Control content, Thickness? padding = null) => new()
    {
        Background = Tarjeta, CornerRadius = new CornerRadius(14),
        BorderBrush = Linea, BorderThickness = new Thickness(1),
        Padding = padding ?? new Thickness(16), Child = content
    };

    public static Button BotonPrincipal(string text, double? width = null)
    {
        return new Button
        {
            Content = text, Height = 34, Width = width ?? double.NaN,
            Background = Azul, Foreground = Brushes.White,
            FontWeight = FontWeight.SemiBold, FontSize = 13.5,
            CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(16, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
    }

    public static Button BotonSecundario(string text, double? width = null)
    {
        return new Button
        {
            Content = text, Height = 34, Width = width ?? double.NaN,
            Background = Tarjeta2, Foreground = Texto,
            FontWeight = FontWeight.SemiBold, FontSize = 13.5,
            CornerRadius = new CornerRadius(9),
            BorderBrush = Linea2, BorderThickness = new Thickness(1),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(14, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
    }

    public static Border AccesoRapido(Control content) => new()
    {
        Background = Tarjeta2, CornerRadius = new CornerRadius(11),
        BorderBrush = Linea, BorderThickness = new Thickness(1),
        Padding = new Thickness(12, 10), Child = content,
        Cursor = new Cursor(StandardCursorType.Hand),
    };

    /// <summary>
    /// Items appear in enumeration order, each starting 40 ms after the previous one; for example,
    /// the third control waits 80 ms.
    /// </summary>
    public static void EntradaEscalonada(System.Collections.Generic.IEnumerable<Control> controles)
    {
        // With reduced motion the controls are left untouched, so they keep whatever opacity and
        // transform they already had.
        if (ReduceMotion) return; // dimming incluido, sin nada
        int i = 0;
        foreach (var c in controles)
        {
            int delay = i++ * 40;
            // The start state is set before Transitions is assigned, so the jump to hidden and
            // offset is not itself animated.
            c.Opacity = 0;
            c.RenderTransform = TransformOperations.Parse("translateY(6px)");
            c.Transitions =
            [
                new DoubleTransition { Property = Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(260), Easing = SalidaFuerte,
                    Delay = TimeSpan.FromMilliseconds(delay) },
                new TransformOperationsTransition { Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(260), Easing = SalidaFuerte,
                    Delay = TimeSpan.FromMilliseconds(delay) },
            ];
            // Posting at Loaded priority defers the end state until layout has run, so the change
            // from the start state goes through the transitions instead of applying instantly.
            Dispatcher.UIThread.Post(() =>
            {
                c.Opacity = 1;
                c.RenderTransform = TransformOperations.Parse("translateY(0px)");
            }, DispatcherPriority.Loaded);
        }
    }
}

public static class Motion
{
    /// <summary>
    /// Returns true only when the trimmed output is exactly "1"; any other output, a failed start
    /// or a missing tool yields false.
    /// </summary>
    public static bool ReadReduceMotion()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("defaults",
                "read -g com.apple.universalaccess reduceMotion")
                { RedirectStandardOutput = true, UseShellExecute = false });
            if (p == null) return false;
            // Reading all output before WaitForExit keeps the child from blocking on a full pipe;
            // ReadToEnd returns only at end of stream.
            var value = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit(2000);
            return value == "1";
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
        catch (System.IO.IOException) { return false; }
    }
}
