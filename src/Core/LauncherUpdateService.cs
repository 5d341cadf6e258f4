/*
 * Checks a remote manifest for a newer launcher build, downloads and verifies it, and swaps it in
 * through a second process. GetRequiredUpdateAsync compares the advertised version with the entry
 * assembly's version. DownloadAsync writes the new build beside the running executable with an
 * .update.exe suffix and checks its size and SHA-256. ScheduleReplacement starts that copy with
 * --replace-launcher, the old path and the current process id. TryRunReplacement runs inside the
 * copy, waits for the old process, moves the old file aside, copies itself over it and starts it.
 * CleanupPendingCopy later deletes the leftover copies in the background.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace AlleVan.WowLauncher.Core;

public sealed class LauncherUpdateService
{
    private readonly ProductProfile _profile;
    /// <summary>
    /// One client serves both the manifest checks and the downloads. Each check is cut off after 12
    /// seconds by its own token, so the 20-minute limit matters only for downloads.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(20) };
    public LauncherUpdateService(ProductProfile profile) => _profile = profile;

    public async Task<LauncherRelease?> GetRequiredUpdateAsync(CancellationToken token)
    {
        // The launcher-specific manifest is tried first. The general manifest is used when that
        // request fails or has no parseable version.
        foreach (var endpoint in new[] { _profile.LauncherManifestUrl, _profile.ManifestUrl })
        {
            try
            {
                // A millisecond timestamp query parameter makes each request URL distinct. It is
                // joined with & when the URL already has a query string.
                var separator = endpoint.Contains('?') ? "&" : "?";
                var uri = $"{endpoint}{separator}t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(TimeSpan.FromSeconds(12));
                var json = await _http.GetStringAsync(uri, timeout.Token);
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var release = JsonSerializer.Deserialize<LauncherRelease>(json, options);
                // A document without a usable top-level version and URL is read as a full manifest,
                // whose own version is the client data's, and its nested launcher entry is used.
                if (release is null || string.IsNullOrEmpty(release.Url) || !Version.TryParse(release.Version, out _))
                    release = JsonSerializer.Deserialize<UpdateManifest>(json, options)?.Launcher;
                if (release is null || !Version.TryParse(release.Version, out var latest)) continue;
                // An entry assembly without a version counts as 0.0.
                var current = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
                // An equal or older version returns null at once, without trying the remaining
                // endpoint.
                return latest > current ? release : null;
            }
            // Only the caller's cancellation ends the loop; the 12-second limit moves on to the next
            // endpoint.
            catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
            {
                LauncherLog.Write($"Comprobacion del launcher ({endpoint})", ex);
            }
        }
        // Null when both endpoints fail or give no usable version, so to the caller a failure
        // looks the same as having no update.
        return null;
    }

    public async Task<string> DownloadAsync(LauncherRelease release, IProgress<PatchProgress> progress, CancellationToken token)
    {
        var current = Environment.ProcessPath
            ?? throw new InvalidOperationException("No se encuentra el ejecutable del launcher.");
        var pending = current + ".update.exe";
        // A relative release URL is resolved against the scheme and host of ManifestUrl only, not
        // against the manifest's folder.
        var baseUri = new Uri(new Uri(_profile.ManifestUrl).GetLeftPart(UriPartial.Authority) + "/");
        var uri = Uri.TryCreate(release.Url, UriKind.Absolute, out var absolute)
            ? absolute
            : new Uri(baseUri, release.Url);

        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(token);
        // FileMode.Create truncates any earlier partial download at the same path.
        await using var output = new FileStream(pending, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true);
        var buffer = new byte[128 * 1024];
        long downloaded = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, token)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), token);
            downloaded += read;
            // Total comes from the manifest's release size, and the file counters stay fixed at 0
            // of 1.
            progress.Report(new PatchProgress("Actualizando el launcher...", downloaded, release.Size, 0, 1, 0));
        }

        await output.FlushAsync(token);
        // The stream is disposed explicitly so that the hash pass can open the file; the later
        // using disposal then does nothing.
        await output.DisposeAsync();
        // Size is checked first, so a truncated file is rejected without hashing. A mismatch in
        // either check deletes the download.
        if (new FileInfo(pending).Length != release.Size || !await HashMatchesAsync(pending, release.Sha256, token))
        {
            File.Delete(pending);
            throw new InvalidDataException("La verificación del nuevo launcher ha fallado.");
        }
        return pending;
    }

    public static void ScheduleReplacement(string pending)
    {
        var current = Environment.ProcessPath
            ?? throw new InvalidOperationException("No se encuentra el ejecutable del launcher.");
        var directory = Path.GetDirectoryName(current)!;
        var start = new System.Diagnostics.ProcessStartInfo
        {
            FileName = pending,
            WorkingDirectory = directory,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
        };
        start.ArgumentList.Add("--replace-launcher");
        start.ArgumentList.Add(current);
        start.ArgumentList.Add(Environment.ProcessId.ToString());
        if (System.Diagnostics.Process.Start(start) is null)
            throw new InvalidOperationException("No se pudo iniciar el actualizador del launcher.");
    }

    public static bool TryRunReplacement(string[] args)
    {
        // Returns false for any other argument shape, meaning this run is not a replacement run.
        if (args.Length != 3 || !string.Equals(args[0], "--replace-launcher", StringComparison.Ordinal)
            || !int.TryParse(args[2], out var parentId))
            return false;

        // Here the running executable is the downloaded copy, and args[1] is the launcher it
        // overwrites.
        var source = Environment.ProcessPath
            ?? throw new InvalidOperationException("No se encuentra la actualización descargada.");
        var target = Path.GetFullPath(args[1]);
        var directory = Path.GetDirectoryName(target)!;
        var previous = target + ".previous";

        // Waits up to 30 seconds for the old launcher to exit. GetProcessById throws
        // ArgumentException when that process is already gone, and this is ignored. After the
        // timeout the copy goes ahead anyway.
        try { System.Diagnostics.Process.GetProcessById(parentId).WaitForExit(30000); }
        catch (ArgumentException) { }

        Exception? last = null;
        // Up to 20 attempts, 250 ms apart (about 5 seconds in all), cover the old file still being
        // locked. The old build is kept as .previous, and the new one is started through the
        // shell.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                if (File.Exists(previous)) File.Delete(previous);
                if (File.Exists(target)) File.Move(target, previous, true);
                File.Copy(source, target, true);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = target,
                    WorkingDirectory = directory,
                    UseShellExecute = true
                });
                return true;
            }
            catch (IOException ex) { last = ex; Thread.Sleep(250); }
            catch (UnauthorizedAccessException ex) { last = ex; Thread.Sleep(250); }
        }
        // The last I/O or access error is attached as the inner exception.
        throw new IOException("No se pudo sustituir el launcher anterior.", last);
    }

    public static void CleanupPendingCopy()
    {
        var current = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(current)) return;
        var pendingFiles = new[] { current + ".update.exe", current + ".new" };
        // Runs fire-and-forget on the thread pool. Each file gets up to 20 deletion attempts 250
        // ms apart, and a file still locked after that is silently left in place.
        _ = Task.Run(async () =>
        {
            foreach (var pending in pendingFiles)
            {
                if (!File.Exists(pending)) continue;
                for (var attempt = 0; attempt < 20; attempt++)
                {
                    try { File.Delete(pending); break; }
                    catch (IOException) { await Task.Delay(250); }
                    catch (UnauthorizedAccessException) { await Task.Delay(250); }
                }
            }
        });
    }

    private static async Task<bool> HashMatchesAsync(string path, string expected, CancellationToken token)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, token);
        // The comparison ignores case, so the manifest may give the hex digest in upper or lower
        // case.
        return Convert.ToHexString(hash).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }
}
