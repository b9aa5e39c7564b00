using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Arrowgene.Ddon.Client;
using Arrowgene.Ddon.Shared.Csv;
using DDO_Launcher.Services;

namespace DDO_Launcher.Mods;

/// <summary>
/// "packGmd": packs the mod's gmd.csv "src" into nativePC/rom in the translation language, else
/// English.
/// </summary>
public class PackGmdAction : ModAction
{
    /// <summary>
    /// The action name the mod manifest uses to pick this action.
    /// </summary>
    public override string Action => "packGmd";

    public override void Execute(ZipArchive zip, ArcArchive arc, JsonElement action, string nativePcPath)
    {
        // A JSON null "src" becomes an empty name, so the lookup below reports it as a missing
        // file.
        var src = action.GetProperty("src").GetString() ?? "";
        var entry = zip.GetEntry(src) ?? throw new FileNotFoundException($"The mod has no file \"{src}\".");
        List<GmdCsv.Entry> entries;
        using (var stream = entry.Open())
            entries = new GmdCsv().Read(stream);

        // An unset or empty translation language packs the English text column.
        var language = string.IsNullOrEmpty(AppSettings.TranslationLanguage) ? "English" : AppSettings.TranslationLanguage;
        GmdActions.Pack(entries, Path.Combine(nativePcPath, "rom"), language, null);
    }
}
