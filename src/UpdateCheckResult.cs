namespace DraneDor.Core;

/// <summary>
/// The outcome of a check or an update. DownloadSize is the compressed bytes an update would fetch.
/// </summary>
public sealed record UpdateCheckResult(bool Installed, bool UpdateNeeded, long DownloadSize, string Version, int FileCount);
