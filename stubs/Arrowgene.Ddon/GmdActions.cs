// Stand-in for Arrowgene.Ddon.Client.GmdActions of the game server project's client-file library,
// which no registry serves. It has only Pack and its progress report. The real library writes the
// game's binary .gmd format; here a .gmd file is UTF-8 text with one message a line as
// "key<TAB>text" (a line break inside a text is written as \n, a backslash as \\), and the line
// number from 0 is the message's ReadIndex. Arcs are read and written through the stand-in ArcArchive.
using System.Text;
using Arrowgene.Ddon.Shared.Csv;

namespace Arrowgene.Ddon.Client
{
    public static class GmdActions
    {
        public class PackProgressReport
        {
            public PackProgressReport(int current, int total, string path)
            {
                Current = current;
                Total = total;
                Path = path;
            }

            public int Current { get; }
            public int Total { get; }
            public string Path { get; }
        }

        /// <summary>
        /// Writes the translated texts of <paramref name="entries"/> into the .gmd files of the arcs
        /// under <paramref name="romDir"/>. "English" takes MsgEn and "Japanese" MsgJp; an empty text
        /// leaves the message as it was. Arcs that are missing or unreadable do not stop the others:
        /// at the end one exception names each of them on a line "• &lt;ArcPath&gt;".
        /// </summary>
        public static void Pack(List<GmdCsv.Entry> entries, string romDir, string language, IProgress<PackProgressReport>? progress)
        {
            Func<GmdCsv.Entry, string> textOf = language switch
            {
                "English" => e => e.MsgEn,
                "Japanese" => e => e.MsgJp,
                _ => throw new ArgumentException($"Unsupported language \"{language}\".", nameof(language)),
            };
            if (!Directory.Exists(romDir))
                throw new DirectoryNotFoundException($"The rom folder \"{romDir}\" does not exist.");

            var total = entries.Count;
            var done = 0;
            var failedArcs = new List<string>();
            foreach (var arcEntries in entries.GroupBy(e => e.ArcPath, StringComparer.OrdinalIgnoreCase))
            {
                var current = done;
                try
                {
                    var arc = ArcArchive.Open(Path.Combine(romDir, arcEntries.Key));
                    foreach (var gmdEntries in arcEntries.GroupBy(e => e.GmdPath, StringComparer.OrdinalIgnoreCase))
                    {
                        var data = arc.GetFile(gmdEntries.Key);
                        if (data == null)
                            continue;
                        var byKey = gmdEntries.ToLookup(e => e.Key);
                        var lines = Encoding.UTF8.GetString(data).Split('\n');
                        for (var index = 0; index < lines.Length; index++)
                        {
                            var tab = lines[index].IndexOf('\t');
                            if (tab < 0)
                                continue;
                            var key = lines[index][..tab];
                            var withKey = byKey[key].ToList();
                            var entry = withKey.Count == 1
                                ? withKey[0]
                                : withKey.FirstOrDefault(e => e.ReadIndex == index)
                                  ?? gmdEntries.FirstOrDefault(e => e.ReadIndex == index);
                            if (entry == null)
                                continue;
                            var text = textOf(entry);
                            if (!string.IsNullOrEmpty(text))
                                lines[index] = key + "\t" + text.Replace("\\", "\\\\").Replace("\r", "").Replace("\n", "\\n");
                            progress?.Report(new PackProgressReport(Math.Min(++current, total), total, arcEntries.Key));
                        }
                        arc.PutFile(gmdEntries.Key, Encoding.UTF8.GetBytes(string.Join('\n', lines)));
                    }
                    arc.Save();
                }
                catch (Exception)
                {
                    failedArcs.Add(arcEntries.Key);
                }
                done += arcEntries.Count();
            }

            if (failedArcs.Count > 0)
                throw new IOException($"{failedArcs.Count} arc(s) could not be patched:\n" +
                                      string.Join("\n", failedArcs.Select(a => "• " + a)));
        }
    }
}
