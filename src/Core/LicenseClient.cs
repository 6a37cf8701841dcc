using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObraNia.Core;

public sealed record LicenseToken(
    string Key,
    string Hwid,
    string Customer,
    DateTime ExpiresAt,
    DateTime ValidUntil,
    DateTime IssuedAt);

public sealed record LicenseResult(bool Valid, string Message, LicenseToken? Token = null, bool Online = false)
{
    public static LicenseResult Fail(string message) => new(false, message);
}

/// <summary>
/// Cliente de licencias. Valida la key contra el servidor y solo
/// confía en los tokens firmados con la llave pública embebida. El token queda
/// ligado al HWID del Mac: una key copiada a otro equipo no funciona porque aquí
/// comprobamos que el HWID coincida.
///
/// El token va firmado con ECDSA P-256 y trae un plazo (validUntil):
/// tras él hay que reconectarse al servidor. Si no hay internet pero el token sigue
/// vigente, se deja usar (offline); si ya venció, no.
/// </summary>
public sealed class LicenseClient
{
    private const string DefaultCheckUrl = "https://api.licensing.example/api/v1/check";

    private const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMgY4tV7yf+wqY/tzMDgb+J4PxUcc
W2SkyUDQ5I9IaxK+dMfRrTVVuOddyfAagtNLW7sAzzpC7TibF1cLcybdRg==
-----END PUBLIC KEY-----
""";

    // Margen de reloj: si la Mac retrocede la fecha para reusar tiempo vencido,
    // se detecta porque ahora es anterior a la última verificación o emisión.
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(10);

    private readonly string _checkUrl;
    private readonly string _storePath;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record Stored(string Key, string Token, DateTime LastSeenUtc);
    private sealed record CheckResponse(bool Ok, string? Token, string? Message, string? Error);
    private sealed record TrialResponse(bool Ok, string? Key, string? Message);

    public string Hwid { get; } = MacId.Compute();

    public LicenseClient(string? checkUrl = null)
    {
        _checkUrl = checkUrl ?? Environment.GetEnvironmentVariable("MELVIRA_LICENSE_URL") ?? DefaultCheckUrl;
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "MELVIRA");
        Directory.CreateDirectory(folder);
        _storePath = Path.Combine(folder, "license.json");
    }

    public string? SavedKey => Load()?.Key;

    /// <summary>Valida la key: primero contra el servidor; si no hay conexión, usa lo guardado.</summary>
    public async Task<LicenseResult> CheckAsync(string key)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var response = await http.PostAsJsonAsync(_checkUrl,
                new { key, hwid = Hwid, machine = Environment.MachineName });

            var body = await response.Content.ReadFromJsonAsync<CheckResponse>(Json);
            if (response.IsSuccessStatusCode && body is { Ok: true, Token: not null })
            {
                var payload = Verify(body.Token);
                if (payload == null || payload.Hwid != Hwid)
                    return LicenseResult.Fail("Respuesta del servidor no válida.");
                Save(new Stored(payload.Key, body.Token, DateTime.UtcNow));
                return new LicenseResult(true, "", payload, Online: true);
            }

            var status = (int)response.StatusCode;
            if (status is >= 400 and < 500 and not 429)
            {
                if (Load()?.Key == key) Clear();
                return LicenseResult.Fail(body?.Message ?? "Key no válida.");
            }
            // Error de servidor: seguimos con lo guardado.
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            // Sin conexión: seguimos con lo guardado.
        }

        return CheckOffline(key);
    }

    /// <summary>Empieza la prueba gratis: el servidor emite la key y se valida.</summary>
    public async Task<LicenseResult> StartTrialAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var response = await http.PostAsJsonAsync(_checkUrl.Replace("/check", "/trial"),
                new { hwid = Hwid, machine = Environment.MachineName });
            var body = await response.Content.ReadFromJsonAsync<TrialResponse>(Json);
            if (response.IsSuccessStatusCode && body is { Ok: true, Key: not null })
                return await CheckAsync(body.Key);
            return LicenseResult.Fail((body?.Message ?? "No se pudo iniciar la prueba gratis.").Replace("dispositivo", "Mac"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return LicenseResult.Fail("No se pudo conectar con el servidor. Revisa tu internet.");
        }
    }

    /// <summary>¿Sigue aceptándose el token sin volver a internet?</summary>
    public bool StillValid(LicenseToken token) => DateTime.UtcNow < token.ValidUntil && DateTime.UtcNow < token.ExpiresAt;

    public void Clear()
    {
        try { File.Delete(_storePath); }
        catch (IOException) { }
    }

    private LicenseResult CheckOffline(string key)
    {
        var stored = Load();
        if (stored == null || stored.Key != key)
            return LicenseResult.Fail("No se pudo conectar con el servidor de licencias. Revisa tu internet.");

        var payload = Verify(stored.Token);
        var now = DateTime.UtcNow;
        if (payload == null || payload.Hwid != Hwid || payload.Key != key)
            return LicenseResult.Fail("La licencia guardada no es válida. Conéctate a internet.");
        if (now < stored.LastSeenUtc - ClockSkew || now < payload.IssuedAt - ClockSkew)
            return LicenseResult.Fail("La fecha de tu Mac no es correcta. Corrígela y conéctate a internet.");
        if (now >= payload.ExpiresAt) return LicenseResult.Fail("Tu key venció.");
        if (now >= payload.ValidUntil)
            return LicenseResult.Fail("Necesitas conectarte a internet para verificar tu licencia.");

        Save(stored with { LastSeenUtc = now > stored.LastSeenUtc ? now : stored.LastSeenUtc });
        return new LicenseResult(true, "", payload, Online: false);
    }

    private static LicenseToken? Verify(string token)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3 || parts[0] != "v1") return null;
            var payloadBytes = FromB64Url(parts[1]);

            using var ec = ECDsa.Create();
            ec.ImportFromPem(PublicKeyPem);
            if (!ec.VerifyData(payloadBytes, FromB64Url(parts[2]), HashAlgorithmName.SHA256))
                return null;

            return JsonSerializer.Deserialize<LicenseToken>(payloadBytes, Json);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }

    private Stored? Load()
    {
        try { return JsonSerializer.Deserialize<Stored>(File.ReadAllText(_storePath), Json); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private void Save(Stored s)
    {
        try { File.WriteAllText(_storePath, JsonSerializer.Serialize(s, Json)); }
        catch (IOException) { }
    }

    private static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
