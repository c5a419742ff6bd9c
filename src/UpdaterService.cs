/*
 * Keeps a per-server game client install in step with a remote JSON manifest. The manifest is
 * fetched over HTTPS and validated, and local files are hashed to find the ones that differ. Each
 * changed file is then downloaded as a Brotli payload checked against its compressed SHA-256,
 * unpacked into a staging folder checked against its unpacked SHA-256, and moved into place by a
 * commit that keeps backups and can roll back. A copy of the manifest, the receipt, is written
 * last and is what version checks and launch compare against. Each public operation except the
 * path queries first takes an in-process semaphore keyed by install path and then an exclusive
 * lock file, so operations on one server run one at a time.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Compression;
using System.Linq;

namespace DraneDor.Core;

public sealed class UpdaterService : IDisposable
{
    /// <summary>
    /// Static, so all instances in the process share it. It is keyed case-insensitively by full
    /// install path, each semaphore has a count of one, and entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Redirects are off, so every request goes to the exact URI that passed ValidateUri. The
    /// timeout is infinite because each request links its own deadline instead: 60 seconds for the
    /// manifest and 30 minutes per file.
    /// </summary>
    private readonly HttpClient _http;
    private readonly bool _allowLoopbackHttp;
    private readonly string _root;
    /// <summary>
    /// 32 MiB, or 33,554,432 bytes. This caps both the downloaded manifest and the receipt read
    /// back from disk.
    /// </summary>
    private const int MaxManifestBytes = 32 * 1024 * 1024;

    public UpdaterService(bool allowLoopbackHttp = false, string? installRoot = null)
    {
        _allowLoopbackHttp = allowLoopbackHttp;
        // GetFullPath makes the root absolute, so every Gates key and every combined path built
        // from it is absolute too.
        _root = Path.GetFullPath(installRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDor", "games"));
        // Automatic decompression is off, so the Content-Length header and the bytes read are the
        // raw payload, which DownloadAsync compares with CompressedSize.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DraneDorLauncher/1.0");
    }

    /// <summary>
    /// The server id goes through PathSafety.ValidateServerId before it becomes a folder name under
    /// the root, and the resulting path goes through EnsureNoReparsePoints before it is returned.
    /// </summary>
    public string GetInstallPath(ServerConfig server)
    {
        PathSafety.ValidateServerId(server.Id);
        var path = Path.Combine(_root, server.Id);
        PathSafety.EnsureNoReparsePoints(path);
        return path;
    }

    /// <summary>
    /// Takes no gate or lock. It returns null when the executable, the receipt or a receipt within
    /// the size cap is missing. A receipt that is not JSON, or that lacks "version", throws instead
    /// of returning null.
    /// </summary>
    public string? GetInstalledVersion(ServerConfig server)
    {
        var path = GetInstallPath(server);
        if (!File.Exists(PathSafety.Resolve(path, server.Executable))) return null;
        var state = Path.Combine(path, ".dragon-state.json");
        PathSafety.EnsureNoReparsePoints(state);
        if (!File.Exists(state) || new FileInfo(state).Length > MaxManifestBytes) return null;
        using var document = JsonDocument.Parse(File.ReadAllText(state));
        return document.RootElement.GetProperty("version").GetString();
    }

    public async Task UninstallAsync(ServerConfig server)
    {
        EnsureAvailable(server);
        var install = GetInstallPath(server);
        var gate = Gates.GetOrAdd(install, _ => new SemaphoreSlim(1));
        await gate.WaitAsync();
        try
        {
            using var lease = AcquireFileLease(server);
            // The gate and the lease are taken before checking whether the folder exists, so an
            // update cannot create the folder partway through.
            if (!Directory.Exists(install)) return;
            ValidateUninstallTree(install);
            // Opening every file with FileShare.None and closing it at once throws IOException if
            // any file is held open elsewhere, for example by a running client, before anything
            // has been moved.
            foreach (var path in Directory.EnumerateFiles(install, "*", SearchOption.AllDirectories))
                using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None)) { }
            // The install folder is first renamed to a unique sibling under the root, so the
            // install path vanishes in one move. The tree is checked again under its new name just
            // before the recursive delete.
            var removed = Path.Combine(_root, ".removed-" + server.Id + "-" + Guid.NewGuid().ToString("N"));
            PathSafety.EnsureNoReparsePoints(removed);
            Directory.Move(install, removed);
            ValidateUninstallTree(removed);
            Directory.Delete(removed, recursive: true);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Walks the tree depth-first and passes every entry at every level to EnsureNoReparsePoints,
    /// descending only into entries that are directories.
    /// </summary>
    private static void ValidateUninstallTree(string directory)
    {
        PathSafety.EnsureNoReparsePoints(directory);
        foreach (var path in Directory.EnumerateFileSystemEntries(directory))
        {
            PathSafety.EnsureNoReparsePoints(path);
            if (Directory.Exists(path)) ValidateUninstallTree(path);
        }
    }

    /// <summary>
    /// A quick check that hashes no game files. It reports that an update is needed when the
    /// executable is missing or the receipt differs from the fresh manifest, and it reports zero
    /// download bytes.
    /// </summary>
    public async Task<UpdateCheckResult> CheckVersionAsync(ServerConfig server, CancellationToken cancellationToken = default)
    {
        EnsureAvailable(server);
        var gate = Gates.GetOrAdd(GetInstallPath(server), _ => new SemaphoreSlim(1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            using var lease = AcquireFileLease(server);
            var (manifest, _) = await FetchManifestAsync(server, cancellationToken);
            var installed = File.Exists(PathSafety.Resolve(GetInstallPath(server), server.Executable));
            return new UpdateCheckResult(installed, !installed || !ReceiptMatches(server, manifest), 0, manifest.Version, manifest.Files.Count);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// A full check that hashes every file. The byte figure is the sum of the compressed sizes of
    /// the changed files; for example, two changed files of 10 MB and 5 MB compressed give 15 MB.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(ServerConfig server, IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        EnsureAvailable(server);
        var gate = Gates.GetOrAdd(GetInstallPath(server), _ => new SemaphoreSlim(1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            using var lease = AcquireFileLease(server);
            var (manifest, _) = await FetchManifestAsync(server, cancellationToken);
            var changed = await FindChangedAsync(server, manifest, progress, cancellationToken);
            return Result(server, manifest, changed);
        }
        finally { gate.Release(); }
    }

    public async Task<UpdateCheckResult> UpdateAsync(ServerConfig server, IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        EnsureAvailable(server);
        var install = GetInstallPath(server);
        var gate = Gates.GetOrAdd(install, _ => new SemaphoreSlim(1));
        await gate.WaitAsync(cancellationToken);
        // Declared outside the try so the finally block can remove the transaction folder however
        // the method exits.
        string? transaction = null;
        try
        {
            using var lease = AcquireFileLease(server);
            var (manifest, manifestUri) = await FetchManifestAsync(server, cancellationToken);
            var changed = await FindChangedAsync(server, manifest, progress, cancellationToken);
            long total = changed.Sum(f => f.CompressedSize), downloaded = 0;
            // Each update gets its own uniquely named folder under the root's .transactions
            // folder, holding the compressed payloads plus the stage and backup trees.
            transaction = Path.Combine(_root, ".transactions", server.Id + "-" + Guid.NewGuid().ToString("N"));
            PathSafety.EnsureNoReparsePoints(transaction);
            Directory.CreateDirectory(transaction);
            var stage = Path.Combine(transaction, "stage");
            var backup = Path.Combine(transaction, "backup");
            foreach (var file in changed)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var destination = PathSafety.Resolve(stage, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // Each payload is deleted once it is unpacked, so the stage tree ends up holding
                // only verified, unpacked files.
                var compressed = Path.Combine(transaction, "payload-" + Guid.NewGuid().ToString("N") + ".br");
                // The progress fraction is (finished bytes + bytes of the current file) / total.
                // For example, with a total of 300, one 100-byte file done and 50 bytes of the
                // next read, it reports 150/300 = 0.5. Validation requires CompressedSize > 0, so
                // total is 0 only when nothing changed, and then 1 is reported.
                await DownloadAsync(new Uri(manifestUri, file.Url), compressed, file,
                    bytes => progress?.Report(new UpdateProgress("Downloading", total == 0 ? 1 : (double)(downloaded + bytes) / total, downloaded + bytes, total, file.Path)), cancellationToken);
                await DecompressAsync(compressed, destination, file, cancellationToken);
                File.Delete(compressed);
                // The checked addition throws OverflowException instead of wrapping to a negative
                // byte count.
                downloaded = checked(downloaded + file.CompressedSize);
            }
            // Commit takes no token, so this is the last point where cancellation stops the update
            // before any install file moves.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new UpdateProgress("Installing", 1, total, total, "Finalizing verified files"));
            Commit(install, stage, backup, manifest, changed);
            progress?.Report(new UpdateProgress("Ready to play", 1, total, total, ""));
            return new UpdateCheckResult(true, false, 0, manifest.Version, manifest.Files.Count);
        }
        catch (AggregateException) { transaction = null; throw; }
        finally
        {
            // The transaction folder is deleted on success, failure and cancellation. An
            // AggregateException, which Commit throws when its rollback also failed, clears
            // transaction first, so the folder and its backup copies stay on disk. Errors during
            // deletion are swallowed so that the gate is still released and the original exception
            // is not replaced.
            if (transaction is not null)
            {
                try { PathSafety.EnsureNoReparsePoints(transaction); Directory.Delete(transaction, recursive: true); }
                catch { }
            }
            gate.Release();
        }
    }

    public Process Launch(ServerConfig server)
    {
        EnsureAvailable(server);
        if (string.IsNullOrWhiteSpace(server.ManifestUrl)) throw new InvalidOperationException("The demo does not launch a game client.");
        var install = GetInstallPath(server);
        var gate = Gates.GetOrAdd(install, _ => new SemaphoreSlim(1));
        // Wait(0) does not block. If any gated operation on this install is running, the launch
        // fails at once instead of queueing.
        if (!gate.Wait(0)) throw new InvalidOperationException("An update is still in progress.");
        try
        {
        using var lease = AcquireFileLease(server);
        var state = Path.Combine(install, ".dragon-state.json");
        PathSafety.EnsureNoReparsePoints(state);
        if (!File.Exists(state)) throw new InvalidOperationException("Install or verify the client first.");
        // The receipt on disk goes through the same ValidateManifest rules as a fresh manifest.
        // Those rules make paths unique case-insensitively and require the executable to be
        // listed, so Single finds exactly one entry.
        var manifest = JsonSerializer.Deserialize<ClientManifest>(File.ReadAllText(state), ConfigLoader.JsonOptions) ?? throw new InvalidDataException("Missing installation metadata.");
        ValidateManifest(manifest, server);
        var expected = manifest.Files.Single(f => f.Path.Equals(server.Executable, StringComparison.OrdinalIgnoreCase));
        var path = PathSafety.Resolve(install, server.Executable);
        // The executable's length and SHA-256 must still match the receipt. The file is closed
        // again before Process.Start.
        using (var file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            if (file.Length != expected.Size || !Convert.ToHexString(SHA256.HashData(file)).Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The game executable has changed. Run file verification.");
        // With UseShellExecute off, the file itself is started, in its own folder. Adding each
        // argument through ArgumentList quotes each one separately.
        var info = new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path)!, UseShellExecute = false };
        foreach (var argument in server.Arguments) info.ArgumentList.Add(argument);
        // The lease and the gate are released as soon as the process starts; they are not held for
        // the client's lifetime.
        return Process.Start(info)!;
        }
        finally { gate.Release(); }
    }

    private async Task<(ClientManifest Manifest, Uri Uri)> FetchManifestAsync(ServerConfig server, CancellationToken token)
    {
        // Any value that is not an absolute URI, including an empty one, counts as not configured.
        if (!Uri.TryCreate(server.ManifestUrl, UriKind.Absolute, out var uri)) throw new InvalidOperationException("No patch URL is configured for this server yet.");
        ValidateUri(uri);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        // A declared Content-Length over the cap is rejected before reading. The loop below
        // enforces the same cap when no length header is sent.
        if (response.Content.Headers.ContentLength > MaxManifestBytes) throw new InvalidDataException("The patch manifest is too large.");
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var memory = new MemoryStream();
        var buffer = new byte[81920]; int read;
        while ((read = await stream.ReadAsync(buffer, timeout.Token)) > 0)
        {
            if (memory.Length + read > MaxManifestBytes) throw new InvalidDataException("The patch manifest is too large.");
            memory.Write(buffer, 0, read);
        }
        var manifest = JsonSerializer.Deserialize<ClientManifest>(memory.ToArray(), ConfigLoader.JsonOptions) ?? throw new InvalidDataException("The patch manifest could not be read.");
        ValidateManifest(manifest, server);
        // Each file URL is resolved against the manifest URI and must pass ValidateUri too. The
        // manifest URI is returned so that UpdateAsync resolves download URLs the same way.
        foreach (var file in manifest.Files) ValidateUri(new Uri(uri, file.Url));
        return (manifest, uri);
    }

    private static void ValidateManifest(ClientManifest manifest, ServerConfig server)
    {
        // Rules: a version that is not blank and at most 120 characters, and between 1 and 100,000
        // entries. Each entry needs a valid relative path that is unique case-insensitively, a
        // Size from 0 to 256 GiB, a positive CompressedSize and two 64-digit hex hashes. Its Url
        // must be relative, with no leading slash, backslash or fragment. The checked sum throws
        // if the compressed sizes overflow a long.
        if (string.IsNullOrWhiteSpace(manifest.Version) || manifest.Version.Length > 120 || manifest.Files is null || manifest.Files.Count is < 1 or > 100_000) throw new InvalidDataException("Invalid patch manifest.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long compressed = 0;
        foreach (var file in manifest.Files)
        {
            if (file is null) throw new InvalidDataException("Missing file entry in the patch manifest.");
            PathSafety.ValidateRelativePath(file.Path);
            if (!paths.Add(file.Path) || file.Size < 0 || file.CompressedSize <= 0 || file.Size > 256L * 1024 * 1024 * 1024 || !ValidHash(file.Sha256) || !ValidHash(file.CompressedSha256) || string.IsNullOrWhiteSpace(file.Url) || Uri.TryCreate(file.Url, UriKind.Absolute, out _) || file.Url.StartsWith('/') || file.Url.Contains('\\') || file.Url.Contains('#')) throw new InvalidDataException("Invalid file entry in the patch manifest.");
            compressed = checked(compressed + file.CompressedSize);
        }
        // No path may also be a folder prefix of another path. For example, "data" and
        // "data/a.pak" conflict, since "data" would have to be both a file and a folder. Paths are
        // split on '/' only.
        foreach (var path in paths)
        {
            var parts = path.Split('/');
            for (int i = 1; i < parts.Length; i++)
                if (paths.Contains(string.Join('/', parts.Take(i)))) throw new InvalidDataException("Conflicting file paths.");
        }
        PathSafety.ValidateRelativePath(server.Executable);
        // The executable must end in .exe and be listed in the manifest; the set's comparer makes
        // the lookup case-insensitive.
        if (!server.Executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !paths.Contains(server.Executable)) throw new InvalidDataException("The game executable is missing from the patch manifest.");
    }

    /// <summary>
    /// 64 hex digits is a 32-byte SHA-256 in hex; either letter case is accepted.
    /// </summary>
    private static bool ValidHash(string hash) => hash is not null && hash.Length == 64 && hash.All(Uri.IsHexDigit);

    private static void EnsureAvailable(ServerConfig server)
    {
        if (server.IsInDevelopment) throw new InvalidOperationException("This server is still in development.");
    }

    /// <summary>
    /// Opens a per-server lock file with FileShare.None. Any second opener, in another process or
    /// in this one, gets an IOException that is rethrown with a readable message. The caller's
    /// using holds the lock for the whole operation, and the file itself is never deleted.
    /// </summary>
    private FileStream AcquireFileLease(ServerConfig server)
    {
        PathSafety.ValidateServerId(server.Id);
        var directory = Path.Combine(_root, ".locks");
        PathSafety.EnsureNoReparsePoints(directory);
        Directory.CreateDirectory(directory);
        var leasePath = Path.Combine(directory, server.Id + ".lock");
        PathSafety.EnsureNoReparsePoints(leasePath);
        try
        {
            return new FileStream(leasePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex)
        {
            throw new IOException("Another launcher is already using this server. Wait for it to finish.", ex);
        }
    }

    private void ValidateUri(Uri uri)
    {
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment) ||
            (uri.Scheme != Uri.UriSchemeHttps && (!_allowLoopbackHttp || uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
            throw new InvalidDataException("The patch server must use an HTTPS URL.");
    }

    /// <summary>
    /// A file that is missing or has the wrong length is marked changed without being hashed;
    /// otherwise its SHA-256 is compared. Progress is reported before each file as i/count, so the
    /// third file of four reports 0.5. Validation guarantees at least one file, so there is no
    /// division by zero.
    /// </summary>
    private async Task<List<ManifestFile>> FindChangedAsync(ServerConfig server, ClientManifest manifest, IProgress<UpdateProgress>? progress, CancellationToken token)
    {
        var install = GetInstallPath(server);
        var changed = new List<ManifestFile>();
        for (int i = 0; i < manifest.Files.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            var file = manifest.Files[i];
            var path = PathSafety.Resolve(install, file.Path);
            progress?.Report(new UpdateProgress("Checking files", (double)i / manifest.Files.Count, i, manifest.Files.Count, file.Path));
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size) { changed.Add(file); continue; }
            await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            if (!Convert.ToHexString(await SHA256.HashDataAsync(input, token)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) changed.Add(file);
        }
        progress?.Report(new UpdateProgress("Check complete", 1, manifest.Files.Count, manifest.Files.Count, ""));
        return changed;
    }

    private UpdateCheckResult Result(ServerConfig server, ClientManifest manifest, List<ManifestFile> changed)
        => new(File.Exists(PathSafety.Resolve(GetInstallPath(server), server.Executable)),
               changed.Count != 0 || !ReceiptMatches(server, manifest), changed.Sum(f => f.CompressedSize),
               manifest.Version, manifest.Files.Count);

    /// <summary>
    /// Matches only when the version, the file count and every path's size and hash agree.
    /// Unreadable or malformed receipts give false instead of throwing; this includes duplicate
    /// paths, which make ToDictionary throw ArgumentException, and null entries.
    /// </summary>
    private bool ReceiptMatches(ServerConfig server, ClientManifest expected)
    {
        var receiptPath = Path.Combine(GetInstallPath(server), ".dragon-state.json");
        PathSafety.EnsureNoReparsePoints(receiptPath);
        if (!File.Exists(receiptPath)) return false;
        try
        {
            if (new FileInfo(receiptPath).Length > MaxManifestBytes) return false;
            var actual = JsonSerializer.Deserialize<ClientManifest>(File.ReadAllText(receiptPath), ConfigLoader.JsonOptions);
            if (actual is null || actual.Version != expected.Version || actual.Files is null || actual.Files.Count != expected.Files.Count) return false;
            var recorded = actual.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
            return expected.Files.All(file => recorded.TryGetValue(file.Path, out var actualFile) && actualFile.Size == file.Size && actualFile.Sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or JsonException or ArgumentException or NullReferenceException) { return false; }
    }

    /// <summary>
    /// A Content-Length that differs from CompressedSize is rejected before streaming. The running
    /// count stops as soon as it passes the declared size, and the length and compressed hash are
    /// checked at the end. CreateNew fails if the payload file already exists.
    /// </summary>
    private async Task DownloadAsync(Uri uri, string destination, ManifestFile file, Action<long> progress, CancellationToken token)
    {
        ValidateUri(uri);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(30));
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength is { } length && length != file.CompressedSize) throw new InvalidDataException("The download size does not match the patch manifest.");
        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024]; long read = 0; int count;
        while ((count = await input.ReadAsync(buffer, timeout.Token)) > 0)
        {
            read = checked(read + count);
            if (read > file.CompressedSize) throw new InvalidDataException("The download exceeds its declared size.");
            hash.AppendData(buffer, 0, count);
            await output.WriteAsync(buffer.AsMemory(0, count), timeout.Token);
            progress(read);
        }
        if (read != file.CompressedSize || !Convert.ToHexString(hash.GetHashAndReset()).Equals(file.CompressedSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The download is corrupted. Retry the update.");
        await output.FlushAsync(timeout.Token);
    }

    /// <summary>
    /// Mirrors DownloadAsync on the unpacked side. Output is capped at Size, so a payload that
    /// expands past its declared size stops early, and the final length and Sha256 must match
    /// exactly.
    /// </summary>
    private static async Task DecompressAsync(string compressed, string destination, ManifestFile file, CancellationToken token)
    {
        await using var input = new FileStream(compressed, FileMode.Open, FileAccess.Read, FileShare.Read);
        await using var decoder = new BrotliStream(input, CompressionMode.Decompress);
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024]; long total = 0; int count;
        while ((count = await decoder.ReadAsync(buffer, token)) > 0)
        {
            total = checked(total + count);
            if (total > file.Size) throw new InvalidDataException("The unpacked file exceeds its declared size.");
            hash.AppendData(buffer, 0, count);
            await output.WriteAsync(buffer.AsMemory(0, count), token);
        }
        if (total != file.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unpacked file verification failed.");
        await output.FlushAsync(token);
    }

    /// <summary>
    /// For each changed file, any existing target is moved into the backup tree and then the staged
    /// file is moved in. Each CommitEntry records how far its file got. The receipt is staged and
    /// moved in last, so a new receipt exists only after every file is in place.
    /// </summary>
    private static void Commit(string install, string stage, string backup, ClientManifest manifest, IEnumerable<ManifestFile> changed)
    {
        var operations = new List<CommitEntry>();
        try
        {
            foreach (var file in changed)
            {
                var source = PathSafety.Resolve(stage, file.Path); var target = PathSafety.Resolve(install, file.Path); var old = PathSafety.Resolve(backup, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!); Directory.CreateDirectory(Path.GetDirectoryName(old)!);
                PathSafety.EnsureNoReparsePoints(target);
                var entry = new CommitEntry(target, old); operations.Add(entry);
                if (File.Exists(target)) { File.Move(target, old); entry.HadOld = true; }
                File.Move(source, target); entry.Installed = true;
            }
            Directory.CreateDirectory(install);
            var receiptTarget = Path.Combine(install, ".dragon-state.json");
            PathSafety.EnsureNoReparsePoints(receiptTarget);
            var receipt = Path.Combine(stage, ".dragon-state.json");
            Directory.CreateDirectory(stage);
            File.WriteAllText(receipt, JsonSerializer.Serialize(manifest, ConfigLoader.JsonOptions));
            var receiptEntry = new CommitEntry(receiptTarget, Path.Combine(backup, ".dragon-state.json"));
            operations.Add(receiptEntry);
            Directory.CreateDirectory(backup);
            if (File.Exists(receiptTarget)) { File.Move(receiptTarget, receiptEntry.Backup); receiptEntry.HadOld = true; }
            File.Move(receipt, receiptTarget); receiptEntry.Installed = true;
        }
        catch (Exception ex)
        {
            var rollback = new List<Exception> { ex };
            // Undoes entries in reverse order: it deletes what was installed, then moves the
            // backup back. A failure on one entry is collected and the loop continues, so the
            // remaining entries are still restored.
            foreach (var entry in operations.AsEnumerable().Reverse())
            {
                try {
                    PathSafety.EnsureNoReparsePoints(entry.Target);
                    if (entry.Installed) File.Delete(entry.Target); if (entry.HadOld) File.Move(entry.Backup, entry.Target); 
                } catch (Exception rollbackFailure) { rollback.Add(rollbackFailure); }
            }
            // If only the original error occurred, it is rethrown unchanged. If any rollback step
            // failed, both kinds of error are wrapped together, which UpdateAsync treats as the
            // signal to keep the transaction folder.
            if (rollback.Count > 1) throw new AggregateException("The update and rollback both failed. Run file verification again.", rollback);
            throw;
        }
    }

    /// <summary>
    /// HadOld is set only after the old file has reached Backup, and Installed only after the new
    /// file has reached Target, so rollback never deletes or restores a file that was never moved.
    /// </summary>
    private sealed class CommitEntry(string target, string backup) { public string Target { get; } = target; public string Backup { get; } = backup; public bool HadOld { get; set; } public bool Installed { get; set; } }

    /// <summary>
    /// Disposes only the HTTP client; the static Gates and their semaphores stay alive for the
    /// whole process.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
