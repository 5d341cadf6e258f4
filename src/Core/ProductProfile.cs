/*
 * Describes each supported game as one of two fixed profiles. A profile holds the display name,
 * client version, manifest and launcher-manifest URLs, realm address, artwork, accent colours,
 * candidate executables and backup folder.
 */
namespace AlleVan.WowLauncher.Core;

public enum GameProduct { Wotlk, Cataclysm }

public sealed record ProductProfile(
    GameProduct Product,
    string DisplayName,
    string Version,
    string ManifestUrl,
    string LauncherManifestUrl,
    string RealmAddress,
    string Background,
    string Logo,
    string Accent,
    string AccentSoft,
    string[] Executables,
    string BackupFolder)
{
    public static ProductProfile Wotlk { get; } = new(
        GameProduct.Wotlk, "Wrath of the Lich King", "3.3.5a",
        "https://patch-host.example/launcher/manifest.json",
        "https://patch-host.example/launcher-v2/wotlk.json",
        "patch-host.example",
        "Assets/wotlk-background.png", "Assets/wotlk-logo.png",
        "#35B9FF", "#9ADEFF", new[] { "Wow.exe" }, "LauncherBackups");

    public static ProductProfile Cataclysm { get; } = new(
        GameProduct.Cataclysm, "Cataclysm", "4.3.4",
        "https://patch-host.example/launcher-cata/manifest.json",
        "https://patch-host.example/launcher-v2/cataclysm.json",
        "patch-host.example:3725",
        "Assets/cata-background.png", "Assets/cata-logo.png",
        "#FF6A24", "#FFB05E", new[] { "Wow-64.exe", "Wow.exe" }, "CataLauncherBackups");

    /// <summary>
    /// Any value other than Wotlk maps to the Cataclysm profile, the same rule that
    /// LauncherSettings.GetPath follows.
    /// </summary>
    public static ProductProfile From(GameProduct product)
        => product == GameProduct.Wotlk ? Wotlk : Cataclysm;
}
