/*
 * Collects files, and package directories treated as single items, whose size reaches a threshold
 * under four user folders, then returns the largest. A recursive walk appends matches to one
 * shared list. A shared stopwatch and visit counter cap the whole scan at 12 seconds and 60000
 * entries, so results can be partial. Sorting and the max cap apply only after the walk ends.
 */
using System.Diagnostics;
using System.IO;

namespace ObraNia.Core;

/// <summary>Enumerates the largest files under the user's common folders.</summary>
public static class LargeFiles
{
    private static readonly string[] PackageExtensions =
    {
        ".app", ".photoslibrary", ".musiclibrary", ".tvlibrary", ".theater",
        ".bundle", ".framework", ".sparsebundle", ".xcodeproj", ".xcworkspace",
        ".fcpbundle", ".imovielibrary",
    };

    private static readonly TimeSpan MaxDuration = TimeSpan.FromSeconds(12);
    private const int MaxEntriesVisited = 60000;

    /// <summary>
    /// Returns the largest files (and package bundles) found in the user's Downloads/Desktop/
    /// Documents/Movies folders, sorted by size descending, capped at <paramref name="max"/>.
    /// </summary>
    public static System.Collections.Generic.List<(string Path, long Size)> Find(
        long minBytes = 100 * 1024 * 1024, int max = 200)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var results = new System.Collections.Generic.List<(string, long)>();
        var visited = 0;
        var sw = Stopwatch.StartNew();

        foreach (var sub in new[] { "Downloads", "Desktop", "Documents", "Movies" })
        {
            var root = Path.Combine(home, sub);
            if (Directory.Exists(root)) Walk(root, minBytes, results, ref visited, sw);
        }

        // With the defaults, items of 100 MB or more are kept and the 200 largest are returned; a
        // max of zero or less gives an empty list.
        return results.OrderByDescending(r => r.Item2).Take(max).ToList();
    }

    private static void Walk(string dir, long minBytes,
        System.Collections.Generic.List<(string, long)> results, ref int visited, Stopwatch sw)
    {
        if (visited >= MaxEntriesVisited || sw.Elapsed > MaxDuration) return;
        System.Collections.Generic.IEnumerable<string> entries;
        try { entries = Directory.EnumerateFileSystemEntries(dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }

        foreach (var entry in entries)
        {
            // The counter is passed by reference through the recursion, so the limit covers the
            // whole scan rather than each folder.
            if (++visited > MaxEntriesVisited || sw.Elapsed > MaxDuration) return;
            try
            {
                FileAttributes attr;
                try { attr = File.GetAttributes(entry); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                // Reparse points such as symbolic links are skipped, whether they point to files
                // or folders, so the walk never follows a link.
                if (attr.HasFlag(FileAttributes.ReparsePoint)) continue;
                if (attr.HasFlag(FileAttributes.Directory))
                {
                    // A package counts as one item: its size from MacCleaner.SizeOf is compared
                    // with the threshold, and its contents are never walked.
                    if (PackageExtensions.Contains(Path.GetExtension(entry),
                        StringComparer.OrdinalIgnoreCase))
                    {
                        var pkgSize = MacCleaner.SizeOf(entry, false);
                        if (pkgSize >= minBytes) results.Add((entry, pkgSize));
                        continue;
                    }
                    Walk(entry, minBytes, results, ref visited, sw);
                    continue;
                }
                long size;
                try { size = new FileInfo(entry).Length; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                if (size >= minBytes) results.Add((entry, size));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
