/*
 * Snapshot of a download's status, byte and file counts, and speed.
 */
namespace AlleVan.WowLauncher.Core;

public readonly record struct PatchProgress(
    string Status, long Downloaded, long Total, int CompletedFiles, int TotalFiles, double BytesPerSecond);
