namespace DDO_Launcher.Models
{
    /// <summary>
    /// One entry of the news API's JSON list.
    /// </summary>
    public class NewsItem
    {
        public string Date { get; set; } = "";
        public string Title { get; set; } = "";
        public string Blurb { get; set; } = "";
        public string Image { get; set; } = "";
        public string Url { get; set; } = "";
    }
}
