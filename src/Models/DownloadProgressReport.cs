/*
 * Carries one progress update for a download: a status line, a Current/Total pair on a 0–100 scale
 * by default, and raw byte counts with preformatted text.
 */
namespace DDO_Launcher.Models
{
    public class DownloadProgressReport
    {
        public string StatusText { get; set; } = "";
        public double Current { get; set; }
        public double Total { get; set; } = 100;
        public string BytesText { get; set; } = "";
        public bool IsFileStart { get; set; }
        public long BytesCurrent { get; set; }
        public long BytesTotal { get; set; }
        public DownloadProgressReport()
        {
        }
    }
}
