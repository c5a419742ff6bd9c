// The launcher's part: reads a server file and runs one command of the library against it.
using System.Text.Json;
using DraneDor.Core;

// Exit code 2 marks a usage error, kept apart from 1 for a failed command; the arguments are the
// command, the server file and an optional install root.
if (args.Length is < 2 or > 3)
{
    Console.Error.WriteLine("Usage: dotnet run --project example -- <path|version|check|verify|update|launch|uninstall> <server file> [install root]");
    return 2;
}
try
{
    // A file holding the JSON literal null deserializes to null, so it becomes an error that the
    // catch below prints before exiting with 1.
    var server = JsonSerializer.Deserialize<ServerConfig>(File.ReadAllText(args[1]), ConfigLoader.JsonOptions) ?? throw new InvalidDataException("The server file is empty.");
    // Plain HTTP to a loopback address is accepted here, while the strict setting refuses it. When
    // the third argument is missing, null is passed as the install root.
    using var updater = new UpdaterService(allowLoopbackHttp: true, args.Length > 2 ? args[2] : null);
    var progress = new ConsoleProgress();
    switch (args[0])
    {
        case "path": Console.WriteLine(updater.GetInstallPath(server)); break;
        case "version": Console.WriteLine(updater.GetInstalledVersion(server) ?? "Not installed."); break;
        case "check": Console.WriteLine(await updater.CheckVersionAsync(server)); break;
        case "verify": Console.WriteLine(await updater.CheckAsync(server, progress)); break;
        case "update": Console.WriteLine(await updater.UpdateAsync(server, progress)); break;
        case "launch":
            // Windows runs any .exe; elsewhere the installed file must be marked runnable first.
            var executable = PathSafety.Resolve(updater.GetInstallPath(server), server.Executable);
            // The mode is only touched when the file exists; otherwise Launch is left to raise its
            // own error for a missing install.
            if (!OperatingSystem.IsWindows() && File.Exists(executable))
                File.SetUnixFileMode(executable, File.GetUnixFileMode(executable) | UnixFileMode.UserExecute);
            // The command waits for the game to end, and the using then releases the process
            // handle.
            using (var game = updater.Launch(server))
            {
                await game.WaitForExitAsync();
                Console.WriteLine($"The game exited with code {game.ExitCode}.");
            }
            break;
        case "uninstall": await updater.UninstallAsync(server); Console.WriteLine("Uninstalled."); break;
        // An unknown command also exits with 2, the same code as a wrong argument count.
        default: Console.Error.WriteLine($"Unknown command: {args[0]}"); return 2;
    }
    return 0;
}
catch (Exception ex)
{
    // Only the message is printed, with no stack trace, so bad JSON, I/O errors and refused
    // servers all end the same way with code 1.
    Console.Error.WriteLine(ex.Message);
    return 1;
}

/// <summary>
/// Prints each report as it comes, in order.
/// </summary>
sealed class ConsoleProgress : IProgress<UpdateProgress>
{
    /// <summary>
    /// P0 rounds the fraction to a whole percent, and the Done/Total pair shows the raw counts next
    /// to it.
    /// </summary>
    public void Report(UpdateProgress value) => Console.WriteLine($"{value.Stage} {value.Fraction:P0} ({value.Done}/{value.Total}) {value.Message}");
}
