/*
 * Derives a stable machine ID: on macOS it is the platform UUID parsed from ioreg output, and
 * otherwise or on any failure it is the machine name, hashed with SHA-256 after a fixed prefix
 * into 64 uppercase hex characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace ObraNia.Core;

public static class MacId
{
    public static string Compute()
    {
        var raw = PlatformUuid() ?? Environment.MachineName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("MELVIRA|" + raw));
        return Convert.ToHexString(hash); // 64 hex
    }

    private static string? PlatformUuid()
    {
        // Returning null here makes Compute fall back to the machine name.
        if (!OperatingSystem.IsMacOS()) return null;
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
            {
                RedirectStandardOutput = true, UseShellExecute = false,
            };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p == null) return null;
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            foreach (var line in text.Split('\n'))
            {
                if (!line.Contains("IOPlatformUUID")) continue;
                // The opening quote is searched for only after the first '=', which skips the
                // quoted key name; the value then runs to the line's last quote.
                var start = line.IndexOf('"', line.IndexOf('=') + 1);
                var end = line.LastIndexOf('"');
                if (start >= 0 && end > start) return line.Substring(start + 1, end - start - 1);
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            // Sin ioreg: caemos al nombre de la máquina.
        }

        return null;
    }
}
