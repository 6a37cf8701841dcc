/*
 * Builds the settings screen around one AppSettings instance. Three switches write into it and
 * save on each change. An account card offers an update check, a support chat link and key
 * removal. The update lookup and the key removal itself are delegated to OnCheckUpdate and
 * OnRemoveKey, which the host assigns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using ObraNia.Core;

namespace ObraNia.UI;

/// <summary>
/// Configuración: comportamiento general (se guarda al cambiar cada opción)
/// y cuenta y soporte.
/// </summary>
public sealed class SettingsView : UserControl
{
    /// <summary>Se invoca tras confirmar que se quiere quitar la key de este Mac.</summary>
    public Action? OnRemoveKey;
    /// <summary>Busca una versión más nueva. Devuelve la versión encontrada o null.</summary>
    public Func<Task<string?>>? OnCheckUpdate;

    public SettingsView(AppSettings settings)
    {
        Content = new ScrollViewer { Content = new StackPanel
        {
            Spacing = 14,
            Children =
            {
                AppTheme.TituloGrande("Configuración"),
                AppTheme.Tarjeta_(new StackPanel { Spacing = 14, Children =
                {
                    AppTheme.Subtitulo("General"),
                    Toggle("Buscar actualizaciones al abrir", settings.CheckUpdatesOnOpen, v => { settings.CheckUpdatesOnOpen = v; settings.Save(); }),
                    Toggle("Analizar al abrir", settings.AnalyzeOnOpen, v => { settings.AnalyzeOnOpen = v; settings.Save(); }),
                    Toggle("Papelera marcada por defecto", settings.TrashCheckedByDefault, v => { settings.TrashCheckedByDefault = v; settings.Save(); }),
                } }),
                AppTheme.Tarjeta_(BuildLicenseCard()),
            },
        } };
    }

    private Control BuildLicenseCard()
    {
        var checkUpdate = AppTheme.BotonSecundario("Buscar actualización", 160);
        var updateStatus = AppTheme.Nota();
        // The button text shows progress while the await runs and is restored afterwards.
        checkUpdate.Click += async (_, _) =>
        {
            checkUpdate.Content = "Buscando…";
            // With no OnCheckUpdate assigned, found stays null and the screen reports the current
            // version as the latest.
            var found = OnCheckUpdate == null ? null : await OnCheckUpdate();
            checkUpdate.Content = "Buscar actualización";
            // A null result is read as "already up to date"; any string is shown as the new
            // version.
            updateStatus.Text = found == null ? $"Ya tienes la última versión ({Updates.Current})." : $"Hay una versión nueva: {found}.";
        };

        var wa = AppTheme.BotonSecundario("Soporte por WhatsApp", 180);
        wa.Click += (_, _) => Updates.Open("https://wa.me/15550100000?text=" + Uri.EscapeDataString("Hola Lumen Labs, necesito soporte con MELVIRA Cleaner para Mac."));

        var remove = new Button { Content = "Quitar la key de este Mac", Height = 34,
            Background = AppTheme.RojoBoton, Foreground = Brushes.White, FontWeight = FontWeight.SemiBold, CornerRadius = new CornerRadius(9),
            Padding = new Thickness(16, 0), Cursor = new Cursor(StandardCursorType.Hand) };
        remove.Click += async (_, _) =>
        {
            // The confirmation dialog is owned by this view's window. OnRemoveKey is only invoked
            // when the user confirms.
            if (await Confirm.AskAsync((Window)VisualRoot!, "¿Quitar la key de este Mac?",
                "Vas a tener que activarla de nuevo (o empezar una prueba) para seguir usando la app.", "Quitar key"))
                OnRemoveKey?.Invoke();
        };

        return new StackPanel { Spacing = 14, Children =
        {
            AppTheme.Subtitulo("Cuenta y soporte"),
            Row(checkUpdate, updateStatus),
            Row(wa, AppTheme.Nota("+1 (555) 010-0000")),
            Row(remove, AppTheme.Nota()),
        }, };
    }

    /// <summary>Botón a la izquierda y la nota al lado, para que no se amontonen en vertical.</summary>
    private static Control Row(Control button, Control note)
    {
        // The Auto column sizes to the button, and the note fills the rest beside it.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        row.Children.Add(button);
        Grid.SetColumn(note, 1); note.Margin = new Thickness(12, 0, 0, 0); note.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        row.Children.Add(note);
        return row;
    }

    private static Control Toggle(string label, bool initial, Action<bool> onChange)
    {
        // Null On/Off content hides the switch's built-in labels, leaving only the row text.
        var sw = new ToggleSwitch { IsChecked = initial, OnContent = null, OffContent = null };
        // The handler is attached after the initial IsChecked is set, so building the row does not
        // trigger a save. A null IsChecked is treated as false.
        sw.IsCheckedChanged += (_, _) => onChange(sw.IsChecked ?? false);
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(AppTheme.Texto13(label));
        Grid.SetColumn(sw, 1); row.Children.Add(sw);
        return row;
    }
}
