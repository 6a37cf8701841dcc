using Avalonia;
using Avalonia.Controls.Primitives;

namespace ObraNia.Tests;

public class AccountTests
{
    [AvaloniaFact]
    public async Task License_ShowsTheTokenMaskedAndChangeKeyAndBuyButtonsAct()
    {
        // A fresh HOME keeps keys and settings from other tests out.
        NewHome();
        var now = DateTime.UtcNow;
        var changed = false;
        var view = new LicenseView { OnChangeKey = () => changed = true };
        Show(view);

        view.SetToken(new LicenseToken("PRILETRO-ABCDE-FGHIJ-KLMNO-PQRST", "made-up", "Ana",
            now.AddDays(2), now.AddDays(1), now.AddDays(-5)), online: false);

        // All offsets come from one captured now. Time passes before the view renders, so the
        // countdown is checked only by its "1d 23h" prefix.
        var texts = Texts(view).ToList();
        Assert.Contains("Ana", texts);
        Assert.Contains("7 días", texts);
        // The first and last five characters stay visible. The middle groups are masked.
        Assert.Contains("PRILE-•••••-•••••-PQRST", texts);
        Assert.Contains("Sin conexión (modo de gracia)", texts);
        Assert.Contains("Vence pronto · sin conexión · gracia de 3 días", texts);
        Assert.Contains(texts, t => t.StartsWith("1d 23h"));

        Click(ButtonOf(view, "Cambiar key"));
        Assert.True(changed);
        Click(ButtonOf(view, "Comprar en lumenlabs.example"));
        // The link goes through the fake `open`, which appends its arguments to a log.
        await Until(() => Opened().Contains("https://lumenlabs.example"));
    }

    [AvaloniaFact]
    public async Task Settings_SwitchesAreSavedAtOnceAndHonouredAtTheNextStart()
    {
        var folder = NewHome();  // no ~/.config yet, as in a new Mac home
        var removed = false;
        var view = new SettingsView(AppSettings.Load()) { OnRemoveKey = () => removed = true };
        var window = Show(view);
        var switches = All<ToggleSwitch>(view).ToList();

        switches[1].IsChecked = false;  // Analizar al abrir
        switches[2].IsChecked = true;   // Papelera marcada por defecto
        // Flipping a switch writes the file at once and creates ~/.config as needed.
        Assert.True(File.Exists(Path.Combine(folder, ".config", "MELVIRA", "settings.json")));

        var saved = AppSettings.Load();
        // Switch 0 was left alone, so its default holds.
        Assert.True(saved.CheckUpdatesOnOpen);
        Assert.False(saved.AnalyzeOnOpen);
        Assert.True(saved.TrashCheckedByDefault);
        var home = new HomeView("Ana", saved);
        // A new HomeView reads the saved flag. Its last checkbox is the Papelera one.
        Assert.True(All<CheckBox>(home).Last().IsChecked);

        Click(ButtonOf(view, "Quitar la key de este Mac"));
        await Accept(window, "Quitar key");
        await Until(() => removed);
    }

    [AvaloniaFact]
    public void Sidebar_SwitchesSectionsAndMovesThePill()
    {
        var sidebar = new Sidebar();
        Show(sidebar);
        var pill = All<Border>(sidebar).First(b => b.Background == AppTheme.Azul);
        var rows = All<Button>(sidebar).ToList();
        // Measured in the pill's parent, the same space as Canvas.Top.
        double RowTop(int row) => rows[row].TranslatePoint(default, (Visual)pill.Parent!)!.Value.Y;
        var raised = new List<Section>();
        sidebar.SectionChanged = raised.Add;

        Click(rows[1]);  // Limpieza
        // The base value is the target, not a frame of the slide animation.
        Assert.Equal(RowTop(1), pill.GetBaseValue(Canvas.TopProperty).Value); // the slide ends on its row
        sidebar.Select(Section.Settings, raise: false);
        Assert.Equal(RowTop(7), pill.GetBaseValue(Canvas.TopProperty).Value);
        sidebar.Select(Section.Duplicates, raise: true);

        // Select with raise: false moves the pill silently. Only the click and raise: true reach
        // SectionChanged.
        Assert.Equal([Section.Cleaning, Section.Duplicates], raised);
    }
}
