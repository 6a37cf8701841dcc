using Avalonia.Headless;

namespace ObraNia.Tests;

public class ActivationTests
{
    /// <summary>
    /// A full MainWindow on an empty home. With no saved key it settles on ActivationView.
    /// </summary>
    private static async Task<(MainWindow Window, ActivationView View)> Start()
    {
        NewHome();
        var window = new MainWindow();
        window.Show();
        await Until(() => window.Content is ActivationView);
        Assert.NotNull(window.Icon);
        return (window, (ActivationView)window.Content!);
    }

    [AvaloniaFact]
    public async Task Start_WithNoSavedKey_ShowsActivation_AndTheStandInRefusesTrialAndKey()
    {
        var (window, view) = await Start();

        Click(ButtonOf(view, "Empezar 7 días gratis"));
        await Until(() => Texts(view).Contains("La prueba gratis ya se usó en este Mac."));

        All<TextBox>(view).Single().Text = "PRILETRO-ABCDE-FGHIJ-KLMNO-PQRST";
        Click(ButtonOf(view, "Activar key"));
        await Until(() => Texts(view).Contains("Key no válida."));
        // A refusal keeps the activation view in place.
        Assert.Same(view, window.Content);
    }

    [AvaloniaFact]
    public async Task EmptyKey_AsksForIt_AndBuyOpensTheStore()
    {
        var (_, view) = await Start();

        Click(ButtonOf(view, "Activar key"));
        // An empty key is rejected locally, so the message is there without waiting.
        Assert.Contains("Escribe tu key.", Texts(view));

        // This is a TextBlock, not a Button, so a pointer press is raised instead of a click.
        Press(All<TextBlock>(view).First(t => t.Text == "Comprar licencia"));
        await Until(() => Opened().Contains("https://store.example"));
    }

    [AvaloniaFact]
    public async Task Key_TypedOrPasted_IsFormatted()
    {
        var (window, view) = await Start();
        var box = All<TextBox>(view).Single();

        // Layout must run before the box can take focus.
        window.UpdateLayout();
        Assert.True(box.Focus());
        // Letters are upper-cased and grouped 8-5-5-5-5 with dashes as they are typed.
        foreach (var c in "priletroabcdefghijklmnopqrst") window.KeyTextInput(c.ToString());
        Assert.Equal("PRILETRO-ABCDE-FGHIJ-KLMNO-PQRST", box.Text);

        box.Clear();
        // A space or dash inside pasted text is normalised the same way.
        window.KeyTextInput("priletro abcde-fghij"); // pasted at once
        Assert.Equal("PRILETRO-ABCDE-FGHIJ", box.Text);
    }

    [Fact]
    public async Task LicenseClient_WithNoServer_SaysSoAndLetsNothingPass()
    {
        NewHome();
        // Nothing listens on this port, so both calls must fail with their own messages instead of
        // throwing.
        var client = new LicenseClient(Unreachable + "/api/v1/check");

        var check = await client.CheckAsync("PRILETRO-ABCDE-FGHIJ-KLMNO-PQRST");
        var trial = await client.StartTrialAsync();

        Assert.False(check.Valid);
        Assert.Equal("No se pudo conectar con el servidor de licencias. Revisa tu internet.", check.Message);
        Assert.False(trial.Valid);
        Assert.Equal("No se pudo conectar con el servidor. Revisa tu internet.", trial.Message);
    }
}
