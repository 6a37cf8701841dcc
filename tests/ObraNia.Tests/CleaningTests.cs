namespace ObraNia.Tests;

public class CleaningTests
{
    private const long MB = 1024 * 1024;
    private const string MailDownloads = "Library/Containers/com.apple.mail/Data/Library/Mail Downloads";

    /// <summary>
    /// 3 MB caches, 1 MB logs, 2 MB Mail Downloads and 1 MB in the Trash: 7 MB in all.
    /// </summary>
    private static string HomeWithEveryCategory()
    {
        var home = NewHome();
        MakeFile(home, "Library/Caches/com.example.app/cache.db", 3 * MB);
        MakeFile(home, "Library/Logs/app.log", 1 * MB);
        MakeFile(home, MailDownloads + "/invoice.pdf", 2 * MB);
        MakeFile(home, ".Trash/old.txt", 1 * MB);
        return home;
    }

    private static CheckBox Category(HomeView view, string name) =>
        All<CheckBox>(view).First(c => ((StackPanel)c.Content!).Children[0] is TextBlock t && t.Text!.StartsWith(name));

    [AvaloniaFact]
    public async Task Home_AnalyzesEstimatesAndCleansOnlyTheCheckedCategories()
    {
        var home = HomeWithEveryCategory();
        var view = new HomeView("Ana", new AppSettings());
        var window = Show(view);
        Assert.Single(All<Image>(view));  // the hero

        Click(ButtonOf(view, "Analizar"));
        // The Trash starts unchecked: 3 + 1 + 2 = 6 MB.
        await Until(() => Texts(view).Contains("Puedes liberar unos 6 MB.")); // the Papelera starts unchecked
        Assert.Contains("6 MB", Texts(view));
        Category(view, "Registros").IsChecked = false;
        // Without Registros: 6 − 1 = 5 MB.
        Assert.Contains("Puedes liberar unos 5 MB.", Texts(view));
        Click(ButtonOf(view, "Seleccionar todo"));
        // Everything is selected: 6 + 1 = 7 MB.
        Assert.Contains("Puedes liberar unos 7 MB.", Texts(view));
        Category(view, "Registros").IsChecked = false;
        Category(view, "Papelera").IsChecked = false;

        // Only caches and Mail Downloads remain checked: 3 + 2 = 5 MB.
        Click(ButtonOf(view, "Limpiar ✦"));
        await Accept(window, "Limpiar");
        await Until(() => Texts(view).Contains("¡Listo! Se liberaron 5 MB."));

        Assert.Contains("✓ 3 MB", Texts(view));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(home, "Library/Caches")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(home, MailDownloads)));
        // Mail Downloads go to the Trash. Caches are emptied outright.
        Assert.True(File.Exists(Path.Combine(home, ".Trash/invoice.pdf")));
        Assert.True(File.Exists(Path.Combine(home, ".Trash/old.txt")));
        Assert.True(File.Exists(Path.Combine(home, "Library/Logs/app.log")));
    }

    [AvaloniaFact]
    public async Task Cleaning_CardListsItsPathsAndEmptiesOnlyItsCategory()
    {
        var home = HomeWithEveryCategory();
        var view = new CleaningView();
        var window = Show(view);

        Assert.Contains("· ~/Library/Logs", Texts(view));
        await Until(() => Texts(view).Contains("1 MB") && Texts(view).Contains("3 MB"));

        // This relies on card order: the second button belongs to Registros.
        Click(All<Button>(view).ElementAt(1)); // the Registros card
        await Accept(window, "Limpiar");
        await Until(() => Texts(view).Contains("✓ 1 MB"));

        // The category folder itself survives. Only its contents go.
        Assert.True(Directory.Exists(Path.Combine(home, "Library/Logs")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(home, "Library/Logs")));
        Assert.True(File.Exists(Path.Combine(home, "Library/Caches/com.example.app/cache.db")));
    }

    [Fact]
    public void Format_UsesKbBelowAMegabyteMbBelowAGigabyteAndGbWithOneDecimal()
    {
        Assert.Equal("0 KB", MacCleaner.Format(0));
        Assert.Equal("2 KB", MacCleaner.Format(2048));
        // MB − 1024 bytes is 1023 KB, still below a megabyte.
        Assert.Equal("1023 KB", MacCleaner.Format(MB - 1024));
        Assert.Equal("5 MB", MacCleaner.Format(5 * MB));
        // 1536 MB is 1.5 GB. The decimal separator follows the current culture, as Format does.
        Assert.Equal($"{1.5:0.0} GB", MacCleaner.Format(1536 * MB));
    }

    [Fact]
    public void Links_AreNeitherMeasuredNorFollowedWhenCleaning()
    {
        var home = NewHome();
        var outside = Path.GetDirectoryName(MakeFile(home, "Documents/keep/photo.jpg", 4 * MB))!;
        MakeFile(home, "Library/Caches/real.bin", 1 * MB);
        File.CreateSymbolicLink(Path.Combine(home, "Library/Caches/link"), outside);
        File.CreateSymbolicLink(Path.Combine(home, "Library/Caches/photo-link.jpg"), Path.Combine(outside, "photo.jpg"));

        // The directory link and the file link to the 4 MB photo count for nothing. Only
        // real.bin's 1 MB is measured.
        Assert.Equal(1 * MB, MacCleaner.SizeOf(Path.Combine(home, "Library/Caches"), false));
        Assert.Equal(1 * MB, MacCleaner.Items[0].Clean());

        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(home, "Library/Caches")));
        // Cleaning removed the links but never reached their targets.
        Assert.True(File.Exists(Path.Combine(outside, "photo.jpg")));
    }
}
