namespace DraneDor.Core;

/// <summary>
/// One configured server as a launcher reads it from its server file.
/// </summary>
public sealed class ServerConfig
{
    public string Id { get; set; } = "";

    /// <summary>
    /// The patch manifest URL. Blank for a demo server.
    /// </summary>
    public string? ManifestUrl { get; set; }

    /// <summary>
    /// The game executable, a '/'-separated path relative to the install folder, ending in .exe.
    /// </summary>
    public string Executable { get; set; } = "";

    public List<string> Arguments { get; set; } = [];

    public bool IsInDevelopment { get; set; }
}
