using DDO_Launcher.Models;
using DDO_Launcher.Services;

namespace DDO_Launcher.Tests;

/// <summary>
/// The client update job (Play when the client isn't ready, Check files, Repair) and the retry of
/// a translation's failed files, through ClientDownloadService as MainViewModel calls it.
/// </summary>
public class ClientDownloadServiceTests
{
    /// <summary>
    /// Paths are relative to the server's client root; "ddon/" maps onto the install folder itself.
    /// </summary>
    private const string Exe = "ddon/ddo.exe";
    private const string Arc = "ddon/nativePC/rom/a.arc";

    [Fact]
    public async Task VerifyAndDownload_InstallsFreshClientThenFindsItUpToDate()
    {
        using var dir = new TempDir();
        var server = new FakeServer();
        // Each tuple is path, body and declared size; here each size equals its body's length.
        server.ServeClient(DateTime.UtcNow, (Exe, "exe-body", 8), (Arc, "arc", 3));
        var service = new ClientDownloadService(server.Client());

        var downloaded = await service.VerifyAndDownloadAsync(dir.Path, new Reports<DownloadProgressReport>());

        // Sorted so the assertion does not depend on the order in which downloads finish.
        Assert.Equal(new[] { Exe, Arc }, downloaded.Order(StringComparer.Ordinal));
        Assert.Equal("exe-body", File.ReadAllText(dir.File("ddo.exe")));
        Assert.Equal("arc", File.ReadAllText(dir.File("nativePC/rom/a.arc")));
        // The manifest and the install marker are written only after every file has landed.
        Assert.True(File.Exists(dir.File(".launcher_manifest.json")));
        Assert.True(File.Exists(dir.File(".install_complete")));

        // A new service instance, so "up to date" comes from the files and manifest on disk, not
        // from state held in the first service.
        Assert.Empty(await new ClientDownloadService(server.Client()).VerifyAndDownloadAsync(dir.Path, new Reports<DownloadProgressReport>()));
    }

