using System.IO.Compression;
using System.Text;
using DDO_Launcher.Models;
using DDO_Launcher.Mods;
using DDO_Launcher.Services;

namespace DDO_Launcher.Tests;

/// <summary>
/// Mods: install through ModManager, the store's list, replay choice and removal, and the update
/// keeping what a mod wrote, as MainViewModel calls them.
/// </summary>
public class ModTests
{
    /// <summary>
    /// The first entry replaces a file inside the arc ui/a.arc; the second names no arc, so its
    /// file is written loose under nativePC.
    /// </summary>
    private const string ArcManifest = """
        {"name":"Big Font","author":"Ann","arcs":[
          {"arc":"ui/a.arc","actions":[{"action":"replace","src":"files/msg.gmd","dst":"ui/msg.gmd"}]},
          {"actions":[{"action":"replace","src":"files/config.ini","dst":"system/config.ini"}]}]}
        """;

    /// <summary>Writes a zip (a mod, or an arc as the arc library stores it) holding the given files.</summary>
    private static string Zip(string path, params (string Name, string Content)[] files)
    {
        // Arcs live in nested folders such as rom/ui, which must exist before the zip is created.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in files)
        {
            // No BOM, so the manifest and CSV are read back byte for byte as written.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write(content);
        }
        return path;
    }

