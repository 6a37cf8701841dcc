/*
 * Lists installed application bundles, searches the user's Library folders for data an application
 * leaves behind, and moves chosen paths into the user's trash. ListApps builds InstalledApp
 * records whose bundle id comes from a text scan of each Info.plist. FindLeftovers takes one such
 * record, matches folder entry names against its normalized name and bundle id, and sizes each hit
 * through MacCleaner.SizeOf. MoveToTrash relocates a path under a free name instead of deleting
 * it. Filesystem errors are caught per root or per entry, so results can be partial rather than
 * failing.
 */
using System.IO;

namespace ObraNia.Core;

public sealed record InstalledApp(string Name, string Path, string? BundleId);

public sealed record LeftoverItem(string Path, long Size);

public static class AppUninstaller
{
    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Applications from /Applications and ~/Applications, alphabetical.</summary>
    public static System.Collections.Generic.List<InstalledApp> ListApps()
    {
        var apps = new System.Collections.Generic.List<InstalledApp>();

        // The system-wide folder comes first, then the per-user one; a root that is missing or
        // cannot be listed is skipped and the other is still scanned.
        foreach (var root in new[] { "/Applications", Path.Combine(Home, "Applications") })
        {
            if (!Directory.Exists(root)) continue;
            System.Collections.Generic.IEnumerable<string> entries;
            try
            {
                entries = Directory.EnumerateDirectories(root, "*.app");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (var p in entries)
            {
                var name = Path.GetFileNameWithoutExtension(p);
                // Never offer to uninstall the cleaner itself.
                if (name.Equals("MELVIRA Cleaner", StringComparison.OrdinalIgnoreCase)) continue;
                apps.Add(new InstalledApp(name, p, ReadBundleId(p)));
            }
        }

        // Both roots end up in one list, sorted case-insensitively by display name.
        return apps.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Reads the plist as plain text instead of parsing it: it finds the identifier key, then takes
    /// the text between the first opening and closing string tags after it. It returns null when
    /// the file is absent or unreadable, or when the key or the tags are not found in that order.
    /// </summary>
    private static string? ReadBundleId(string appPath)
    {
        try
        {
            var plist = Path.Combine(appPath, "Contents", "Info.plist");
            if (!File.Exists(plist)) return null;
            var text = File.ReadAllText(plist);
            const string key = "<key>CFBundleIdentifier</key>";
            var i = text.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) return null;
            var rest = text[(i + key.Length)..];
            const string start = "<string>", end = "</string>";
            var s = rest.IndexOf(start, StringComparison.Ordinal);
            var e = rest.IndexOf(end, StringComparison.Ordinal);
            if (s < 0 || e < 0 || e <= s) return null;
            // Example: if the text after the key is a newline, a tab, then "<string>
            // com.example.app </string>", s is 2, the content starts at 10, and the trimmed result
            // is com.example.app.
            return rest.Substring(s + start.Length, e - (s + start.Length)).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Find leftovers for a removed application:
    ///   - entries directly inside the per-user data roots whose name contains the bundle id
    ///     or the app name (strict match),
    ///   - entries one level deeper inside those roots whose name loosely matches, and
    ///   - preference plists that match strictly.
    /// </summary>
    public static System.Collections.Generic.List<LeftoverItem> FindLeftovers(InstalledApp app)
    {
        // Normalization removes spaces and hyphens and lowercases, so "Photo Tool-Pro" becomes
        // "phototoolpro" and matches folders named photo-tool-pro or PhotoToolPro. The bundle id
        // is only lowercased and keeps its dots.
        var simpleName = Normalize(app.Name);
        var bundleId = app.BundleId?.ToLowerInvariant();

        // Roots that commonly hold per-app data keyed by bundle id.
        var dataRoots = new[]
        {
            Path.Combine(Home, "Library", "Application Support"),
            Path.Combine(Home, "Library", "Caches"),
            Path.Combine(Home, "Library", "Saved Application State"),
            Path.Combine(Home, "Library", "WebKit"),
            Path.Combine(Home, "Library", "HTTPStorages"),
            Path.Combine(Home, "Library", "Containers"),
            Path.Combine(Home, "Library", "Group Containers"),
            Path.Combine(Home, "Library", "Logs"),
        };

        // The bundle id is tested against the full entry name, extension included, because ids
        // contain dots. The name fallback needs more than three normalized characters, so a short
        // app name such as "Abc" never matches by name.
        bool MatchesStrict(string entryName)
        {
            // Strict: entry name contains the full bundle id (or app name as loose fallback).
            if (bundleId is not null &&
                Path.GetFileName(entryName).ToLowerInvariant().Contains(bundleId)) return true;
            var n = Normalize(Path.GetFileNameWithoutExtension(entryName));
            return simpleName.Length > 3 && n.Contains(simpleName);
        }

        // Adds the reverse test, where the entry's name lies inside the app name: entry "photo"
        // matches app "Photo Tool" ("phototool"). The entry also needs at least four characters,
        // so tiny names such as "io" cannot match many apps.
        bool MatchesLoose(string entryName)
        {
            // Looser: also match the bare app name, but only inside data roots.
            if (bundleId is not null &&
                Path.GetFileName(entryName).ToLowerInvariant().Contains(bundleId)) return true;
            var n = Normalize(Path.GetFileNameWithoutExtension(entryName));
            return n.Length >= 4 && simpleName.Length > 3 && (n.Contains(simpleName) || simpleName.Contains(n));
        }

        var found = new System.Collections.Generic.List<LeftoverItem>();

        foreach (var root in dataRoots)
        {
            if (!Directory.Exists(root)) continue;
            System.Collections.Generic.IEnumerable<string> entries;
            try { entries = Directory.EnumerateFileSystemEntries(root); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var e in entries)
            {
                // Per-entry guard: an I/O or permission error while sizing or listing one entry
                // skips only that entry, and the rest of the root is still scanned.
                try
                {
                    // A strict hit at the top level is taken whole and its children are not
                    // searched, so nothing inside it is listed separately.
                    if (MatchesStrict(e))
                    {
                        found.Add(new LeftoverItem(e, MacCleaner.SizeOf(e, false)));
                        continue;
                    }
                    // Otherwise look one level deeper with the looser match.
                    if (!Directory.Exists(e)) continue;
                    // Only direct children get the looser test; nothing deeper is searched.
                    foreach (var child in Directory.EnumerateFileSystemEntries(e))
                    {
                        if (MatchesLoose(child))
                            found.Add(new LeftoverItem(child, MacCleaner.SizeOf(child, false)));
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            }
        }

        // Preferences plist
        var prefDir = Path.Combine(Home, "Library", "Preferences");
        if (Directory.Exists(prefDir))
        {
            try
            {
                // Preference files use only the strict test, and their size is the plain file
                // length.
                foreach (var f in Directory.EnumerateFiles(prefDir, "*.plist"))
                {
                    if (MatchesStrict(f))
                        found.Add(new LeftoverItem(f, new FileInfo(f).Length));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        // Keeps one record per path, then sorts by size with the largest first.
        return found.DistinctBy(f => f.Path).OrderByDescending(f => f.Size).ToList();
    }

    private static string Normalize(string s) =>
        s.Replace(" ", "").Replace("-", "").ToLowerInvariant();

    /// <summary>Move a path into the user's trash instead of deleting permanently.</summary>
    public static bool MoveToTrash(string path)
    {
        try
        {
            var trash = Path.Combine(Home, ".Trash");
            var dest = UniqueDestination(Path.Combine(trash, Path.GetFileName(path)));
            // A directory is moved whole. The method returns false when the path is neither a file
            // nor a directory, or when the move throws an I/O or permission error.
            if (Directory.Exists(path)) Directory.Move(path, dest);
            else if (File.Exists(path)) File.Move(path, dest);
            else return false;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Returns the path unchanged if the name is free. Otherwise it inserts " 1", " 2" and so on
    /// before the extension until neither a file nor a directory has that name, so a taken
    /// report.pdf becomes report 1.pdf.
    /// </summary>
    private static string UniqueDestination(string dest)
    {
        if (!File.Exists(dest) && !Directory.Exists(dest)) return dest;
        var dir = Path.GetDirectoryName(dest)!;
        var stem = Path.GetFileNameWithoutExtension(dest);
        var ext = Path.GetExtension(dest);
        for (var i = 1; ; i++)
        {
            var candidate = Path.Combine(dir, $"{stem} {i}{ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }
}
