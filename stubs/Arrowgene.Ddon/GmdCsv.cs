// Stand-in for Arrowgene.Ddon.Shared.Csv.GmdCsv of the game server project's client-file library,
// which no registry serves. It holds only what the launcher calls: Read and the Entry fields that
// the launcher and GmdActions.Pack use. Unlike the real reader it keeps no other column.
using System.Text;

namespace Arrowgene.Ddon.Shared.Csv
{
    /// <summary>
    /// Reads a translation file (gmd.csv): a header row, then the columns Index, Key, MsgJp, MsgEn,
    /// GmdPath, ArcPath, ArcName, ReadIndex. Quoted fields may hold commas, line breaks and "" for a
    /// quote. Rows whose Index or ReadIndex is not a number are skipped.
    /// </summary>
    public class GmdCsv
    {
        public class Entry
        {
            public string Key { get; set; } = "";
            public string MsgJp { get; set; } = "";
            public string MsgEn { get; set; } = "";
            public string GmdPath { get; set; } = "";
            public string ArcPath { get; set; } = "";
            public int ReadIndex { get; set; }
        }

        public List<Entry> Read(Stream stream)
        {
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var entries = new List<Entry>();
            foreach (var row in ReadRows(reader.ReadToEnd()))
            {
                if (row.Count < 8 || !int.TryParse(row[0], out _) || !int.TryParse(row[7], out var readIndex))
                    continue;
                entries.Add(new Entry
                {
                    Key = row[1],
                    MsgJp = row[2],
                    MsgEn = row[3],
                    GmdPath = row[4],
                    ArcPath = row[5],
                    ReadIndex = readIndex,
                });
            }
            return entries;
        }

        private static IEnumerable<List<string>> ReadRows(string text)
        {
            var row = new List<string>();
            var field = new StringBuilder();
            var quoted = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (quoted)
                {
                    if (c != '"')
                        field.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"')
                        field.Append(text[++i]);
                    else
                        quoted = false;
                }
                else if (c == '"')
                    quoted = true;
                else if (c == ',')
                {
                    row.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\n')
                {
                    row.Add(field.ToString().TrimEnd('\r'));
                    field.Clear();
                    yield return row;
                    row = new List<string>();
                }
                else
                    field.Append(c);
            }
            if (field.Length > 0 || row.Count > 0)
            {
                row.Add(field.ToString().TrimEnd('\r'));
                yield return row;
            }
        }
    }
}
