using System.Diagnostics;

namespace ObraNia.Core;

/// <summary>Versión de la app, búsqueda de una más nueva y enlaces que se abren fuera.</summary>
public static class Updates
{
    private const string DefaultVersionUrl = "https://descargas.example/descargas/version.txt";

    /// <summary>La versión del archivo del proyecto (&lt;Version&gt;).</summary>
    public static string Current { get; } = typeof(Updates).Assembly.GetName().Version!.ToString(3);

    /// <summary>La versión publicada si es mayor que la actual; si no, o sin conexión, null.</summary>
    public static async Task<string?> NewerVersionAsync()
    {
        try
        {
            // The 8-second timeout ends as TaskCanceledException, which the catch turns into null,
            // so a slow server reads the same as no update.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            // An environment variable, when set, replaces the default address.
            var latest = (await http.GetStringAsync(
                Environment.GetEnvironmentVariable("MELVIRA_UPDATES_URL") ?? DefaultVersionUrl)).Trim();
            // Text that isn't a version, or an equal or older one, yields null. Otherwise the
            // trimmed published string is returned as it is.
            return Version.TryParse(latest, out var v) && v > Version.Parse(Current) ? latest : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>Abre una dirección con <c>open</c> (navegador, Finder, Ajustes).</summary>
    public static void Open(string url)
    {
        try { Process.Start("open", [url])?.Dispose(); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException) { }
    }
}
