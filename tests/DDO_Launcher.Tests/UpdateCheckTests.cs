/*
 * Tests ClientDownloadService's patch update check, patch download and launcher self-update
 * against a FakeServer. The patch list names two files: one modified 30 days after the last sync
 * and one 30 days before, so the check's outcome depends on the sync time passed in. Running a
 * check and then VerifyAndDownloadAsync on the same service instance shows that the check's result
 * is kept and decides which patch files the download fetches.
 */
using DDO_Launcher.Services;

namespace DDO_Launcher.Tests;

/// <summary>
/// The startup update check and the launcher's self-update, through ClientDownloadService.
/// </summary>
public class UpdateCheckTests
{
    private const string P1 = "ddon/nativePC/rom/p1.arc";
    private const string P2 = "ddon/nativePC/rom/p2.arc";
    private static readonly DateTime LastSync = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private static FakeServer PatchServer()
    {
        var server = new FakeServer();
        server.ServeClient(DateTime.UtcNow, ("ddon/ddo.exe", "exe-body", 8));
        // The list is JSONC with a leading // comment line, so it is expected to be read past the
        // comment to the array of paths.
        server.Serve(ServerConfig.ClientFilesUrl + "patch-files.jsonc", $"// patched files\n[\"{P1}\", \"{P2}\"]\n");
        server.Serve(ServerConfig.ClientFilesUrl + P1, "p1", lastModified: LastSync.AddDays(30));
        server.Serve(ServerConfig.ClientFilesUrl + P2, "p2", lastModified: LastSync.AddDays(-30));
        return server;
    }

    [Fact]
    public async Task CheckForUpdates_ListsPatchFilesNewerThanTheLastSync()
    {
        // The last sync is passed as a round-trip ("O") string. Only P1's Last-Modified is later,
        // so P1 alone is listed and its date becomes the maximum.
        var result = await new ClientDownloadService(PatchServer().Client()).CheckForUpdatesAsync(LastSync.ToString("O"));

        Assert.True(result.NeedsUpdate);
        Assert.Equal(new[] { P1 }, result.NewerPatchPaths);
        Assert.Equal(LastSync.AddDays(30), result.MaxLastModified);
    }

    [Fact]
    public async Task CheckForUpdates_NeedsNoUpdateWhenNoPatchFileIsNewer()
    {
        var result = await new ClientDownloadService(PatchServer().Client()).CheckForUpdatesAsync(LastSync.AddDays(60).ToString("O"));

        Assert.False(result.NeedsUpdate);
        Assert.Empty(result.NewerPatchPaths);
    }

    [Fact]
    public async Task CheckForUpdates_NeedsUpdateWhenPatchListIsUnreachable()
    {
        using var dir = new TempDir();
        var server = PatchServer();
        const string PatchListUrl = ServerConfig.ClientFilesUrl + "patch-files.jsonc";
        var patchList = server.Routes[PatchListUrl];
        // With the route removed, the patch list cannot be fetched, and the check still answers
        // NeedsUpdate true.
        server.Routes.Remove(PatchListUrl);
        var service = new ClientDownloadService(server.Client());
        Directory.CreateDirectory(dir.File("nativePC/rom"));
        File.WriteAllText(dir.File("nativePC/rom/p2.arc"), "old p2");

        Assert.True((await service.CheckForUpdatesAsync(LastSync.ToString("O"))).NeedsUpdate);

        // The update that follows such a check downloads every patch file, present or not.
        server.Routes[PatchListUrl] = patchList;
        var downloaded = await service.VerifyAndDownloadAsync(dir.Path, new Reports<Models.DownloadProgressReport>(), lastSyncUtc: LastSync);

        // The list is sorted ordinally because download order is not asserted. The "ddon/" prefix
        // of each server path maps to the root of the install directory, as the p2.arc check
        // shows.
        Assert.Equal(new[] { "ddon/ddo.exe", P1, P2 }, downloaded.Order(StringComparer.Ordinal));
        Assert.Equal("p2", File.ReadAllText(dir.File("nativePC/rom/p2.arc")));
    }

    [Fact]
    public async Task VerifyAndDownload_SkipsPatchFilesThatTheUpdateCheckFoundNotNewer()
    {
        using var dir = new TempDir();
        var server = PatchServer();
        var service = new ClientDownloadService(server.Client());
        Directory.CreateDirectory(dir.File("nativePC/rom"));
        File.WriteAllText(dir.File("nativePC/rom/p2.arc"), "old p2");
        // The check's result is kept on this service instance, so the download below treats P2 as
        // not newer and leaves the local copy untouched.
        await service.CheckForUpdatesAsync(LastSync.ToString("O"));

        var downloaded = await service.VerifyAndDownloadAsync(dir.Path, new Reports<Models.DownloadProgressReport>(), lastSyncUtc: LastSync);

        Assert.Equal(new[] { "ddon/ddo.exe", P1 }, downloaded.Order(StringComparer.Ordinal));
        Assert.Equal("old p2", File.ReadAllText(dir.File("nativePC/rom/p2.arc")));
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(-1, false)]
    public async Task CheckForLauncherUpdate_ComparesServerTimeWithRunningExecutable(int days, bool expected)
    {
        var server = new FakeServer();
        // This is the write time of the running test host's executable. The served Last-Modified
        // is set one day after or before it, giving true or false.
        var ourWrite = File.GetLastWriteTimeUtc(Environment.ProcessPath!);
        server.Serve(ServerConfig.LauncherDownloadUrl, "exe", lastModified: ourWrite.AddDays(days));

        Assert.Equal(expected, await new ClientDownloadService(server.Client()).CheckForLauncherUpdateAsync());
    }

    [Fact]
    public async Task DownloadNewLauncher_WritesTheBodyAndReportsCompletion()
    {
        using var dir = new TempDir();
        var server = new FakeServer();
        server.Serve(ServerConfig.LauncherDownloadUrl, "new launcher");
        var progress = new Reports<int>();

        await new ClientDownloadService(server.Client()).DownloadNewLauncherAsync(dir.File("DDO_Launcher.exe"), progress);

        Assert.Equal("new launcher", File.ReadAllText(dir.File("DDO_Launcher.exe")));
        // Only the final progress value is checked: the download is expected to end by reporting
        // 100.
        Assert.Equal(100, progress.Items.Last());
    }
}
