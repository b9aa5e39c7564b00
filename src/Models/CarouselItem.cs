/*
 * Holds one news carousel entry: its date, title and body text, links to its article and image,
 * and a slot for an already-loaded bitmap of that image.
 */
using System.Windows.Media.Imaging;

namespace DDO_Launcher.Models
{
    public class CarouselItem
    {
        public string Date { get; set; } = "";
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
        public string NewsUrl { get; set; } = "";
        public string ImageUrl { get; set; } = "";
        public BitmapImage? CachedImage { get; set; }
        public CarouselItem()
        {
        }

        /// <summary>
        /// NewsUrl is optional here and defaults to empty, matching its property initializer.
        /// </summary>
        public CarouselItem(string date, string title, string body, string imageUrl, string newsUrl = "")
        {
            Date = date;
            Title = title;
            Body = body;
            ImageUrl = imageUrl;
            NewsUrl = newsUrl;
        }
    }
}
