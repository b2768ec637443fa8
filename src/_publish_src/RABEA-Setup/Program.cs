using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace RabeaInstaller;

internal static class Program
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly string FeedBase = Environment.GetEnvironmentVariable("RABEA_FEED") ?? "https://rabea.example";
    private const string DefaultChannel = "staging";
    private const string ExeName = "StrahlenklinikClient.exe";

    private static async Task<int> Main(string[] args)
    {
        Console.Title = "RABEA-Setup";
        var channel = (args.Length > 0 ? args[0] : DefaultChannel).Trim().ToLowerInvariant();
        // An unknown channel falls back to staging instead of aborting.
        if (channel != "prod" && channel != "staging" && channel != "live") channel = DefaultChannel;
        Info($"RABEA-Setup — Installations-Kanal: {channel}");

        try
        {
            var manifestUrl = $"{FeedBase}/{channel}/latest.json";
            Info($"Prüfe {manifestUrl} …");
            var json = await Http.GetStringAsync(manifestUrl);
            // Case-insensitive matching lets keys such as "url" or "sha256" bind to the
            // properties.
            var mf = JsonSerializer.Deserialize<Manifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                     ?? throw new InvalidOperationException("Manifest konnte nicht gelesen werden.");
            if (string.IsNullOrWhiteSpace(mf.Url)) throw new InvalidOperationException("Manifest enthält keine Download-URL.");
            Info($"Version: {mf.Version}");

            var tmp = Path.GetTempPath();
            var zipPath = Path.Combine(tmp, $"RABEA-Client-{Sanitize(mf.Version)}.zip");
            Info($"Lade Installationspaket … ({mf.Url})");
            await DownloadAsync(mf.Url, zipPath);

            if (!string.IsNullOrWhiteSpace(mf.Sha256))
            {
                Info("Prüfe Integrität (SHA-256) …");
                var hash = Sha256File(zipPath);
                // Sha256File returns lowercase hex, so the manifest value may use either case.
                if (!string.Equals(hash, mf.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"Integritätsprüfung fehlgeschlagen.\n  erwartet: {mf.Sha256}\n  erhalten: {hash}");
            }

            // The P: drive is used whenever it exists; otherwise the install goes to the per-user
            // LocalApplicationData folder.
            var baseDir = Directory.Exists(@"P:\") ? @"P:\RABEA" :
                          Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RABEA");
            var appDir = Path.Combine(baseDir, "app");
            Info($"Installationsziel: {appDir}");

            // App beenden, falls sie läuft
            foreach (var p in Process.GetProcessesByName("StrahlenklinikClient"))
            {
                // Running instances are killed first so their locked files don't make robocopy
                // fail. Kill or wait errors are ignored.
                try { p.Kill(entireProcessTree: true); p.WaitForExit(5000); } catch { }
            }

            // The random 8-hex-digit suffix keeps parallel runs from sharing a staging folder.
            var stage = Path.Combine(tmp, $"rabea-stage-{Guid.NewGuid().ToString("N").Substring(0, 8)}");
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            Directory.CreateDirectory(stage);

            Info("Entpacke …");
            ZipFile.ExtractToDirectory(zipPath, stage, overwriteFiles: true);

            Directory.CreateDirectory(appDir);
            Info("Kopiere Dateien (robocopy) …");
            var exit = RunRobocopyMirror(stage, appDir);
            // Robocopy exit codes are bit flags, and only values of 8 or more signal failed
            // copies.
            if (exit >= 8) throw new InvalidOperationException($"robocopy meldete einen Fehler (Exit {exit}).");

            var exePath = Path.Combine(appDir, ExeName);
            TryCreateShortcut(Path.Combine(baseDir, "RABEA.lnk"), exePath, baseDir);
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (!string.IsNullOrEmpty(desktop)) TryCreateShortcut(Path.Combine(desktop, "RABEA.lnk"), exePath, appDir);

            // Cleanup failures are ignored, because the install is already complete at this point.
            try
            {
                Directory.Delete(stage, true);
                File.Delete(zipPath);
            }
            catch { }

            Ok($"Installation abgeschlossen: RABEA {mf.Version}");
            if (File.Exists(exePath))
            {
                Info("Starte RABEA …");
                try { Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true, WorkingDirectory = appDir }); } catch { }
            }
            return 0;
        }
        catch (Exception ex)
        {
            Err("Installation fehlgeschlagen:");
            Err(ex.Message);
            Console.WriteLine();
            Console.WriteLine("Drücken Sie eine Taste zum Beenden …");
            // ReadKey throws when input is redirected, so the error exit code is still returned.
            try { Console.ReadKey(); } catch { }
            return 1;
        }
    }

    private static async Task DownloadAsync(string url, string destPath)
    {
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength ?? -1;
        await using var src = await resp.Content.ReadAsStreamAsync();
        await using var dst = File.Create(destPath);
        var buf = new byte[81920];
        long read = 0;
        int lastPct = -1;
        int n;
        while ((n = await src.ReadAsync(buf)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n));
            read += n;
            if (total > 0)
            {
                // Example: 52,428,800 of 104,857,600 bytes gives 50. A line is printed only when
                // the percentage changes to a multiple of 5. Without a Content-Length there is no
                // progress output.
                var pct = (int)(read * 100 / total);
                if (pct != lastPct && pct % 5 == 0) { Console.Write($"\r  {pct,3}%  ({read / 1048576} / {total / 1048576} MB)   "); lastPct = pct; }
            }
        }
        Console.WriteLine();
    }

    private static int RunRobocopyMirror(string source, string dest)
    {
        var psi = new ProcessStartInfo("robocopy")
        {
            UseShellExecute = false, CreateNoWindow = true
        };
        psi.ArgumentList.Add(source);
        psi.ArgumentList.Add(dest);
        // /MIR deletes files in the app folder that are not in the package. /R:2 /W:2 retry a
        // locked file twice, waiting two seconds each time.
        foreach (var opt in new[] { "/MIR", "/NFL", "/NDL", "/NJH", "/NJS", "/NP", "/R:2", "/W:2" }) psi.ArgumentList.Add(opt);
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        return p.ExitCode; // 0-7 sind OK/Info
    }

    private static void TryCreateShortcut(string lnkPath, string targetExe, string workingDir)
    {
        try
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t is null) return;
            // WScript.Shell is late-bound through COM. If it is missing or fails, no shortcut is
            // created and setup continues.
            dynamic shell = Activator.CreateInstance(t)!;
            dynamic sc = shell.CreateShortcut(lnkPath);
            sc.TargetPath = targetExe;
            sc.WorkingDirectory = workingDir;
            // ",0" selects the first icon embedded in the executable.
            sc.IconLocation = targetExe + ",0";
            sc.Description = "RABEA – Radioonkologie-Befund-Assistent";
            sc.Save();
        }
        catch { }
    }

    private static string Sha256File(string path)
    {
        using var fs = File.OpenRead(path);
        var hash = SHA256.HashData(fs);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Example: "1.2.3+build" becomes "1.2.3-build", and invalid filename characters are dropped.
    /// </summary>
    private static string Sanitize(string v) => string.Concat(v.Split(Path.GetInvalidFileNameChars())).Replace('+', '-');

    private static void Info(string m) { Console.ForegroundColor = ConsoleColor.Gray; Console.WriteLine("▶ " + m); Console.ResetColor(); }
    private static void Ok(string m) { Console.ForegroundColor = ConsoleColor.Green; Console.WriteLine("✓ " + m); Console.ResetColor(); }
    private static void Err(string m) { Console.ForegroundColor = ConsoleColor.Red; Console.Error.WriteLine("✗ " + m); Console.ResetColor(); }

    private sealed class Manifest
    {
        public string Version { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string? Sha256 { get; set; }
        public string? Notes { get; set; }
    }
}
