/*
 * Builds a temporary patch site for the tests. It writes a two-file game into a temp folder,
 * publishes it as version 1.0, serves it with PatchServer on a free loopback port, and exposes a
 * ServerConfig that points at its manifest. Tests change game files with WriteGameFile and call
 * Publish again to put out a new version. Dispose stops the server and then deletes the whole temp
 * tree, which also holds the install root.
 */
using System.Net;
using System.Net.Sockets;
using DraneDor.Stubs;

namespace DraneDor.Core.Tests;

/// <summary>
/// A temporary game folder published by the stand-in patch server on a free loopback port, and a
/// temporary install root.
/// </summary>
internal sealed class PatchSite : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("dranedor-").FullName;
    private readonly PatchServer _server;

    public PatchSite()
    {
        // The game.exe file is a shell script that writes its working directory and then each
        // argument on its own line, and the launch test reads these back.
        WriteGameFile("game.exe", "#!/bin/sh\npwd > launched.txt\nfor a in \"$@\"; do echo \"$a\" >> launched.txt; done\n");
        WriteGameFile("data/level.pak", "level one");
        Publish("1.0");
        // Binding to port 0 lets the system choose a free port, which is read and released so
        // PatchServer can bind to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new PatchServer(Published, port);
        Server = new ServerConfig { Id = "test", ManifestUrl = _server.ManifestUrl, Executable = "game.exe", Arguments = ["--realm", "Dragon Isle"] };
    }

    /// <summary>
    /// These are only paths, and nothing in this class creates Root or Install.
    /// </summary>
    public string Root => Path.Combine(_temp, "root");
    public string Install => Path.Combine(Root, "test");
    public string Published => Path.Combine(_temp, "published");
    public ServerConfig Server { get; }

    public void WriteGameFile(string path, string text)
    {
        var file = Path.Combine(_temp, "game", path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    public void Publish(string version)
    {
        // Deleting the old output first means the new publication holds nothing left over from the
        // previous version.
        if (Directory.Exists(Published)) Directory.Delete(Published, recursive: true);
        PatchServer.Publish(Path.Combine(_temp, "game"), version, Published);
    }

    public void Dispose()
    {
        // The server is stopped before the folder it serves from is deleted.
        _server.Dispose();
        Directory.Delete(_temp, recursive: true);
    }
}
