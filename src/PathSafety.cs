namespace DraneDor.Core;

/// <summary>
/// Checks for server ids and manifest paths, so that nothing is read or written outside the
/// install root and no symbolic link or junction is followed.
/// </summary>
public static class PathSafety
{
    /// <summary>
    /// An id is one file-name segment. A leading dot is refused, which also keeps an id off the
    /// root's own folders (.locks, .transactions, .removed-*).
    /// </summary>
    public static void ValidateServerId(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || id.StartsWith('.') || id.IndexOfAny([.. Path.GetInvalidFileNameChars(), '\\', ':']) >= 0)
            throw new InvalidDataException("The server id is not a safe folder name.");
    }

    /// <summary>
    /// A relative path uses '/' between segments and has no root, drive, backslash, or empty,
    /// "." or ".." segment.
    /// </summary>
    public static void ValidateRelativePath(string path)
    {
        if (string.IsNullOrEmpty(path) || path.IndexOfAny(['\\', ':', '\0']) >= 0 || path.Split('/').Any(part => part is "" or "." or ".."))
            throw new InvalidDataException($"Unsafe path in the patch manifest: {path}");
    }

    public static string Resolve(string root, string relativePath)
    {
        ValidateRelativePath(relativePath);
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var path = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
        if (!path.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException($"The path leaves the install folder: {relativePath}");
        return path;
    }

    /// <summary>
    /// Throws when the path, or any folder above it, is a symbolic link or junction. Parts of the
    /// path that do not exist yet are skipped.
    /// </summary>
    public static void EnsureNoReparsePoints(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if (new FileInfo(current).LinkTarget is not null)
                throw new IOException($"Refusing to follow a link or junction: {current}");
    }
}
