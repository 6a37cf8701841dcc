using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ObraNia.Core;

public sealed record MemoryInfo(long FreeBytes, long TotalBytes);

public sealed record BatteryInfo(int Percent, string Condition, int CycleCount);

/// <summary>Memoria y batería del Mac, leídas de vm_stat y system_profiler; liberar RAM con purge.</summary>
public static class Performance
{
    public static MemoryInfo GetMemoryInfo()
    {
        // "Mach Virtual Memory Statistics: (page size of 16384 bytes)" … "Pages free:   12345."
        var text = Run("vm_stat", "");
        var pageSize = Regex.Match(text, @"page size of (\d+) bytes");
        var free = Regex.Match(text, @"Pages free:\s*(\d+)");
        long freeBytes = pageSize.Success && free.Success
            ? long.Parse(free.Groups[1].Value) * long.Parse(pageSize.Groups[1].Value) : 0;
        return new MemoryInfo(freeBytes, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
    }

    public static BatteryInfo GetBatteryInfo()
    {
        var text = Run("system_profiler", "SPPowerDataType");
        string? Value(string label) =>
            Regex.Match(text, "^\\s*" + Regex.Escape(label) + ":[ \\t]*(.+)$", RegexOptions.Multiline) is { Success: true } m
                ? m.Groups[1].Value.Trim() : null;
        return new BatteryInfo(
            int.TryParse(Value("State of Charge (%)"), out var percent) ? percent : 0,
            Value("Condition") ?? "—",
            int.TryParse(Value("Cycle Count"), out var cycles) ? cycles : 0);
    }

    /// <summary>purge necesita permisos de administrador: macOS los pide con osascript. False si no se liberó.</summary>
    public static bool FreeInactiveMemory()
    {
        try
        {
            using var p = Process.Start("osascript", ["-e", "do shell script \"purge\" with administrator privileges"]);
            p.WaitForExit();
            return p.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    // Como Motion.ReadReduceMotion: si el comando no existe, no hay salida.
    private static string Run(string command, string arguments)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(command, arguments)
                { RedirectStandardOutput = true, UseShellExecute = false });
            if (p == null) return "";
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text;
        }
        catch (System.ComponentModel.Win32Exception) { return ""; }
        catch (IOException) { return ""; }
    }
}
