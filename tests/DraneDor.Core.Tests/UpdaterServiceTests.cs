/*
 * Runs UpdaterService end to end against a PatchSite. Each test gets a fresh site and an updater
 * whose install root is the site's Root, and both are disposed when the test ends. The tests cover
 * install paths and versions, the quick and full checks, repair, launch, uninstall, and the
 * refusal of bad configs, plain HTTP, malformed manifests and held locks. They also check that a
 * corrupt payload leaves the install unchanged.
 */
using System.Text.Json.Nodes;

namespace DraneDor.Core.Tests;

public sealed class UpdaterServiceTests : IDisposable
{
    private readonly PatchSite _site = new();
    private readonly UpdaterService _updater;

    public UpdaterServiceTests() => _updater = new UpdaterService(allowLoopbackHttp: true, _site.Root);

    public void Dispose()
    {
        // The updater goes first, and then the site deletes the temp tree that contains the
        // install root.
        _updater.Dispose();
        _site.Dispose();
    }

    /// <summary>
    /// Every report is kept in order of arrival, so the tests can assert exact stage sequences.
    /// </summary>
    private sealed class Recorder : IProgress<UpdateProgress>
    {
        public List<UpdateProgress> Reports { get; } = [];
        public void Report(UpdateProgress value) => Reports.Add(value);
    }

    [Fact]
    public void InstallPathIsTheServerIdUnderTheRootAndAnUnsafeIdOrALinkIsRefused()
    {
        Assert.Equal(_site.Install, _updater.GetInstallPath(_site.Server));
        Assert.Throws<InvalidDataException>(() => _updater.GetInstallPath(new ServerConfig { Id = "../x" }));
        Directory.CreateDirectory(_site.Root);
        // A symbolic link at the install path, pointing into the published folder, must make
        // GetInstallPath throw IOException rather than be used.
        Directory.CreateSymbolicLink(_site.Install, _site.Published);
        Assert.Throws<IOException>(() => _updater.GetInstallPath(_site.Server));
    }

    [Fact]
    public async Task InstalledVersionIsReadFromTheReceipt()
    {
        Assert.Null(_updater.GetInstalledVersion(_site.Server));
        await _updater.UpdateAsync(_site.Server);
        Assert.Equal("1.0", _updater.GetInstalledVersion(_site.Server));
    }

    [Fact]
    public async Task QuickCheckComparesTheReceiptWithTheManifest()
    {
        // Before any install the expected result is false, true, zero bytes, the published version
        // 1.0 and 2.
        Assert.Equal(new UpdateCheckResult(false, true, 0, "1.0", 2), await _updater.CheckVersionAsync(_site.Server));
        await _updater.UpdateAsync(_site.Server);
        _site.Publish("1.1");
        // After 1.1 is published over an installed 1.0, only the first flag and the version
        // change.
        Assert.Equal(new UpdateCheckResult(true, true, 0, "1.1", 2), await _updater.CheckVersionAsync(_site.Server));
    }