    private static string ArcFile(string arcPath, string name)
    {
        using var zip = ZipFile.OpenRead(arcPath);
        using var reader = new StreamReader(zip.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }

    [Fact]
    public async Task InstallMod_ReplacesInsideTheArcAndPerFileAndReportsNameAndAuthor()
    {
        using var dir = new TempDir();
        var nativePc = dir.File("nativePC");
        // The arc path "ui/a.arc" in the manifest resolves under nativePC/rom.
        Zip(Path.Combine(nativePc, "rom/ui/a.arc"), ("ui/msg.gmd", "old"), ("ui/other.gmd", "kept"));
        var mod = Zip(dir.File("font.zip"), ("manifest.json", ArcManifest), ("files/msg.gmd", "new"), ("files/config.ini", "big=1"));
        var progress = new Reports<ModInstallProgress>();

        await new ModManager().InstallMod(mod, progress, nativePc);

        Assert.Equal(("Big Font", "Ann"), (progress.Items.Single().Name, progress.Items.Single().Author));
        Assert.Equal("new", ArcFile(Path.Combine(nativePc, "rom/ui/a.arc"), "ui/msg.gmd"));
        // Entries the mod does not name stay in the arc.
        Assert.Equal("kept", ArcFile(Path.Combine(nativePc, "rom/ui/a.arc"), "ui/other.gmd"));
        Assert.Equal("big=1", File.ReadAllText(Path.Combine(nativePc, "system/config.ini")));
    }

    [Fact]
    public async Task InstallMod_FailsWithAReadableMessage()
    {
        using var dir = new TempDir();
        var nativePc = dir.File("nativePC");
        // An unknown action name fails, and the message names the action.
        var unknown = Zip(dir.File("unknown.zip"), ("manifest.json", """{"name":"X","author":"Y","arcs":[{"actions":[{"action":"explode"}]}]}"""));
        var noManifest = Zip(dir.File("plain.zip"), ("readme.txt", "hi"));
        // The mod is valid, but the arc it targets is absent from nativePC.
        var missingArc = Zip(dir.File("font.zip"), ("manifest.json", ArcManifest), ("files/msg.gmd", "new"));

        Assert.Contains("explode", (await Assert.ThrowsAsync<InvalidDataException>(() => new ModManager().InstallMod(unknown, new Reports<ModInstallProgress>(), nativePc))).Message);
        Assert.Contains("manifest.json", (await Assert.ThrowsAsync<InvalidDataException>(() => new ModManager().InstallMod(noManifest, new Reports<ModInstallProgress>(), nativePc))).Message);
        Assert.Contains("ui/a.arc", (await Assert.ThrowsAsync<FileNotFoundException>(() => new ModManager().InstallMod(missingArc, new Reports<ModInstallProgress>(), nativePc))).Message);
    }

    [Fact]
    public async Task InstallMod_PacksAGmdCsvIntoTheArcsItNames()
    {
        using var dir = new TempDir();
        var nativePc = dir.File("nativePC");
        // Each line of the gmd holds a key and its text, separated by a tab.
        Zip(Path.Combine(nativePc, "rom/ui/a.arc"), ("ui/msg.gmd", "greet\tこんにちは\nbye\tさようなら"));
        // The CSV quotes a field holding a comma and doubled quotes; "bye" has an empty MsgEn.
        var csv = "Index,Key,MsgJp,MsgEn,GmdPath,ArcPath,ArcName,ReadIndex\n" +
                  "0,greet,こんにちは,\"Hello, \"\"friend\"\"\",ui/msg.gmd,ui/a.arc,a,0\n" +
                  "1,bye,さようなら,,ui/msg.gmd,ui/a.arc,a,1\n";
        var mod = Zip(dir.File("en.zip"), ("manifest.json", """{"name":"EN","author":"Z","arcs":[{"actions":[{"action":"packGmd","src":"gmd.csv"}]}]}"""), ("gmd.csv", csv));
        // AppSettings is static, so this setting persists for later tests in the same process.
        AppSettings.TranslationLanguage = "";

        await new ModManager().InstallMod(mod, new Reports<ModInstallProgress>(), nativePc);

        // "greet" takes the English text with its quotes unescaped; "bye" keeps the Japanese
        // because its English is empty.
        Assert.Equal("greet\tHello, \"friend\"\nbye\tさようなら", ArcFile(Path.Combine(nativePc, "rom/ui/a.arc"), "ui/msg.gmd"));
    }

    [Fact]
    public void ModStore_ListsChoosesForReplayAndRemoves()
    {
        using var dir = new TempDir();
        var modsDir = ModStore.GetModsDirectory(dir.Path);
        Zip(Path.Combine(modsDir, "a-font.zip"), ("manifest.json", ArcManifest));
        Zip(Path.Combine(modsDir, "b-english.zip"), ("manifest.json", """{"name":"EN","author":"Z","arcs":[{"actions":[{"action":"packGmd","src":"gmd.csv"}]}]}"""));
        Zip(Path.Combine(modsDir, "c-broken.zip"), ("readme.txt", "hi"));

        var mods = ModStore.Enumerate(dir.Path);

        // A zip without a manifest is still listed, under its file name.
        Assert.Equal(new[] { "Big Font", "EN", "c-broken.zip" }, mods.Select(m => m.DisplayName));
        Assert.False(mods[2].Recognized);
        // Big Font is picked when a file it touches changed, whether the file is inside an arc or
        // loose.
        Assert.Equal(new[] { "Big Font", "EN" }, ModStore.SelectForReplay(mods, ["ddon/nativePC/rom/ui/a.arc"]).Select(m => m.Name));
        Assert.Equal(new[] { "Big Font", "EN" }, ModStore.SelectForReplay(mods, ["ddon/nativePC/system/config.ini"]).Select(m => m.Name));
        // EN is picked for any changed file, since a packGmd manifest names no arc.
        Assert.Equal(new[] { "EN" }, ModStore.SelectForReplay(mods, ["ddon/nativePC/rom/other.arc"]).Select(m => m.Name));
        // Force picks every recognized mod, but never the unrecognized zip.
        Assert.Equal(new[] { "Big Font", "EN" }, ModStore.SelectForReplay(mods, [], force: true).Select(m => m.Name));

        ModStore.Remove(mods[0]);
        Assert.False(File.Exists(mods[0].ZipPath));
        // Removing a mod deletes its zip, leaving the other two.
        Assert.Equal(2, ModStore.Enumerate(dir.Path).Count);
    }

    [Fact]
    public async Task VerifyAndDownload_KeepsAFileAModWroteWhenTheServerHasANewerOne()
    {
        using var dir = new TempDir();
        var server = new FakeServer();
        server.ServeClient(DateTime.UtcNow, ("ddon/nativePC/rom/ui/a.arc", "arc", 3));
        await new ClientDownloadService(server.Client()).VerifyAndDownloadAsync(dir.Path, new Reports<DownloadProgressReport>());
        // A stored mod targets this arc, so a file a mod wrote is not replaced by a newer server
        // copy.
        Zip(Path.Combine(ModStore.GetModsDirectory(dir.Path), "font.zip"), ("manifest.json", ArcManifest));
        server.Serve(ServerConfig.ClientFilesUrl + "filelist.json", $$"""
            {"generatedAt":"{{DateTime.UtcNow:O}}","files":[{"path":"ddon/nativePC/rom/ui/a.arc","size":3,"mtime":"2026-06-01T00:00:00Z"}]}
            """);
        // The server's body "new" is 3 bytes like the local one, so the size check does not
        // trigger a download.
        server.Serve(ServerConfig.ClientFilesUrl + "ddon/nativePC/rom/ui/a.arc", "new");

        var downloaded = await new ClientDownloadService(server.Client()).VerifyAndDownloadAsync(dir.Path, new Reports<DownloadProgressReport>());

        Assert.Empty(downloaded);
        Assert.Equal("arc", File.ReadAllText(dir.File("nativePC/rom/ui/a.arc")));
    }
}
