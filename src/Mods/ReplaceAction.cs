using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Arrowgene.Ddon.Client;

namespace DDO_Launcher.Mods;

/// <summary>
/// "replace": writes the mod file "src" to "dst", inside the arc when the step has one, else to
/// nativePC/&lt;dst&gt;.
/// </summary>
public class ReplaceAction : ModAction
{
    public override string Action => "replace";

    public override void Execute(ZipArchive zip, ArcArchive arc, JsonElement action, string nativePcPath)
    {
        var src = action.GetProperty("src").GetString() ?? "";
        var dst = action.GetProperty("dst").GetString() ?? "";
        var entry = zip.GetEntry(src) ?? throw new FileNotFoundException($"The mod has no file \"{src}\".");
        using var data = new MemoryStream();
        using (var source = entry.Open())
            source.CopyTo(data);

        if (arc is not null)
        {
            arc.PutFile(dst, data.ToArray());
            return;
        }

        var target = Path.Combine(nativePcPath, dst);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllBytes(target, data.ToArray());
    }
}
