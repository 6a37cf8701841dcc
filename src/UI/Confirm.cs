/*
 * Shows a modal confirmation drawn by the app itself and returns true only when the action button
 * is pressed. A borderless, transparent window holds a dimmed backdrop and a centred card with the
 * question, the explanation and two buttons. A TaskCompletionSource collects the answer. Each
 * button sets it and closes the window, and closing in any other way sets false. Only the first
 * TrySetResult takes effect, so a button's value survives the Closed handler that runs afterwards.
 * Unless reduced motion is on, the card starts transparent and slightly shrunk and is shown at
 * full size once the window opens.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ObraNia.UI;

/// <summary>Confirmación con la identidad del resto de la app, no con el diálogo del sistema.</summary>
public static class Confirm {
    public static async Task<bool> AskAsync(Window owner, string question, string explanation, string actionLabel) {
        var tcs = new TaskCompletionSource<bool>();

        var accept = new Button {
            Content = actionLabel, Height = 34,
            Background = AppTheme.RojoBoton, Foreground = Brushes.White, FontWeight = FontWeight.SemiBold,
            FontSize = 13.5, CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(16, 0), Cursor = new Cursor(StandardCursorType.Hand),
        };
        var cancel = AppTheme.BotonSecundario("Cancelar", 120);

        var dialog = new Window {
            SystemDecorations = SystemDecorations.None,
            Background = Brushes.Transparent,
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
            CanResize = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        var box = new Border {
            Background = AppTheme.Tarjeta, CornerRadius = new CornerRadius(14),
            BorderBrush = AppTheme.Linea2, BorderThickness = new Thickness(1),
            Padding = new Thickness(22), Width = 404,
            Child = new StackPanel {
                Spacing = 14,
                Children = {
                    new TextBlock { Text = question, Foreground = AppTheme.Texto, FontSize = 16.5, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap, Width = 360 },
                    new TextBlock { Text = explanation, Foreground = AppTheme.Gris, FontSize = 13, TextWrapping = TextWrapping.Wrap, Width = 360 },
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { cancel, accept } },
                },
            },
        };

        if (!AppTheme.ReduceMotion) {
            box.RenderTransform = new ScaleTransform(0.96, 0.96);
            box.Opacity = 0;
            // Only opacity has a transition, so the fade runs over 210 ms when the Opened handler
            // sets it to 1.
            box.Transitions = new Transitions { new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(210), Easing = AppTheme.SalidaFuerte } };
        }

        dialog.Content = new Border {
            Background = new SolidColorBrush(Colors.Black, 0.8),
            Child = new Panel { Children = { box }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };

        cancel.Click += (_, _) => { tcs.TrySetResult(false); dialog.Close(); };
        accept.Click += (_, _) => { tcs.TrySetResult(true); dialog.Close(); };
        // Covers closing without either button; it has no effect if a button already set the
        // result.
        dialog.Closed += (_, _) => tcs.TrySetResult(false);
        dialog.Opened += (_, _) => {
            // With reduced motion the card was never hidden or scaled, so there is nothing to
            // restore.
            if (AppTheme.ReduceMotion) return;
            box.Opacity = 1;
            box.RenderTransform = new ScaleTransform(1, 1);
        };

        // ShowDialog completes when the window closes, and by then the result is always set, so
        // the next await returns at once.
        await dialog.ShowDialog(owner);
        return await tcs.Task;
    }
}
