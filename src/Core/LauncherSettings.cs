/*
 * Holds the launcher's user preferences and stores them as indented JSON, one file per game
 * product. Load sets the product key that Save later reuses, so both read and write the same
 * product's file. Reads prefer the per-user local application data folder and fall back to a
 * LauncherData folder beside the executable.
 */
using System.IO;
using System.Text.Json;

namespace AlleVan.WowLauncher.Core;

public sealed class LauncherSettings
{
    public string WotlkPath { get; set; } = "";
    public string CataclysmPath { get; set; } = "";
    public GameProduct Product { get; set; } = GameProduct.Wotlk;
    public string Username { get; set; } = "";
    public bool RememberUsername { get; set; } = true;
    public bool MusicEnabled { get; set; } = true;
    public int Volume { get; set; } = 28;
    public bool CloseOnPlay { get; set; } = true;
    public string Language { get; set; } = "esES";
    /// <summary>
    /// Any product other than Wotlk maps to the Cataclysm path.
    /// </summary>
    public string GetPath(GameProduct product)
        => product == GameProduct.Wotlk ? WotlkPath : CataclysmPath;

    public void SetPath(GameProduct product, string value)
    {
        if (product == GameProduct.Wotlk) WotlkPath = value;
        else CataclysmPath = value;
    }

    /// <summary>
    /// Static, so every instance shares it, and only Load sets it; a Save before any Load writes to
    /// settings-shared.json.
    /// </summary>
    private static string ProductKey { get; set; } = "shared";
    private static string PrimaryFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ALLEVAN", "WowLauncher", $"settings-{ProductKey}.json");
    private static string FallbackFilePath => Path.Combine(AppContext.BaseDirectory, "LauncherData", $"settings-{ProductKey}.json");

    public static LauncherSettings Load(GameProduct product)
    {
        ProductKey = product == GameProduct.Wotlk ? "wotlk" : "cataclysm";
        try
        {
            // The local application data copy wins when both files exist. A missing, unreadable or
            // malformed file yields default settings instead of an exception.
            var file = new[] { PrimaryFilePath, FallbackFilePath }.FirstOrDefault(File.Exists);
            return file is not null
                ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(file)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    public void Save()
    {
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        // Only access and I/O failures switch to the folder beside the executable. A failure
        // there, or any other exception, reaches the caller.
        try { Write(PrimaryFilePath, json); }
        catch (UnauthorizedAccessException) { Write(FallbackFilePath, json); }
        catch (IOException) { Write(FallbackFilePath, json); }
    }

    private static void Write(string path, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
    }
}
