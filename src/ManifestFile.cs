namespace DraneDor.Core;

/// <summary>
/// One file of a manifest and its Brotli payload.
/// </summary>
public sealed class ManifestFile
{
    /// <summary>
    /// The '/'-separated path relative to the install folder.
    /// </summary>
    public string Path { get; set; } = "";

    public long Size { get; set; }

    public long CompressedSize { get; set; }

    /// <summary>
    /// SHA-256 of the unpacked file, in hex.
    /// </summary>
    public string Sha256 { get; set; } = "";

    /// <summary>
    /// SHA-256 of the Brotli payload, in hex.
    /// </summary>
    public string CompressedSha256 { get; set; } = "";

    /// <summary>
    /// The payload URL, relative to the manifest URL.
    /// </summary>
    public string Url { get; set; } = "";
}
