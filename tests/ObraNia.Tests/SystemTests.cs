/*
 * Drives the home view's RAM, battery and update features against shell stubs for vm_stat,
 * system_profiler and osascript, and against update sources chosen through MELVIRA_UPDATES_URL. UI
 * tests press buttons found by their visible text and poll the rendered texts until the expected
 * strings appear. PATH and MELVIRA_UPDATES_URL are process-wide, so tests that change them restore
 * them in a finally block.
 */
namespace ObraNia.Tests;

public class SystemTests
{
    /// <summary>
    /// Matches the whole text exactly, and First throws when no block matches, which fails the
    /// test.
    /// </summary>
    private static TextBlock Titled(Control root, string text) => All<TextBlock>(root).First(t => t.Text == text);

    [AvaloniaFact]
    public async Task Home_ShowsRamAndBattery_AndFreeRamRunsPurgeAsAdministratorThenRefreshes()
    {
        NewHome();
        var free = Path.Combine(Bin, "free-pages");
        // The vm_stat stub reads this file on every run, so rewriting it changes the next reported
        // figure: 1024 pages × 16384 bytes = 16 MB.
        File.WriteAllText(free, "1024");
        Command("vm_stat", $"echo 'Mach Virtual Memory Statistics: (page size of 16384 bytes)'\necho \"Pages free:    $(cat '{free}').\"\necho 'Pages active:  9999.'");
        Command("system_profiler", "printf '      Charge Information:\\n          State of Charge (%%): 87\\n      Health Information:\\n          Cycle Count: 321\\n          Condition: Normal\\n'");
        Command("osascript", "exit 1"); // the administrator password is refused
        var total = MacCleaner.Format(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
        var view = new HomeView("Ana", new AppSettings()) { OnFreeRam = () => Task.Run(Performance.FreeInactiveMemory) };
        Show(view);

        await Until(() => Texts(view).Contains($"RAM libre: 16 MB de {total}\nBatería: 87% · Normal (321 ciclos)"));
        Press(Titled(view, "Liberar RAM inactiva"));
        await Until(() => Texts(view).Contains("No se pudo liberar: requiere permiso de administrador"));
        // Succeeds only when the second argument is exactly the purge request with administrator
        // privileges, then writes 2048 pages, which the next vm_stat turns into 32 MB.
        Command("osascript", $"[ \"$2\" = 'do shell script \"purge\" with administrator privileges' ] && echo 2048 > '{free}'");
        Press(Titled(view, "Liberar RAM inactiva"));
        // Checked right after the press, before the refresh finishes.
        Assert.Contains("Liberando…", Texts(view));
        await Until(() => Texts(view).Contains($"RAM libre: 32 MB de {total}"));
    }

    [Fact]
    public void Performance_WithTheCommandsMissing_GivesEmptyFigures()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // A fresh empty directory leaves none of the commands resolvable.
        Environment.SetEnvironmentVariable("PATH", Directory.CreateTempSubdirectory().FullName);
        try
        {
            Assert.False(Performance.FreeInactiveMemory());
            Assert.Equal(0, Performance.GetMemoryInfo().FreeBytes);
            Assert.Equal(new BatteryInfo(0, "—", 0), Performance.GetBatteryInfo());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task NewerVersion_IsOnlyAGreaterVersionFromTheDownloadHost()
    {
        try
        {
            Assert.Equal("99.0.0", await Updates.NewerVersionAsync());
            Environment.SetEnvironmentVariable("MELVIRA_UPDATES_URL", SameUpdates);
            Assert.Null(await Updates.NewerVersionAsync());
            // An unreachable host must also give null rather than an exception.
            Environment.SetEnvironmentVariable("MELVIRA_UPDATES_URL", Unreachable + "/descargas/version.txt");
            Assert.Null(await Updates.NewerVersionAsync());
        }
        finally { Environment.SetEnvironmentVariable("MELVIRA_UPDATES_URL", NewerUpdates); }
    }

    [AvaloniaFact]
    public async Task Home_UpdateAction_OffersTheNewVersionThenOpensItsDownload()
    {
        NewHome();
        var view = new HomeView("Ana", new AppSettings()) { OnCheckUpdate = () => Updates.NewerVersionAsync() };
        Show(view);

        Press(Titled(view, "Buscando actualización…"));
        await Until(() => Texts(view).Contains("Descargar versión 99.0.0"));
        // Nothing is opened until the offer itself is pressed.
        Assert.DoesNotContain("descargas.example", Opened());

        Press(Titled(view, "Descargar versión 99.0.0"));
        await Until(() => Opened().Contains("https://descargas.example/descargas/Cleaner-Mac.zip"));
    }
}
