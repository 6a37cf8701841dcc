// Stand-in for the MELVIRA licence server and its download host, which can't be had here.
// It always refuses: no key and no trial ever pass. It also serves the latest version.
// Usage: LicenseServer PORT [VERSION]   (listens on 127.0.0.1:PORT until stopped)
using System.Net;
using System.Text;

await StubLicenseServer.Start(int.Parse(args[0]), args.Length > 1 ? args[1] : null);

public static class StubLicenseServer
{
    /// <summary>Starts listening at once; the task runs until the process ends.</summary>
    public static Task Start(int port, string? version)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        return Task.Run(async () =>
        {
            while (true) Answer(await listener.GetContextAsync(), version);
        });
    }

    private static void Answer(HttpListenerContext context, string? version)
    {
        var (status, type, body) = (context.Request.HttpMethod, context.Request.Url!.AbsolutePath) switch
        {
            ("POST", "/api/v1/check") => (403, "application/json", """{"ok":false,"message":"Key no válida."}"""),
            ("POST", "/api/v1/trial") => (403, "application/json",
                """{"ok":false,"message":"La prueba gratis ya se usó en este dispositivo."}"""),
            ("GET", "/descargas/version.txt") when version is not null => (200, "text/plain", version),
            _ => (404, "text/plain", "Not found."),
        };
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = type + "; charset=utf-8";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
}
