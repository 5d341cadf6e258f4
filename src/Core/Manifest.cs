/*
 * Defines the JSON shapes of the update manifest: a data version and a message, a flag for
 * clearing the item cache, an optional launcher release, and a file list in which each entry has a
 * path, URL, size and SHA-256 digest.
 */
using System.Text.Json.Serialization;

namespace AlleVan.WowLauncher.Core;

public sealed class UpdateManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "0";
    [JsonPropertyName("message")] public string Message { get; set; } = "Cliente ALLEVAN preparado.";
    [JsonPropertyName("clearItemCache")] public bool ClearItemCache { get; set; }
    [JsonPropertyName("launcher")] public LauncherRelease? Launcher { get; set; }
    [JsonPropertyName("files")] public List<ManifestFile> Files { get; set; } = new();
}

public sealed class ManifestFile
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}

public sealed class LauncherRelease
{
    /// <summary>
    /// The default parses as a version, so a release that omits its version passes the parse check
    /// in GetRequiredUpdateAsync and is compared as version zero.
    /// </summary>
    [JsonPropertyName("version")] public string Version { get; set; } = "0.0.0.0";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}
