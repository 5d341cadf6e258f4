/*
 * Fetches the launcher news list as JSON with a five-second timeout. It falls back to three
 * built-in entries when the request fails, is cancelled or returns null.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace AlleVan.WowLauncher.Core;

public sealed class NewsItem
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Date { get; set; } = "";
    public string Icon { get; set; } = "◆";
}

public static class NewsService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static IReadOnlyList<NewsItem> Defaults { get; } =
    [
        new() { Icon = "✦", Title = "ALLEVAN LEGEND LEGACY", Description = "Nueva progresión, Paragon y contenido custom.", Date = "15 JUN 2026" },
        new() { Icon = "⚔", Title = "TIERS PVE COMPLETOS", Description = "Equipamiento completo para cada clase y especialización.", Date = "15 JUN 2026" },
        new() { Icon = "◆", Title = "CATACLYSM DISPONIBLE", Description = "Reino 4.3.4 actualizado y preparado para jugar.", Date = "15 JUN 2026" }
    ];

    public static async Task<IReadOnlyList<NewsItem>> GetAsync(CancellationToken token)
    {
        try
        {
            var news = await Http.GetFromJsonAsync<List<NewsItem>>(
                "https://patch-host.example/launcher/news.json", token);
            // A JSON null body returns the defaults, but an empty array is returned as it is,
            // which gives an empty news list.
            return news ?? Defaults;
        }
        catch { return Defaults; }
    }
}