    [Fact]
    public async Task VerifyAndDownload_NamesFileWhoseSizeDiffersAndLandsTheOthers()
    {
        using var dir = new TempDir();
        var server = new FakeServer();
        // "truncated" is 9 bytes against a declared 100, so only the arc fails its size check.
        server.ServeClient(DateTime.UtcNow, (Exe, "exe-body", 8), (Arc, "truncated", 100));
        var service = new ClientDownloadService(server.Client());

        var error = await Assert.ThrowsAsync<IOException>(() => service.VerifyAndDownloadAsync(dir.Path, new Reports<DownloadProgressReport>()));

        Assert.Contains(Arc, error.Message);
        // The error names only the file that failed.
        Assert.DoesNotContain(Exe, error.Message);
        Assert.Equal("exe-body", File.ReadAllText(dir.File("ddo.exe")));
        // The mismatched file is not left in place, while the exe that matched stays.
        Assert.False(File.Exists(dir.File("nativePC/rom/a.arc")));
        Assert.False(File.Exists(dir.File(".install_complete")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task VerifyAndDownload_WalksTheDirectoryListingWhenFilelistIsMissingOrStale(bool stale)
    {
        using var dir = new TempDir();
        var server = new FakeServer();
        // A filelist generated two hours ago counts as stale; without it there is no filelist at
        // all.
        if (stale)
            server.ServeClient(DateTime.UtcNow.AddHours(-2), ("ddon/old.txt", "old", 3));
        // The root listing names filelist.json as a file, yet it is never downloaded as part of
        // the client.
        server.Serve(ServerConfig.ClientFilesUrl, """[{"name":"ddon","type":"directory"},{"name":"filelist.json","type":"file","size":5}]""");
        server.Serve(ServerConfig.ClientFilesUrl + "ddon/",
            """[{"name":"ddo.exe","type":"file","size":8,"mtime":"Thu, 01 Jan 2026 00:00:00 GMT"},{"name":"..","type":"directory"}]""");
        server.Serve(ServerConfig.ClientFilesUrl + Exe, "exe-body");

        var downloaded = await new ClientDownloadService(server.Client()).VerifyAndDownloadAsync(dir.Path, new Reports<DownloadProgressReport>());

        Assert.Equal(new[] { Exe }, downloaded);
        Assert.Equal("exe-body", File.ReadAllText(dir.File("ddo.exe")));
        // A file named only in the stale filelist is not fetched once the directory walk succeeds.
        Assert.False(File.Exists(dir.File("old.txt")));
    }

    [Fact]
    public async Task ListAsync_FallsBackToStaleFilelistWhenTheWalkFails()
    {
        var server = new FakeServer();
        // No directory listing is served, so the walk fails and the stale filelist is used.
        server.ServeClient(DateTime.UtcNow.AddHours(-2), (Exe, "exe-body", 8));
        var lister = new ClientFileLister(server.Client());

        var listing = await lister.ListAsync();

        Assert.Equal(Exe, Assert.Single(listing.Files).Path);
        Assert.False(lister.UsedDirectoryListing);
        Assert.Contains("used the manifest anyway", lister.LastListingError);

        // With neither the listing nor the filelist reachable, listing throws.
        server.Routes.Clear();
        await Assert.ThrowsAsync<DirectoryListingUnavailableException>(() => lister.ListAsync());

        // A dropped connection or a timed-out request counts as a folder the server cannot list.
        server.ServeClient(DateTime.UtcNow.AddHours(-2), (Exe, "exe-body", 8));
        server.Routes[ServerConfig.ClientFilesUrl] = _ => throw new HttpRequestException("connection reset");
        Assert.Equal(Exe, Assert.Single((await lister.ListAsync()).Files).Path);

        // HttpClient reports a timeout as TaskCanceledException wrapping TimeoutException; with
        // both the listing and the filelist failing this way, listing throws.
        server.Routes[ServerConfig.ClientFilesUrl + "filelist.json"] = server.Routes[ServerConfig.ClientFilesUrl] =
            _ => throw new TaskCanceledException("timed out", new TimeoutException());
        await Assert.ThrowsAsync<DirectoryListingUnavailableException>(() => lister.ListAsync());
    }

    [Fact]
    public async Task VerifyAndDownload_KeepsLocallyEditedFileWhenServerChangesIt()
    {
        using var dir = new TempDir();
        var server = new FakeServer();
        server.ServeClient(DateTime.UtcNow, (Exe, "exe-body", 8));
        await new ClientDownloadService(server.Client()).VerifyAndDownloadAsync(dir.Path, new Reports<DownloadProgressReport>());
        // "edited!!" is 8 bytes like the server's body, so a size check alone cannot tell the
        // files apart.
        File.WriteAllText(dir.File("ddo.exe"), "edited!!");
        // The local write time is later than the install, which marks the file as locally edited.
        File.SetLastWriteTimeUtc(dir.File("ddo.exe"), DateTime.UtcNow.AddMinutes(1));
        server.Serve(ServerConfig.ClientFilesUrl + "filelist.json", $$"""
            {"generatedAt":"{{DateTime.UtcNow:O}}","files":[{"path":"{{Exe}}","size":8,"mtime":"2026-06-01T00:00:00Z"}]}
            """);

        var downloaded = await new ClientDownloadService(server.Client()).VerifyAndDownloadAsync(dir.Path, new Reports<DownloadProgressReport>());

        // The newer server mtime does not override the local edit.
        Assert.Empty(downloaded);
        Assert.Equal("edited!!", File.ReadAllText(dir.File("ddo.exe")));
    }

    [Fact]
    public async Task ForceDownloadAll_DownloadsEveryFileAgain()
    {
        using var dir = new TempDir();
        var server = new FakeServer();
        server.ServeClient(DateTime.UtcNow, (Exe, "exe-body", 8), (Arc, "arc", 3));
        var service = new ClientDownloadService(server.Client());
        await service.VerifyAndDownloadAsync(dir.Path, new Reports<DownloadProgressReport>());
        // Same 8-byte size, so only a forced download replaces it.
        File.WriteAllText(dir.File("ddo.exe"), "broken!!");

        await service.ForceDownloadAllAsync(dir.Path, new Reports<DownloadProgressReport>());

        // Two GETs each: the first install and the forced one.
        Assert.Equal(2, server.Gets(ServerConfig.ClientFilesUrl + Exe));
        Assert.Equal(2, server.Gets(ServerConfig.ClientFilesUrl + Arc));
        Assert.Equal("exe-body", File.ReadAllText(dir.File("ddo.exe")));
        Assert.True(File.Exists(dir.File(".install_complete")));
    }

    [Fact]
    public async Task DownloadSpecificFiles_FetchesRequestedArcsByPathOrFileName()
    {
        using var dir = new TempDir();
        var server = new FakeServer();
        server.ServeClient(DateTime.UtcNow, (Exe, "exe-body", 8), (Arc, "arc", 3), ("ddon/nativePC/rom/ui/b.arc", "b-arc", 5));
        var service = new ClientDownloadService(server.Client());

        // Names are relative to the install folder; "b.arc" is matched by file name to the arc
        // under rom/ui, and "gone.arc" is not on the server.
        await service.DownloadSpecificFilesAsync(dir.Path, ["nativePC/rom/a.arc", "nativePC/rom/b.arc", "nativePC/rom/gone.arc"],
            new Reports<DownloadProgressReport>());

        Assert.Equal("arc", File.ReadAllText(dir.File("nativePC/rom/a.arc")));
        Assert.Equal("b-arc", File.ReadAllText(dir.File("nativePC/rom/ui/b.arc")));
        // Only the requested files are fetched.
        Assert.False(File.Exists(dir.File("ddo.exe")));

        // A request whose only name is not on the server fails.
        await Assert.ThrowsAnyAsync<Exception>(() =>
            service.DownloadSpecificFilesAsync(dir.Path, ["nativePC/rom/gone.arc"], new Reports<DownloadProgressReport>()));
    }
}
