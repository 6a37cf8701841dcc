/*
 * Holds three user preference flags and round-trips them through a JSON file in a per-user
 * application data folder. Load falls back to default values when the file is missing, unreadable
 * or malformed, and Save drops write failures, so callers never see these I/O errors.
 */
using System.IO;
using System.Text.Json;

namespace ObraNia.Core;

/// <summary>User preferences persisted as JSON (survives app updates).</summary>
public sealed class AppSettings
{
    public bool TrashCheckedByDefault { get; set; }
    public bool CheckUpdatesOnOpen { get; set; } = true;

    /// <summary>Analyze the cleaning categories on Inicio as soon as the main window opens.</summary>
    public bool AnalyzeOnOpen { get; set; } = true;

    /// <summary>
    /// Each read creates the settings folder if it is absent, so both Load and Save can use the
    /// file path without a separate setup step.
    /// </summary>
    private static string StorePath
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                "MELVIRA");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "settings.json");
        }
    }

    public static AppSettings Load()
    {
        try
        {
            var json = File.ReadAllText(StorePath);
            // A JSON literal null deserializes to null, hence the fallback; properties missing
            // from the file keep their initializer values, so AnalyzeOnOpen stays true when
            // absent.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        try
        {
            File.WriteAllText(StorePath, JsonSerializer.Serialize(this));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Non-critical.
        }
    }
}
