/*
 * Drives PatchService against a LoopbackServer and temporary client folders. The tests cover
 * reading the manifest; repair, including download, replacement with backup, resuming a partial
 * file and restarting when the server ignores ranges; refusing paths outside the client and bad
 * hashes; moving conflicting Cataclysm patches aside; checking the client folder; writing realm
 * settings; and starting the client. Serve publishes a manifest listing the given entries and
 * reads it back through the service, so repairs get manifests that have come over HTTP. A partial
 * download is the target's name with .allevan.part appended.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using AlleVan.WowLauncher.Core;
using AlleVan.WowLauncher.Patcher;

namespace AlleVan.WowLauncher.Tests;

public class PatchServiceTests
{
    /// <summary>Keeps every report in order, unlike Progress, which posts them later.</summary>
    private sealed class Reports : IProgress<PatchProgress>
    {
        public List<PatchProgress> All { get; } = [];
        /// <summary>
        /// Adds are locked in case reports arrive from more than one thread.
        /// </summary>
        public void Report(PatchProgress value) { lock (All) All.Add(value); }
    }

    /// <summary>
    /// Each call gives a new, empty temporary folder to hold a client install.
    /// </summary>
    private static string NewClient() => Directory.CreateTempSubdirectory().FullName;

    private static async Task<UpdateManifest> Serve(LoopbackServer server, PatchService service, params ManifestFile[] files)
    {
        // The entries come from server.Put, so their URLs, sizes and hashes match what is served.
        // ClearItemCache is set, and the repair test checks afterwards that Cache is gone.
        server.PutText("launcher/manifest.json", JsonSerializer.Serialize(new UpdateManifest
        {
            Version = "3.3.5-12", Message = "Parche de prueba", ClearItemCache = true, Files = [.. files]
        }));
        return await service.GetManifestAsync(CancellationToken.None);
    }

    [Fact]
    public async Task UpdateCheckReadsTheServedManifest()
    {
        using var server = new LoopbackServer();
        var service = new PatchService(server.Profile(ProductProfile.Wotlk), NewClient());

        var manifest = await Serve(server, service, server.Put("Data/patch-A.MPQ", [1, 2, 3]));

        Assert.Equal(("3.3.5-12", "Parche de prueba"), (manifest.Version, manifest.Message));
        Assert.Equal(("Data/patch-A.MPQ", 3L), (manifest.Files.Single().Path, manifest.Files.Single().Size));
    }

    [Fact]
    public async Task RepairDownloadsReplacesAndResumes()
    {
        using var server = new LoopbackServer();
        var client = NewClient();
        var service = new PatchService(server.Profile(ProductProfile.Wotlk), client);
        // Three cases: A is absent locally, B exists with other contents, and C already has its
        // first third in a .part file.
        var a = "missing file"u8.ToArray();
        var b = "new contents"u8.ToArray();
        var c = "resumed from a third of its length"u8.ToArray();
        Directory.CreateDirectory(Path.Combine(client, "Data"));
        Directory.CreateDirectory(Path.Combine(client, "Cache"));
        File.WriteAllText(Path.Combine(client, "Data", "patch-B.MPQ"), "old contents");
        // c is 34 bytes, so the part holds 11 of them and the resumed request should ask for
        // bytes=11-.
        File.WriteAllBytes(Path.Combine(client, "Data", "patch-C.MPQ.allevan.part"), c[..(c.Length / 3)]);
        var manifest = await Serve(server, service,
            server.Put("Data/patch-A.MPQ", a), server.Put("Data/patch-B.MPQ", b), server.Put("Data/patch-C.MPQ", c));
        var reports = new Reports();

        await service.RepairAsync(manifest, reports, CancellationToken.None);

        Assert.Equal(a, File.ReadAllBytes(Path.Combine(client, "Data", "patch-A.MPQ")));
        Assert.Equal(b, File.ReadAllBytes(Path.Combine(client, "Data", "patch-B.MPQ")));
        Assert.Equal(c, File.ReadAllBytes(Path.Combine(client, "Data", "patch-C.MPQ")));
        // Exactly one backup run folder is created, and it holds B's old copy under its
        // Data-relative path.
        var run = Assert.Single(Directory.GetDirectories(Path.Combine(client, "LauncherBackups")));
        Assert.Equal("old contents", File.ReadAllText(Path.Combine(run, "Data", "patch-B.MPQ")));
        Assert.Contains($"/files/Data/patch-C.MPQ bytes={c.Length / 3}-", server.Requests);
        Assert.False(Directory.Exists(Path.Combine(client, "Cache")));
        Assert.Equal("Cliente preparado para jugar", reports.All[^1].Status);

        // A second repair of the same manifest must send no request at all, since every file now
        // matches, and it ends on a different final status.
        var requests = server.Requests.Count;
        await service.RepairAsync(manifest, reports, CancellationToken.None);
        Assert.Equal(requests, server.Requests.Count);
        Assert.Equal("Cliente actualizado", reports.All[^1].Status);
    }

    [Fact]
    public async Task RepairRestartsWhenTheServerIgnoresRange()
    {
        // The server answers the resume request with the whole file and status 200.
        using var server = new LoopbackServer { IgnoreRange = true };
        var client = NewClient();
        var service = new PatchService(server.Profile(ProductProfile.Wotlk), client);
        var content = "whole file, not appended"u8.ToArray();
        Directory.CreateDirectory(Path.Combine(client, "Data"));
        File.WriteAllBytes(Path.Combine(client, "Data", "patch-D.MPQ.allevan.part"), content[..5]);

        await service.RepairAsync(await Serve(server, service, server.Put("Data/patch-D.MPQ", content)), new Reports(), CancellationToken.None);

        // The result must equal content rather than five bytes followed by the whole file, so the
        // part has to be restarted, not appended to.
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(client, "Data", "patch-D.MPQ")));
    }

    [Fact]
    public async Task RepairRefusesPathsOutsideTheClientAndBadHashes()
    {
        using var server = new LoopbackServer();
        var parent = NewClient();
        var client = Directory.CreateDirectory(Path.Combine(parent, "client")).FullName;
        var service = new PatchService(server.Profile(ProductProfile.Wotlk), client);
        var outside = server.Put("x", [1]);
        // The file is served at files/x, but the entry's Path climbs one level above the client
        // folder.
        outside.Path = "../x";

        await Assert.ThrowsAsync<InvalidDataException>(() => service.RepairAsync(new UpdateManifest { Files = [outside] }, new Reports(), CancellationToken.None));
        // Nothing may be written in the parent folder before the exception.
        Assert.False(File.Exists(Path.Combine(parent, "x")));

        var corrupt = server.Put("Data/patch-E.MPQ", [1, 2, 3]);
        corrupt.Sha256 = new string('0', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => service.RepairAsync(new UpdateManifest { Files = [corrupt] }, new Reports(), CancellationToken.None));
        // A hash mismatch keeps the .part file and never creates the target.
        Assert.True(File.Exists(Path.Combine(client, "Data", "patch-E.MPQ.allevan.part")));
        Assert.False(File.Exists(Path.Combine(client, "Data", "patch-E.MPQ")));
    }

    [Fact]
    public async Task CataclysmConflictingPatchesAreMovedAside()
    {
        var client = NewClient();
        Directory.CreateDirectory(Path.Combine(client, "Data"));
        File.WriteAllText(Path.Combine(client, "Data", "patch-Z.MPQ"), "conflict");

        // An empty manifest means no downloads, so the unmodified Cataclysm profile serves.
        // patch-Z.MPQ must still be moved into CataLauncherBackups, keeping its Data-relative
        // path.
        await new PatchService(ProductProfile.Cataclysm, client).RepairAsync(new UpdateManifest(), new Reports(), CancellationToken.None);

        Assert.False(File.Exists(Path.Combine(client, "Data", "patch-Z.MPQ")));
        Assert.Equal("conflict", File.ReadAllText(Path.Combine(client, "CataLauncherBackups", "disabled-conflicting-patches", "Data", "patch-Z.MPQ")));
    }

    [Fact]
    public void ValidateClientRefusesMissingOrWrongClients()
    {
        // Each case fails with its own exception type: a folder that doesn't exist, a folder
        // without the client executable, and a Wow-64.exe that the Cataclysm profile rejects.
        Assert.Throws<DirectoryNotFoundException>(() => new PatchService(ProductProfile.Wotlk, Path.Combine(NewClient(), "none")).ValidateClient());
        var client = NewClient();
        Assert.Throws<FileNotFoundException>(() => new PatchService(ProductProfile.Wotlk, client).ValidateClient());
        File.WriteAllText(Path.Combine(client, "Wow-64.exe"), "not build 15595");
        Assert.Throws<InvalidDataException>(() => new PatchService(ProductProfile.Cataclysm, client).ValidateClient());
    }

    [Fact]
    public void ConfigureRealmWritesRealmlistAndConfig()
    {
        var client = NewClient();
        Directory.CreateDirectory(Path.Combine(client, "Data", "enUS"));
        Directory.CreateDirectory(Path.Combine(client, "WTF"));
        // Two realmlist lines that differ only in case must end up as a single line, while the
        // resolution line keeps its place.
        File.WriteAllLines(Path.Combine(client, "WTF", "Config.wtf"), ["SET gxResolution \"1920x1080\"", "SET realmlist \"old.example\"", "set realmList \"older.example\""]);

        new PatchService(ProductProfile.Cataclysm, client).ConfigureRealm();

        // realmlist.wtf must appear for enUS, whose folder exists, and for esES, whose folder was
        // never made here.
        foreach (var locale in new[] { "enUS", "esES" })
            Assert.Equal("set realmlist patch-host.example:3725" + Environment.NewLine, File.ReadAllText(Path.Combine(client, "Data", locale, "realmlist.wtf")));
        // The resolution line stays first, the old realmlist lines are gone, and locale, account
        // type, realm name and realmlist follow in that order.
        Assert.Equal(new[] { "SET gxResolution \"1920x1080\"", "SET locale \"esES\"", "SET accounttype \"CT\"", "SET realmName \"AlleVan Cataclysm\"", "SET realmlist \"patch-host.example:3725\"" },
            File.ReadAllLines(Path.Combine(client, "WTF", "Config.wtf")));
    }

    // The client here is a shell script with its run bit, which only Unix can start.
    [Fact, UnsupportedOSPlatform("windows")]
    public void PlayStartsTheClientInItsFolder()
    {
        var client = NewClient();
        var executable = Path.Combine(client, "Wow.exe");
        // The script writes its working directory into started.txt, a relative path, so both the
        // file's content and its location show where Play started the client.
        File.WriteAllText(executable, "#!/bin/sh\npwd > started.txt\n");
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        using var process = new PatchService(ProductProfile.Wotlk, client).Play();
        // Waits so that started.txt is fully written before it is read.
        process.WaitForExit();

        Assert.Equal(client, File.ReadAllText(Path.Combine(client, "started.txt")).Trim());
        // Play also leaves an esES realmlist.wtf in the client folder.
        Assert.True(File.Exists(Path.Combine(client, "Data", "esES", "realmlist.wtf")));
    }
}
