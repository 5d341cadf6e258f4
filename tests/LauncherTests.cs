/*
 * Tests the launcher's settings storage, its news fallback and its self-update service, with the
 * update checks and downloads run against a LoopbackServer. Settings are saved and reloaded per
 * game edition. The update check reads the per-edition launcher manifest first, and uses the
 * launcher entry nested in the full client manifest when that endpoint answers 404 or stays
 * silent. A downloaded launcher must match the release's size and SHA-256, and replacement mode
 * starts only from well-formed arguments.
 */
using AlleVan.WowLauncher.Core;

namespace AlleVan.WowLauncher.Tests;

public class LauncherTests
{
    [Fact]
    public void SettingsAreSavedAndLoadedPerEdition()
    {
        // On Linux LocalApplicationData follows XDG_DATA_HOME.
        var data = Directory.CreateTempSubdirectory().FullName;
        // Set before the first Load so that the settings folder resolves inside the temporary
        // directory; the variable stays set for the rest of the test process.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);

        var wotlk = LauncherSettings.Load(GameProduct.Wotlk);
        wotlk.WotlkPath = "/games/wotlk";
        wotlk.Username = "arthas";
        wotlk.Volume = 60;
        wotlk.Save();
        // Loading the other edition after a save shows that the editions keep separate files,
        // because its username is still empty.
        var cataclysm = LauncherSettings.Load(GameProduct.Cataclysm);
        Assert.Equal("", cataclysm.Username);
        cataclysm.CataclysmPath = "/games/cata";
        cataclysm.Save();

        var loaded = LauncherSettings.Load(GameProduct.Wotlk);
        // The Wotlk file's CataclysmPath stays empty even though the Cataclysm settings saved one,
        // so each edition file holds only what was saved through it.
        Assert.Equal(("/games/wotlk", "arthas", 60, ""), (loaded.WotlkPath, loaded.Username, loaded.Volume, loaded.CataclysmPath));
        Assert.Equal("/games/cata", LauncherSettings.Load(GameProduct.Cataclysm).CataclysmPath);
        // The file name carries the edition and sits under ALLEVAN/WowLauncher in the data folder.
        Assert.True(File.Exists(Path.Combine(data, "ALLEVAN", "WowLauncher", "settings-wotlk.json")));
    }

    [Fact]
    public async Task NewsFallsBackToTheBuiltInItems()
    {
        // No server is set up here, and the call is expected to give back three built-in items,
        // the first with a fixed title.
        var news = await NewsService.GetAsync(CancellationToken.None);
        Assert.Equal(3, news.Count);
        Assert.Equal("ALLEVAN LEGEND LEGACY", news[0].Title);
    }

    [Fact]
    public async Task LauncherUpdateIsRequiredOnlyAboveTheRunningVersion()
    {
        using var server = new LoopbackServer();
        var updates = new LauncherUpdateService(server.Profile(ProductProfile.Wotlk));

        server.PutText("launcher-v2/wotlk.json", """{"version":"999.0.0.0","url":"dl/x.exe","size":3,"sha256":"aa"}""");
        Assert.Equal("dl/x.exe", (await updates.GetRequiredUpdateAsync(CancellationToken.None))?.Url);
        server.PutText("launcher-v2/wotlk.json", """{"version":"0.0.0.1","url":"dl/x.exe"}""");
        Assert.Null(await updates.GetRequiredUpdateAsync(CancellationToken.None));
    }

    [Fact]
    public async Task LauncherUpdateFallsBackToTheFullManifest()
    {
        // Only launcher/manifest.json is served, so the per-edition endpoint answers 404 and the
        // check has to read the manifest's nested launcher entry.
        using var server = new LoopbackServer();
        // The manifest's own version is the client data's, dotted or not, and never a launcher release.
        foreach (var version in new[] { "7", "999.5" })
        {
            // With three dollar signs only triple braces interpolate, so the JSON's single braces
            // stay literal.
            server.PutText("launcher/manifest.json", $$$"""{"version":"{{{version}}}","files":[],"launcher":{"version":"999.1","url":"dl/nested.exe"}}""");

            var release = await new LauncherUpdateService(server.Profile(ProductProfile.Wotlk)).GetRequiredUpdateAsync(CancellationToken.None);

            Assert.Equal("dl/nested.exe", release?.Url);
        }
    }

    [Fact]
    public async Task LauncherUpdateTriesTheFullManifestWhenTheFirstEndpointTimesOut()
    {
        using var server = new LoopbackServer();
        server.PutText("launcher/manifest.json", """{"files":[],"launcher":{"version":"999.1","url":"dl/nested.exe"}}""");
        // Takes connections and never answers, so the 12-second limit of the check runs out.
        var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            // Profile sets both URLs, and the with-expression then points only the per-edition URL
            // at the silent listener, so the full manifest is still served.
            var profile = server.Profile(ProductProfile.Wotlk) with { LauncherManifestUrl = $"http://{silent.LocalEndpoint}/wotlk.json" };
            var release = await new LauncherUpdateService(profile).GetRequiredUpdateAsync(CancellationToken.None);

            Assert.Equal("dl/nested.exe", release?.Url);
        }
        finally { silent.Stop(); }
    }

    [Fact]
    public async Task LauncherDownloadIsVerifiedOrDeleted()
    {
        using var server = new LoopbackServer();
        var updates = new LauncherUpdateService(server.Profile(ProductProfile.Wotlk));
        var content = "new launcher"u8.ToArray();
        var served = server.Put("x.exe", content);
        LauncherRelease Release(long size, string sha256) => new() { Version = "9.0", Url = served.Url, Size = size, Sha256 = sha256 };
        // The download is expected beside the test host's own executable, with .update.exe
        // appended; the finally block removes it.
        var pending = Environment.ProcessPath + ".update.exe";
        try
        {
            Assert.Equal(pending, await updates.DownloadAsync(Release(served.Size, served.Sha256), new Progress<PatchProgress>(), CancellationToken.None));
            Assert.Equal(content, File.ReadAllBytes(pending));

            // One release claims a byte too many and the other a hash that differs from the served
            // file's. Each must throw InvalidDataException and leave nothing at the pending path,
            // not even the earlier good copy.
            foreach (var wrong in new[] { Release(served.Size + 1, served.Sha256), Release(served.Size, new string('0', 64)) })
            {
                await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(wrong, new Progress<PatchProgress>(), CancellationToken.None));
                Assert.False(File.Exists(pending));
            }
        }
        finally { File.Delete(pending); }
    }

    [Fact]
    public void OrdinaryStartIsNotAReplacement()
    {
        Assert.False(LauncherUpdateService.TryRunReplacement([]));
        // The flag and a path with a process id that doesn't parse must not count as a replacement
        // either.
        Assert.False(LauncherUpdateService.TryRunReplacement(["--replace-launcher", "/tmp/launcher.exe", "not-a-pid"]));
    }
}
