/*
 * Verifies and repairs a game client installation against a downloaded manifest, then points it at
 * a realm and starts it. GetManifestAsync fetches the manifest and sets the host that file URLs
 * resolve against. RepairAsync hashes each listed file, downloads the mismatched ones with resume
 * support, backs up any file it replaces and moves each verified download into place. Play runs
 * ValidateClient to pick the executable and ConfigureRealm to rewrite realmlist.wtf and Config.wtf
 * before launching. For the Cataclysm product, listed patch files are moved aside after repair and
 * before realm configuration, and manifest paths go through SafePath.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using AlleVan.WowLauncher.Core;

namespace AlleVan.WowLauncher.Patcher;

public sealed class PatchService
{
    private readonly ProductProfile _profile;
    private readonly string _root;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Base for resolving each manifest entry's Url; it starts as the configured manifest host and
    /// is reset from the actual request in GetManifestAsync.
    /// </summary>
    private Uri _downloadRoot;

    public PatchService(ProductProfile profile, string root)
    {
        _profile = profile;
        // Stored as a full path because SafePath compares resolved paths against it by prefix.
        _root = Path.GetFullPath(root);
        _downloadRoot = new Uri(profile.ManifestUrl).GetLeftPart(UriPartial.Authority) is { } authority
            ? new Uri(authority + "/")
            : new Uri("https://patch.example/");
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("ALLEVAN-WOW-Launcher", "2.0"));
    }

    public string ValidateClient()
    {
        if (string.IsNullOrWhiteSpace(_root) || !Directory.Exists(_root))
        {
            throw new DirectoryNotFoundException("Selecciona la carpeta del cliente.");
        }

        // Candidates are checked in the profile's Executables order, so for non-Cataclysm products
        // the earliest existing file wins.
        var executables = _profile.Executables
            .Select(name => Path.Combine(_root, name))
            .Where(File.Exists)
            .ToList();
        if (executables.Count == 0)
        {
            throw new FileNotFoundException("No se encuentra el ejecutable de " + _profile.DisplayName + ".");
        }

        if (_profile.Product != GameProduct.Cataclysm)
        {
            return executables[0];
        }

        // For Cataclysm only an exact 4.3.4.15595 file version is accepted; otherwise the error
        // lists every found executable with its version, or a placeholder when none is embedded.
        var compatible = executables.FirstOrDefault(IsRequiredCataclysmBuild);
        if (compatible is not null)
        {
            return compatible;
        }

        var detected = string.Join(", ", executables.Select(path =>
        {
            var version = FileVersionInfo.GetVersionInfo(path);
            return Path.GetFileName(path) + ": " + (version.FileVersion ?? "desconocida");
        }));
        throw new InvalidDataException("Se requiere Cataclysm 4.3.4.15595. Detectado: " + detected);
    }

    public async Task<UpdateManifest> GetManifestAsync(CancellationToken token)
    {
        // The Unix-seconds query parameter makes each request URL distinct, so a cache along the
        // way does not return an older manifest.
        var manifestUri = new Uri($"{_profile.ManifestUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
        // Entry Urls resolve from the root path of the manifest's host, so a relative Url such as
        // files/x becomes host/files/x rather than being relative to the manifest's folder; an
        // absolute Url replaces the base entirely.
        _downloadRoot = new Uri(manifestUri.GetLeftPart(UriPartial.Authority) + "/");
        // The 12-second limit covers both the request and the deserialization, and the caller's
        // token can still cancel earlier.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(12));
        await using var stream = await _http.GetStreamAsync(manifestUri, timeout.Token);
        var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, timeout.Token);
        return manifest ?? throw new InvalidDataException("El manifiesto está vacío.");
    }

    public async Task RepairAsync(UpdateManifest manifest, IProgress<PatchProgress> progress, CancellationToken token)
    {
        var required = new List<ManifestFile>();
        var checkedFiles = 0;

        foreach (var file in manifest.Files)
        {
            token.ThrowIfCancellationRequested();
            var local = SafePath(file.Path);
            // A size mismatch marks a file for download without hashing it; only files of the
            // right size pay for the full SHA-256 read.
            var exact = File.Exists(local) && new FileInfo(local).Length == file.Size;
            if (exact)
            {
                exact = await HashMatchesAsync(local, file.Sha256, token);
            }

            if (!exact)
            {
                required.Add(file);
            }

            checkedFiles++;
            progress.Report(new PatchProgress("Verificando " + file.Path, 0, 0, checkedFiles, manifest.Files.Count, 0));
        }

        // Reporting 1 of 1 bytes marks the byte progress as complete even though nothing was
        // downloaded.
        if (required.Count == 0)
        {
            if (_profile.Product == GameProduct.Cataclysm) DisableKnownBadCataclysmFiles();
            if (manifest.ClearItemCache) ClearCache();
            progress.Report(new PatchProgress("Cliente actualizado", 1, 1, manifest.Files.Count, manifest.Files.Count, 0));
            return;
        }

        // total is the byte size of every file needing download, while aggregate counts only bytes
        // received in this run, so bytes already in a resumed partial file are not added to it.
        var total = required.Sum(file => file.Size);
        long aggregate = 0;
        var completed = 0;
        var gate = new object();
        var stopwatch = Stopwatch.StartNew();
        // One timestamped backup folder per run, shared by every file replaced in it.
        var backupRoot = Path.Combine(_root, _profile.BackupFolder, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        using var semaphore = new SemaphoreSlim(3);

        await Task.WhenAll(required.Select(async file =>
        {
            // The wait sits outside the try so a cancelled wait does not release a slot it never
            // acquired.
            await semaphore.WaitAsync(token);
            try
            {
                var destination = SafePath(file.Path);
                // The .allevan.part sibling survives an interrupted run and is what a later run
                // resumes from.
                var partial = destination + ".allevan.part";
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                var resumeFrom = File.Exists(partial) ? new FileInfo(partial).Length : 0;
                using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_downloadRoot, file.Url));
                // Example: Size 1000 with a 400-byte partial sends Range bytes=400-; a partial
                // already at or past Size is deleted and the download starts over.
                if (resumeFrom > 0 && resumeFrom < file.Size)
                {
                    request.Headers.Range = new RangeHeaderValue(resumeFrom, null);
                }
                else if (resumeFrom >= file.Size)
                {
                    File.Delete(partial);
                    resumeFrom = 0;
                }

                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                // A server that ignores Range answers with the whole body rather than 206, so the
                // partial is dropped and the body written from offset zero; this runs before
                // EnsureSuccessStatusCode, so an error response to a resume also removes the
                // partial.
                if (resumeFrom > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
                {
                    File.Delete(partial);
                    resumeFrom = 0;
                }
                response.EnsureSuccessStatusCode();

                await using var input = await response.Content.ReadAsStreamAsync(token);
                // Append continues the partial file; Create truncates it for a fresh download.
                await using var output = new FileStream(partial,
                    resumeFrom > 0 ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);
                var buffer = new byte[128 * 1024];
                int read;
                while ((read = await input.ReadAsync(buffer, token)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    // The lock guards counters shared by the concurrent downloads; speed floors
                    // elapsed time at 0.2 s, e.g. 1,000,000 bytes after 0.1 s reports 5,000,000
                    // per second rather than 10,000,000.
                    lock (gate)
                    {
                        aggregate += read;
                        progress.Report(new PatchProgress("Descargando " + file.Path, aggregate, total, completed,
                            required.Count, aggregate / Math.Max(0.2, stopwatch.Elapsed.TotalSeconds)));
                    }
                }

                await output.FlushAsync(token);
                // The stream is closed here so the size check, hashing and move see the finished
                // file. The later disposal does nothing further.
                await output.DisposeAsync();
                // A mismatch throws before the destination is touched; through Task.WhenAll the
                // method faults once the other downloads have finished.
                if (new FileInfo(partial).Length != file.Size || !await HashMatchesAsync(partial, file.Sha256, token))
                {
                    throw new InvalidDataException($"Verificación fallida: {file.Path}");
                }

                if (File.Exists(destination))
                {
                    // The replaced file is kept under its path relative to the client root inside
                    // the run's backup folder.
                    var backup = Path.Combine(backupRoot, Path.GetRelativePath(_root, destination));
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    File.Copy(destination, backup, true);
                }

                File.Move(partial, destination, true);
                lock (gate) { completed++; }
            }
            finally
            {
                semaphore.Release();
            }
        }));

        if (_profile.Product == GameProduct.Cataclysm) DisableKnownBadCataclysmFiles();
        if (manifest.ClearItemCache) ClearCache();
        progress.Report(new PatchProgress("Cliente preparado para jugar", total, total, required.Count, required.Count, 0));
    }

    public void ClearCache()
    {
        var cache = Path.Combine(_root, "Cache");
        // Deletes the Cache folder with everything in it and does nothing when it is absent.
        if (Directory.Exists(cache)) Directory.Delete(cache, true);
    }

    public void ConfigureRealm()
    {
        if (_profile.Product == GameProduct.Cataclysm) DisableKnownBadCataclysmFiles();
        var data = Path.Combine(_root, "Data");
        Directory.CreateDirectory(data);
        // Locale folders are detected by name shape and esES is added even if missing; the
        // case-insensitive set keeps an existing esES from being written twice.
        var localeDirectories = Directory.EnumerateDirectories(data)
            .Where(IsLocaleDirectory)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        localeDirectories.Add(Path.Combine(data, "esES"));
        var content = "set realmlist " + _profile.RealmAddress + Environment.NewLine;
        foreach (var directory in localeDirectories)
        {
            Directory.CreateDirectory(directory);
            WriteVerifiedText(Path.Combine(directory, "realmlist.wtf"), content);
        }

        var wtf = Path.Combine(_root, "WTF");
        Directory.CreateDirectory(wtf);
        var configPath = Path.Combine(wtf, "Config.wtf");
        var lines = File.Exists(configPath)
            ? File.ReadAllLines(configPath).ToList()
            : new List<string>();
        // Old settings are removed case-insensitively, ignoring leading whitespace, before new
        // ones are appended, so repeated launches do not pile up duplicate lines.
        lines.RemoveAll(line => line.TrimStart().StartsWith("SET realmlist", StringComparison.OrdinalIgnoreCase));
        // Cataclysm also gets a forced locale, account type and realm name, with realmlist
        // appended last.
        if (_profile.Product == GameProduct.Cataclysm)
        {
            lines.RemoveAll(line => line.TrimStart().StartsWith("SET locale", StringComparison.OrdinalIgnoreCase));
            lines.RemoveAll(line => line.TrimStart().StartsWith("SET accounttype", StringComparison.OrdinalIgnoreCase));
            lines.RemoveAll(line => line.TrimStart().StartsWith("SET realmName", StringComparison.OrdinalIgnoreCase));
            lines.Add("SET locale \"esES\"");
            lines.Add("SET accounttype \"CT\"");
            lines.Add("SET realmName \"AlleVan Cataclysm\"");
        }
        lines.Add("SET realmlist \"" + _profile.RealmAddress + "\"");
        WriteVerifiedText(configPath, string.Join(Environment.NewLine, lines) + Environment.NewLine);
    }

    private void DisableKnownBadCataclysmFiles()
    {
        var bad = new[] { "Data/patch-Z.MPQ", "Data/wow-update-base-15596.MPQ", "Data/esES/wow-update-esES-15596.MPQ", "Data/ALLEVAN_CATA_PATCH.txt" };
        var disabled = Path.Combine(_root, _profile.BackupFolder, "disabled-conflicting-patches");
        foreach (var relative in bad)
        {
            var path = SafePath(relative);
            if (!File.Exists(path)) continue;
            // Each file is moved, not deleted, to a path mirroring its relative location; a
            // timestamp suffix is added when an earlier disabled copy is already there, since
            // File.Move without overwrite would throw.
            var target = Path.Combine(disabled, relative.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (File.Exists(target)) target += "." + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            File.Move(path, target);
        }
    }

    public Process Play()
    {
        // Validation and realm configuration run on every launch, so the realm settings are
        // rewritten before each start.
        var executable = ValidateClient();
        ConfigureRealm();
        var start = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = _root,
            UseShellExecute = false
        };
        // Process.Start can return null, which is turned into an exception.
        return Process.Start(start) ?? throw new InvalidOperationException("Windows no pudo iniciar World of Warcraft.");
    }

    private static bool IsRequiredCataclysmBuild(string path)
    {
        var version = FileVersionInfo.GetVersionInfo(path);
        // All four version parts must match, so a 4.3.4.15596 executable is rejected.
        return version.FileMajorPart == 4 && version.FileMinorPart == 3
               && version.FileBuildPart == 4 && version.FilePrivatePart == 15595;
    }

    private static bool IsLocaleDirectory(string path)
    {
        var name = Path.GetFileName(path);
        // Example: enUS and esES match (two letters, then two uppercase letters); Interface and
        // enus do not.
        return name.Length == 4 && char.IsLetter(name[0]) && char.IsLetter(name[1])
               && char.IsUpper(name[2]) && char.IsUpper(name[3]);
    }

    private static void WriteVerifiedText(string path, string contents)
    {
        // A read-only attribute is cleared first so the existing file can be replaced.
        if (File.Exists(path))
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) != 0)
            {
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            }
        }

        // Contents are written to a temporary sibling and moved over the target, then read back
        // and compared ordinally; a mismatch throws IOException.
        var temporary = path + ".allevan-new";
        File.WriteAllText(temporary, contents);
        File.Move(temporary, path, true);
        if (!string.Equals(File.ReadAllText(path), contents, StringComparison.Ordinal))
        {
            throw new IOException("No se pudo verificar " + path + ".");
        }
    }

    private string SafePath(string relative)
    {
        // Rooted paths are rejected outright; others are normalized so ../ segments resolve before
        // the prefix check.
        if (Path.IsPathRooted(relative)) throw new InvalidDataException("Ruta absoluta no permitida.");
        var output = Path.GetFullPath(Path.Combine(_root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator in the prefix stops a sibling such as Client2 matching a root
        // named Client; a path resolving to the root itself also fails.
        if (!output.StartsWith(_root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Ruta fuera del cliente.");
        }
        return output;
    }

    private static async Task<bool> HashMatchesAsync(string path, string expected, CancellationToken token)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, token);
        // ToHexString yields uppercase hex, so the comparison ignores the case of the manifest's
        // value.
        return Convert.ToHexString(hash).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }
}
