// Stand-in for the patch server, the game operator's remote HTTPS file host, which is not rebuilt
// here. It publishes a folder of game files as Brotli payloads with a manifest.json computed from
// them, and serves the published folder over plain HTTP on 127.0.0.1.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraneDor.Stubs;

public sealed class PatchServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;

    /// <summary>
    /// Writes files/&lt;path&gt;.br for every file under gameFolder and manifest.json beside them.
    /// </summary>
    public static void Publish(string gameFolder, string version, string output)
    {
        var files = new List<object>();
        foreach (var file in Directory.EnumerateFiles(gameFolder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var path = Path.GetRelativePath(gameFolder, file).Replace(Path.DirectorySeparatorChar, '/');
            var data = File.ReadAllBytes(file);
            using var memory = new MemoryStream();
            using (var encoder = new BrotliStream(memory, CompressionLevel.Optimal)) encoder.Write(data);
            var compressed = memory.ToArray();
            var payload = Path.Combine(output, "files", path + ".br");
            Directory.CreateDirectory(Path.GetDirectoryName(payload)!);
            File.WriteAllBytes(payload, compressed);
            files.Add(new
            {
                path,
                size = data.LongLength,
                compressedSize = compressed.LongLength,
                sha256 = Convert.ToHexStringLower(SHA256.HashData(data)),
                compressedSha256 = Convert.ToHexStringLower(SHA256.HashData(compressed)),
                url = "files/" + string.Join('/', path.Split('/').Select(Uri.EscapeDataString)) + ".br"
            });
        }
        File.WriteAllText(Path.Combine(output, "manifest.json"), JsonSerializer.Serialize(new { version, files }));
    }

    public PatchServer(string folder, int port)
    {
        _folder = Path.GetFullPath(folder);
        ManifestUrl = $"http://127.0.0.1:{port}/manifest.json";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = ServeAsync();
    }

    public string ManifestUrl { get; }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            using var response = context.Response;
            var path = Path.GetFullPath(Path.Combine(_folder, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/')));
            if (!path.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
            {
                response.StatusCode = 404;
                continue;
            }
            var bytes = await File.ReadAllBytesAsync(path);
            response.ContentLength64 = bytes.Length;
            // A client that stops reading ends its own request, not the server.
            try { await response.OutputStream.WriteAsync(bytes); }
            catch (HttpListenerException) { }
        }
    }

    public void Dispose() => _listener.Close();
}
