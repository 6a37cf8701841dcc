namespace ObraNia.Tests;

public class FilesTests
{
    private const long MB = 1024 * 1024;

    /// <summary>
    /// Leftovers are matched by the bundle id in Info.plist. The cache folder and preferences file
    /// are named after it.
    /// </summary>
    private static string HomeWithFoo()
    {
        var home = NewHome();
        Directory.CreateDirectory(Path.Combine(home, "Applications/Foo.app/Contents"));
        File.WriteAllText(Path.Combine(home, "Applications/Foo.app/Contents/Info.plist"),
            "<plist><dict><key>CFBundleIdentifier</key><string>com.example.foo</string></dict></plist>");
        MakeFile(home, "Library/Caches/com.example.foo/cache.db", 2 * MB);
        MakeFile(home, "Library/Preferences/com.example.foo.plist", 1024);
        return home;
    }

    [AvaloniaFact]
    public async Task Apps_CleanCache_MovesTheLeftoversToThePapelera()
    {
        var home = HomeWithFoo();
        var view = new AppsView();
        var window = Show(view);

        await Until(() => Texts(view).Contains("Foo"));
        Assert.Contains("Caché: 2 MB", Texts(view));
        Click(ButtonOf(view, "Limpiar caché"));
        await Accept(window, "Limpiar caché");
        await Until(() => All<Button>(view).Any(b => b.Content as string == "✓ Caché movida a la Papelera"));

        // Items land in the Trash under their own last name. The app itself stays.
        Assert.True(File.Exists(Path.Combine(home, ".Trash/com.example.foo/cache.db")));
        Assert.True(Directory.Exists(Path.Combine(home, "Applications/Foo.app")));
    }

    [AvaloniaFact]
    public async Task Uninstaller_MovesTheAppAndItsLeftoversToThePapelera()
    {
        var home = HomeWithFoo();
        // Its name contains "foo", but it is not a leftover and must survive.
        var other = MakeFile(home, "Library/Application Support/Other/football.db", 1024); // not Foo's
        var view = new UninstallerView();
        var window = Show(view);

        await Until(() => Texts(view).Contains("Foo"));
        Click(ButtonOf(view, "Desinstalar"));
        await Accept(window, "Desinstalar");
        await Until(() => Texts(view).Contains("✓ Movida a la Papelera con sus restos"));

        // The bundle, the cache folder and the plist all land in the Trash root.
        Assert.True(File.Exists(Path.Combine(home, ".Trash/Foo.app/Contents/Info.plist")));
        Assert.True(File.Exists(Path.Combine(home, ".Trash/com.example.foo/cache.db")));
        Assert.True(File.Exists(Path.Combine(home, ".Trash/com.example.foo.plist")));
        Assert.False(Directory.Exists(Path.Combine(home, "Applications/Foo.app")));
        Assert.True(File.Exists(other));
    }

    [AvaloniaFact]
    public async Task LargeFiles_FindsFilesOf100MbAndRevealsOrMovesThem()
    {
        var home = NewHome();
        var big = MakeFile(home, "Downloads/movie.mkv", 100 * MB);
        // The threshold is inclusive: exactly 100 MB is listed, one byte less is not.
        MakeFile(home, "Documents/notes.txt", 100 * MB - 1);
        var view = new LargeFilesView();
        var window = Show(view);

        await Until(() => Texts(view).Contains("movie.mkv"));
        Assert.DoesNotContain("notes.txt", Texts(view));
        Click(ButtonOf(view, "Finder"));
        await Until(() => Opened().Contains("-R " + big));

        Click(ButtonOf(view, "Papelera"));
        await Accept(window, "Mover a la Papelera");
        await Until(() => All<Button>(view).Any(b => b.Content as string == "✓ Movido"));
        Assert.True(File.Exists(Path.Combine(home, ".Trash/movie.mkv")));
        Assert.False(File.Exists(big));
    }

    [AvaloniaFact]
    public async Task Duplicates_KeepsTheFirstCopyAndMovesTheCheckedOnes()
    {
        var home = NewHome();
        // Three equal 1 MB files form one group. The file one byte smaller has no twin.
        var copies = new[] { "Downloads/a.zip", "Desktop/b.zip", "Documents/c.zip" }
            .Select(p => MakeFile(home, p, 1 * MB)).ToList();
        MakeFile(home, "Movies/small.zip", 1 * MB - 1);
        var view = new DuplicatesView();
        var window = Show(view);

        // 3 copies of 1 MB, keeping one, recovers 2 MB.
        await Until(() => Texts(view).Contains("3 copias de 1 MB — recuperas 2 MB"));
        Assert.Equal(3, All<CheckBox>(view).Count());
        var keeper = All<CheckBox>(view).First();
        // The first copy is the keeper: unchecked, with its path in Tag.
        Assert.False(keeper.IsChecked);
        Click(ButtonOf(view, "Mover 2 a la Papelera"));
        await Accept(window, "Mover a la Papelera");
        await Until(() => All<Button>(view).Any(b => b.Content as string == "✓ 2 movidos a la Papelera"));

        Assert.Equal(1, copies.Count(File.Exists));
        Assert.True(File.Exists((string)keeper.Tag!));
        Assert.Equal(2, Directory.EnumerateFiles(Path.Combine(home, ".Trash")).Count());
    }
}