    [Fact]
    public async Task VerifyFindsAChangedFileAndReportsItsDownloadSize()
    {
        await _updater.UpdateAsync(_site.Server);
        // Adding one character makes the installed file differ from its manifest entry.
        File.WriteAllText(Path.Combine(_site.Install, "data", "level.pak"), "level one!");
        var progress = new Recorder();
        var result = await _updater.CheckAsync(_site.Server, progress);
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(_site.Published, "manifest.json")))!;
        var level = manifest["files"]!.AsArray().Single(f => (string)f!["path"]! == "data/level.pak")!;
        // The expected download size is the compressedSize of that one manifest entry, so nothing
        // else may be counted.
        Assert.Equal(new UpdateCheckResult(true, true, (long)level["compressedSize"]!, "1.0", 2), result);
        // Exactly two Checking files reports and then one Check complete are expected, so any
        // extra report fails the test.
        Assert.Equal(["Checking files", "Checking files", "Check complete"], progress.Reports.Select(p => p.Stage));
    }

    [Fact]
    public async Task UpdateDownloadsOnlyTheChangedFileAndRestoresIt()
    {
        await _updater.UpdateAsync(_site.Server);
        var level = Path.Combine(_site.Install, "data", "level.pak");
        File.WriteAllText(level, "damaged");
        var progress = new Recorder();
        // After a repair the second flag is expected to be false and the download size 0.
        Assert.Equal(new UpdateCheckResult(true, false, 0, "1.0", 2), await _updater.UpdateAsync(_site.Server, progress));
        Assert.Equal("level one", File.ReadAllText(level));
        // Distinct merges the repeated Downloading reports for one file, and game.exe must not
        // appear at all.
        Assert.Equal(["data/level.pak"], progress.Reports.Where(p => p.Stage == "Downloading").Select(p => p.Message).Distinct());
        Assert.Equal("Ready to play", progress.Reports[^1].Stage);
    }

    [Fact]
    public async Task LaunchRunsTheGameInItsFolderWithTheServerArguments()
    {
        await _updater.UpdateAsync(_site.Server);
        var executable = Path.Combine(_site.Install, "game.exe");
        // This is the same step as in the example launcher: outside Windows the script must be
        // user-executable before it can run.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(executable, File.GetUnixFileMode(executable) | UnixFileMode.UserExecute);
        using var game = _updater.Launch(_site.Server);
        await game.WaitForExitAsync();
        // The first line comes from pwd, so it proves the working directory is the install folder.
        // Dragon Isle must arrive as a single argument despite its space.
        Assert.Equal([_site.Install, "--realm", "Dragon Isle"], File.ReadAllLines(Path.Combine(_site.Install, "launched.txt")));
    }

    [Fact]
    public async Task UninstallRemovesTheWholeInstall()
    {
        await _updater.UpdateAsync(_site.Server);
        await _updater.UninstallAsync(_site.Server);
        Assert.False(Directory.Exists(_site.Install));
        Assert.Null(_updater.GetInstalledVersion(_site.Server));
        // A second uninstall of a folder that is already gone must not throw.
        await _updater.UninstallAsync(_site.Server);
    }

    [Fact]
    public async Task ServersInDevelopmentAndDemoServersAreRefused()
    {
        var development = new ServerConfig { Id = "test", ManifestUrl = _site.Server.ManifestUrl, Executable = "game.exe", IsInDevelopment = true };
        await Assert.ThrowsAsync<InvalidOperationException>(() => _updater.CheckVersionAsync(development));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _updater.CheckAsync(development));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _updater.UpdateAsync(development));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _updater.UninstallAsync(development));
        Assert.Throws<InvalidOperationException>(() => _updater.Launch(development));
        // A ManifestUrl of only whitespace has to be refused in the same way as a server in
        // development.
        var demo = new ServerConfig { Id = "test", ManifestUrl = " ", Executable = "game.exe" };
        await Assert.ThrowsAsync<InvalidOperationException>(() => _updater.CheckVersionAsync(demo));
        Assert.Throws<InvalidOperationException>(() => _updater.Launch(demo));
    }

    [Fact]
    public async Task PlainHttpIsRefusedUnlessLoopbackHttpIsAllowed()
    {
        using var strict = new UpdaterService(allowLoopbackHttp: false, _site.Root);
        // The site serves plain http on loopback, so an updater that does not allow it must refuse
        // with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => strict.CheckVersionAsync(_site.Server));
    }

    [Fact]
    public async Task ACorruptPayloadLeavesTheInstallAsItWas()
    {
        await _updater.UpdateAsync(_site.Server);
        _site.WriteGameFile("data/level.pak", "level two");
        _site.Publish("2.0");
        var payload = Path.Combine(_site.Published, "files", "data", "level.pak.br");
        var bytes = File.ReadAllBytes(payload);
        // XOR with 0xFF flips all eight bits of the first byte, which corrupts the compressed
        // payload of the new version.
        bytes[0] ^= 0xFF;
        File.WriteAllBytes(payload, bytes);
        await Assert.ThrowsAsync<InvalidDataException>(() => _updater.UpdateAsync(_site.Server));
        Assert.Equal("level one", File.ReadAllText(Path.Combine(_site.Install, "data", "level.pak")));
        Assert.Equal("1.0", _updater.GetInstalledVersion(_site.Server));
        // EnumerateFileSystemEntries throws when the folder is missing, so this asserts that
        // .transactions exists and that nothing is left in it.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(_site.Root, ".transactions")));
    }

    /// <summary>
    /// Each row changes one property of one manifest entry: a path that climbs out of the install,
    /// a path nested under the executable's name, a path that drops the configured executable, and
    /// an absolute URL to another host.
    /// </summary>
    [Theory]
    [InlineData("game.exe", "path", "../game.exe")]
    [InlineData("data/level.pak", "path", "game.exe/level.pak")]
    [InlineData("game.exe", "path", "game.bin")]
    [InlineData("game.exe", "url", "https://example.com/game.exe.br")]
    public async Task AnInvalidManifestIsRefused(string file, string property, string value)
    {
        var manifestPath = Path.Combine(_site.Published, "manifest.json");
        var manifest = JsonNode.Parse(File.ReadAllText(manifestPath))!;
        manifest["files"]!.AsArray().Single(f => (string)f!["path"]! == file)![property] = value;
        File.WriteAllText(manifestPath, manifest.ToJsonString());
        await Assert.ThrowsAsync<InvalidDataException>(() => _updater.CheckVersionAsync(_site.Server));
    }

    [Fact]
    public async Task LaunchRefusesAClientNotInstalledOrChanged()
    {
        Assert.Throws<InvalidOperationException>(() => _updater.Launch(_site.Server));
        await _updater.UpdateAsync(_site.Server);
        // The appended line makes the installed executable differ from the manifest, and Launch
        // must then throw InvalidDataException instead of running it.
        File.AppendAllText(Path.Combine(_site.Install, "game.exe"), "exit 1\n");
        Assert.Throws<InvalidDataException>(() => _updater.Launch(_site.Server));
    }

    [Fact]
    public async Task ASecondLauncherHoldingTheLeaseMakesACheckFail()
    {
        Directory.CreateDirectory(Path.Combine(_site.Root, ".locks"));
        // FileShare.None holds an exclusive handle on the per-server lock file, named after the
        // server Id, so the updater cannot take it and the check fails with IOException.
        using var lease = new FileStream(Path.Combine(_site.Root, ".locks", "test.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        await Assert.ThrowsAsync<IOException>(() => _updater.CheckVersionAsync(_site.Server));
    }
}
