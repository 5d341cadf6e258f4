/*
 * Appends a timestamped entry, the operation name, the full exception text and a blank line, to a
 * log file under the user's local application data folder, creating the folder first.
 */
using System.Text;

namespace AlleVan.WowLauncher.Core;

/// <summary>
/// Append-only diagnostic log.
/// </summary>
public static class LauncherLog
{
    private static readonly object Gate = new();

    public static void Write(string operation, Exception exception)
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ALLEVAN", "WowLauncher");
            Directory.CreateDirectory(directory);
            var file = Path.Combine(directory, "cataclysm-launcher.log");
            var entry = new StringBuilder()
                .AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {operation}")
                .AppendLine(exception.ToString())
                .AppendLine();
            // The lock keeps appends from concurrent callers in this process from interleaving.
            lock (Gate)
            {
                File.AppendAllText(file, entry.ToString());
            }
        }
        catch
        {
            // Logging must never obscure the original issue.
        }
    }
}
