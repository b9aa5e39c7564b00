using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Arrowgene.Ddon.Client;

namespace DDO_Launcher.Mods;

/// <summary>
/// Applies a mod zip: reads its manifest.json (name, author, arcs[]) and runs each step's actions,
/// on the arc nativePC/rom/&lt;arc&gt; when the step names one, else per file.
/// </summary>
public class ModManager
{
    private static readonly Dictionary<string, ModAction> Actions =
        new ModAction[] { new ReplaceAction(), new PackGmdAction() }.ToDictionary(a => a.Action);

    /// <summary>
    /// Runs off the calling thread. A null <paramref name="nativePcPath"/> means the nativePC folder
    /// beside the launcher.
    /// </summary>
    public Task InstallMod(string zipPath, IProgress<ModInstallProgress> progress, string? nativePcPath) => Task.Run(() =>
    {
        var nativePc = nativePcPath ?? Path.Combine(AppContext.BaseDirectory, "nativePC");
        using var zip = ZipFile.OpenRead(zipPath);
        var manifestEntry = zip.GetEntry("manifest.json")
            ?? throw new InvalidDataException($"\"{Path.GetFileName(zipPath)}\" has no manifest.json.");
        using var manifestStream = manifestEntry.Open();
        using var manifest = JsonDocument.Parse(manifestStream);
        var root = manifest.RootElement;
        progress.Report(new ModInstallProgress
        {
            Name = root.GetProperty("name").GetString() ?? "",
            Author = root.GetProperty("author").GetString() ?? "",
        });

        foreach (var step in root.GetProperty("arcs").EnumerateArray())
        {
            var arcFile = step.TryGetProperty("arc", out var arcProp) ? arcProp.GetString() : null;
            ArcArchive? arc = null;
            if (!string.IsNullOrEmpty(arcFile))
            {
                var arcPath = Path.Combine(nativePc, "rom", arcFile);
                if (!File.Exists(arcPath))
                    throw new FileNotFoundException($"The mod changes \"{arcFile}\", which is not in {Path.Combine(nativePc, "rom")}.");
                arc = ArcArchive.Open(arcPath);
            }

            foreach (var action in step.GetProperty("actions").EnumerateArray())
            {
                var name = action.TryGetProperty("action", out var nameProp) ? nameProp.GetString() : null;
                if (name is null || !Actions.TryGetValue(name, out var modAction))
                    throw new InvalidDataException($"The mod uses an unknown action \"{name}\".");
                modAction.Execute(zip, arc!, action, nativePc);
            }

            arc?.Save();
        }
    });
}
