namespace DraneDor.Core;

/// <summary>
/// The patch server's manifest. The same shape is written to the install as its receipt.
/// </summary>
public sealed class ClientManifest
{
    public string Version { get; set; } = "";

    public List<ManifestFile> Files { get; set; } = [];
}
