// Starts the stand-in patch server: publishes a game folder and serves it until stopped.
using DraneDor.Stubs;

if (args.Length != 3 || !int.TryParse(args[2], out var port))
{
    Console.Error.WriteLine("Usage: dotnet run --project stubs/PatchServer -- <game folder> <version> <port>");
    return 2;
}
var published = Path.Combine(Path.GetTempPath(), "dranedor-patch-" + port);
if (Directory.Exists(published)) Directory.Delete(published, recursive: true);
PatchServer.Publish(args[0], args[1], published);
using var server = new PatchServer(published, port);
Console.WriteLine($"Serving {server.ManifestUrl} (Ctrl+C stops it).");
await Task.Delay(Timeout.Infinite);
return 0;
