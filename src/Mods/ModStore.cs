/*
 * Manages mod zip archives kept in a mods folder under the game install directory: copying them
 * in, listing and reading them, deleting them, and choosing which must be applied again after
 * client files change. Reading opens each archive's manifest.json and records the client paths the
 * mod writes as its footprint. SelectForReplay compares those footprints with changed paths after
 * both pass through NormalizePath, so they meet in one form. Archives that cannot be read are
 * still listed, marked unrecognized with an error text.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace DDO_Launcher.Mods
{
    public static class ModStore
    {
        public const string FolderName = "mods";

        public static string GetModsDirectory(string installDir)
        {
            return Path.Combine(installDir, FolderName);
        }

        /// <summary>
        /// Copies the zip into the mods folder under its own file name, replacing any archive of
        /// that name, and returns the destination path.
        /// </summary>
        public static string Save(string installDir, string sourceZipPath)
        {
            string modsDir = GetModsDirectory(installDir);
            Directory.CreateDirectory(modsDir);

            string destinationPath = Path.Combine(modsDir, Path.GetFileName(sourceZipPath));

            // Skips the copy when source and destination are the same file, comparing full paths
            // case-insensitively, so an archive already in the mods folder is not copied onto
            // itself.
            if (!Path.GetFullPath(sourceZipPath).Equals(Path.GetFullPath(destinationPath), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(sourceZipPath, destinationPath, overwrite: true);
            }

            return destinationPath;
        }

        /// <summary>
        /// Returns an empty list when the folder is missing; otherwise one entry per .zip, ordered
        /// by file name ignoring case, including archives that fail to read.
        /// </summary>
        public static List<InstalledMod> Enumerate(string installDir)
        {
            List<InstalledMod> mods = new List<InstalledMod>();

            string modsDir = GetModsDirectory(installDir);
            if (!Directory.Exists(modsDir))
            {
                return mods;
            }

            foreach (string zipFile in Directory.GetFiles(modsDir, "*.zip").OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                mods.Add(Read(zipFile));
            }

            return mods;
        }

        /// <summary>
        /// A failed delete is caught and ignored, so the archive can still show up in a later
        /// Enumerate.
        /// </summary>
        public static void Remove(InstalledMod mod)
        {
            try
            {
                if (File.Exists(mod.ZipPath))
                {
                    File.Delete(mod.ZipPath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Brings a path to a forward-slash form rooted at nativePC/. Example:
        /// "\client\nativePC\rom\a.arc" becomes "client/nativePC/rom/a.arc", then loses its first
        /// segment to give "nativePC/rom/a.arc"; "rom/a.arc" becomes "a.arc"; "a.arc" with no slash
        /// stays as is.
        /// </summary>
        public static string NormalizePath(string path)
        {
            string normalized = path.Replace('\\', '/').TrimStart('/');
            if (!normalized.StartsWith("nativePC/", StringComparison.OrdinalIgnoreCase))
            {
                int directorySeparator = normalized.IndexOf('/');
                if (directorySeparator >= 0)
                {
                    normalized = normalized.Substring(directorySeparator + 1);
                }
            }

            return normalized;
        }

        /// <summary>
        /// Returns every recognized mod when force is set, otherwise only those marked AlwaysReplay
        /// or whose footprint shares a path with the changed paths; unrecognized mods are never
        /// returned.
        /// </summary>
        public static List<InstalledMod> SelectForReplay(IEnumerable<InstalledMod> mods, IEnumerable<string> changedPaths, bool force = false)
        {
            IEnumerable<InstalledMod> recognized = mods.Where(m => m.Recognized);

            if (force)
            {
                return recognized.ToList();
            }

            // Footprint entries are stored normalized, so changed paths must be too:
            // "nativePC\rom\x.arc" becomes "nativePC/rom/x.arc" and then matches regardless of
            // case.
            HashSet<string> changed = new HashSet<string>(changedPaths.Select(NormalizePath), StringComparer.OrdinalIgnoreCase);

            return recognized
                .Where(m => m.AlwaysReplay || m.Footprint.Overlaps(changed))
                .ToList();
        }

        /// <summary>
        /// Needs a root-level manifest.json with string name and author and an arcs array whose
        /// items each have an actions property; a missing property or wrong value type throws and
        /// ends in the catch.
        /// </summary>
        private static InstalledMod Read(string zipPath)
        {
            InstalledMod mod = new InstalledMod { ZipPath = zipPath };

            try
            {
                using (FileStream stream = File.OpenRead(zipPath))
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    using (Stream manifestStream = (archive.GetEntry("manifest.json") ?? throw new Exception("manifest.json not found")).Open())
                    using (JsonDocument document = JsonDocument.Parse(manifestStream))
                    {
                        JsonElement root = document.RootElement;
                        mod.Name = root.GetProperty("name").GetString() ?? "";
                        mod.Author = root.GetProperty("author").GetString() ?? "";
                        // Set before arcs are walked; a failure inside the loop resets it to false
                        // in the catch, while footprint paths added so far stay in the set.
                        mod.Recognized = true;

                        foreach (JsonElement arc in root.GetProperty("arcs").EnumerateArray())
                        {
                            JsonElement actions = arc.GetProperty("actions");
                            string? arcFile = arc.TryGetProperty("arc", out JsonElement arcProp) ? arcProp.GetString() : null;

                            // An arc item without an arc name lists loose-file actions: a packGmd
                            // action marks the mod to replay on any change, and other actions with
                            // a dst add that destination under nativePC/.
                            if (string.IsNullOrEmpty(arcFile))
                            {
                                foreach (JsonElement action in actions.EnumerateArray())
                                {
                                    if (action.TryGetProperty("action", out JsonElement actionProp) && actionProp.GetString() == "packGmd")
                                    {
                                        mod.AlwaysReplay = true;
                                    }
                                    else if (action.TryGetProperty("dst", out JsonElement dstProp))
                                    {
                                        string? destination = dstProp.GetString();
                                        if (destination != null)
                                        {
                                            // Example: dst "rom/ui/x.gmd" gives
                                            // "nativePC/rom/ui/x.gmd", which NormalizePath leaves
                                            // unchanged.
                                            mod.Footprint.Add(NormalizePath("nativePC/" + destination));
                                        }
                                    }
                                }

                                continue;
                            }

                            // Example: arc "a.arc" gives "nativePC/rom/a.arc".
                            mod.Footprint.Add(NormalizePath("nativePC/rom/" + arcFile));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                mod.Recognized = false;
                // The exception's message is kept so the user can see why the archive was
                // rejected.
                mod.Error = "Not a recognized mod archive (" + e.Message + ")";
            }

            return mod;
        }
    }

    /// <summary>
    /// Describes one archive found in the mods folder, as filled in by ModStore.Read.
    /// </summary>
    public class InstalledMod
    {
        /// <summary>The installed zip archive.</summary>
        public string ZipPath { get; set; } = "";

        /// <summary>Name from the mod's manifest.json.</summary>
        public string Name { get; set; } = "";

        public string Author { get; set; } = "";

        /// <summary>True when the archive holds a readable manifest.json.</summary>
        public bool Recognized { get; set; }

        /// <summary>True for mods with a packGmd action; these replay whatever files changed.</summary>
        public bool AlwaysReplay { get; set; }

        /// <summary>Client paths (e.g. "nativePC/rom/...") the mod writes when it applies.</summary>
        public HashSet<string> Footprint { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Read sets it only when reading failed.
        /// </summary>
        public string? Error { get; set; }

        public string FileName => Path.GetFileName(ZipPath);

        /// <summary>
        /// Falls back to the zip file name for unrecognized archives or a manifest with an empty
        /// name.
        /// </summary>
        public string DisplayName => Recognized && !string.IsNullOrEmpty(Name) ? Name : FileName;
    }
}
