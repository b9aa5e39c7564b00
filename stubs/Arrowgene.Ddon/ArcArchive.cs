// Stand-in for Arrowgene.Ddon.Client.ArcArchive of the game server project's client-file library,
// which no registry serves. The real class reads the game's own .arc format; this one stores an
// .arc as a zip file with one entry per archived file, named by its path inside the arc, and has
// only the members that the launcher calls.
using System.IO.Compression;

namespace Arrowgene.Ddon.Client
{
    /// <summary>
    /// An .arc file held in memory: read the files it holds by path, replace or add one, save it.
    /// </summary>
    public class ArcArchive
    {
        private readonly Dictionary<string, byte[]> _files = new(StringComparer.OrdinalIgnoreCase);
        private readonly string _path;

        private ArcArchive(string path)
        {
            _path = path;
        }

        /// <summary>Reads the whole arc at <paramref name="path"/>; throws when it is missing or unreadable.</summary>
        public static ArcArchive Open(string path)
        {
            var arc = new ArcArchive(path);
            using var zip = ZipFile.OpenRead(path);
            foreach (var entry in zip.Entries)
            {
                using var source = entry.Open();
                using var data = new MemoryStream();
                source.CopyTo(data);
                arc._files[Normalize(entry.FullName)] = data.ToArray();
            }
            return arc;
        }

        /// <summary>The file at <paramref name="path"/> inside the arc, or null when it holds none.</summary>
        public byte[]? GetFile(string path) => _files.GetValueOrDefault(Normalize(path));

        /// <summary>Replaces the file at <paramref name="path"/>, or adds it.</summary>
        public void PutFile(string path, byte[] data) => _files[Normalize(path)] = data;

        /// <summary>Writes the arc back to the file it was opened from.</summary>
        public void Save()
        {
            var tmpPath = _path + ".tmp";
            using (var zip = ZipFile.Open(tmpPath, ZipArchiveMode.Create))
            {
                foreach (var (name, data) in _files)
                {
                    using var target = zip.CreateEntry(name).Open();
                    target.Write(data);
                }
            }
            File.Move(tmpPath, _path, overwrite: true);
        }

        private static string Normalize(string path) => path.Replace('\\', '/').TrimStart('/');
    }
}
