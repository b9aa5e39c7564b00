/*
 * Base for a named mod step that Execute applies using a zip, an arc archive and JSON.
 */
using System.Text.Json;
using Arrowgene.Ddon.Client;
using System.IO.Compression;

namespace DDO_Launcher.Mods;

public abstract class ModAction
{
    public abstract string Action { get; }
    public abstract void Execute(ZipArchive zip, ArcArchive arc, JsonElement action, string nativePcPath);
}
