/*
 * Finds files of at least 1 MB with identical bytes under four user folders. A recursive walk
 * groups file paths by exact length, and only length buckets holding two or more paths are hashed
 * with SHA-256 and split by digest. Each set of two or more matching digests becomes a group. The
 * walk and the hashing share one stopwatch, so a slow walk leaves less time for hashing, and
 * partial results are returned once the limit is reached.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace ObraNia.Core;

public sealed record DuplicateGroup(long Size, System.Collections.Generic.List<string> Paths);

public static class DuplicateFinder
{
    private const long MinBytes = 1 * 1024 * 1024; // only consider files >= 1 MB
    private static readonly TimeSpan MaxDuration = TimeSpan.FromSeconds(25);
    /// <summary>
    /// Counts every entry seen, files and folders alike, across all four roots together.
    /// </summary>
    private const int MaxEntriesVisited = 60000;

    // Package directories we must not burrow into nor treat as deliverable file content
    // (compiled apps, photo libraries, frameworks, Xcode projects, etc.).
    private static readonly string[] PackageExtensions =
    {
        ".app", ".photoslibrary", ".musiclibrary", ".tvlibrary", ".theater",
        ".bundle", ".framework", ".sparsebundle", ".xcodeproj", ".xcworkspace",
        ".fcpbundle", ".imovielibrary",
    };

    /// <summary>
    /// Find files with identical size+content across the user's common locations.
    /// Hashing is limited and only occurs on files with matching sizes, and only a safety
    /// stop time / entry count is enforced so the scan stays responsive.
    /// </summary>
    public static System.Collections.Generic.List<DuplicateGroup> Find()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var bySize = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<string>>();
        var visited = 0;
        var sw = Stopwatch.StartNew();

        foreach (var sub in new[] { "Downloads", "Desktop", "Documents", "Movies" })
        {
            var root = Path.Combine(home, sub);
            if (Directory.Exists(root)) Walk(root, bySize, ref visited, sw);
        }

        var results = new System.Collections.Generic.List<DuplicateGroup>();
        // Length is the first filter: files of different lengths cannot be identical, so a length
        // seen only once is skipped without opening any file.
        foreach (var (size, paths) in bySize)
        {
            if (paths.Count < 2) continue;
            // Time is checked between buckets and between files. When it runs out, groups from
            // finished buckets are kept and later buckets are dropped. A bucket cut short yields
            // groups only from the files already hashed.
            if (sw.Elapsed > MaxDuration) break;
            var byHash = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();
            foreach (var path in paths)
            {
                if (sw.Elapsed > MaxDuration) break;
                var hash = HashFile(path);
                // A file that cannot be opened or read is left out of every group.
                if (hash is null) continue;
                if (!byHash.TryGetValue(hash, out var list)) byHash[hash] = list = new();
                list.Add(path);
            }
            foreach (var (_, group) in byHash)
                if (group.Count > 1) results.Add(new DuplicateGroup(size, group));
        }
        return results
            .OrderByDescending(g => g.Size * (g.Paths.Count - 1))
            .ToList();
    }

    private static void Walk(string dir,
        System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<string>> bySize,
        ref int visited, Stopwatch sw)
    {
        // Checked on entry, so a recursive call made just as a limit is reached returns at once.
        if (visited >= MaxEntriesVisited || sw.Elapsed > MaxDuration) return;
        System.Collections.Generic.IEnumerable<string> entries;
        try { entries = Directory.EnumerateFileSystemEntries(dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }

        foreach (var entry in entries)
        {
            // The pre-increment counts this entry before the test, so at most MaxEntriesVisited
            // entries are processed.
            if (++visited > MaxEntriesVisited || sw.Elapsed > MaxDuration) return;
            try
            {
                FileAttributes attr;
                try { attr = File.GetAttributes(entry); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                // Symbolic links and other reparse points are skipped, so the walk never follows a
                // link.
                if (attr.HasFlag(FileAttributes.ReparsePoint)) continue;
                if (attr.HasFlag(FileAttributes.Directory))
                {
                    // Do not descend into bundle/package directories; their internal
                    // contents are not standalone user files.
                    if (PackageExtensions.Contains(Path.GetExtension(entry),
                        StringComparer.OrdinalIgnoreCase)) continue;
                    Walk(entry, bySize, ref visited, sw);
                    continue;
                }

                long size;
                try { size = new FileInfo(entry).Length; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                if (size < MinBytes) continue;

                if (!bySize.TryGetValue(size, out var list)) bySize[size] = list = new();
                list.Add(entry);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static string? HashFile(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
