using System.Net.Http;
using System.Text.Json;
using DDO_Launcher.Models;

namespace DDO_Launcher.Services;

/// <summary>
/// Fetches launcher news as a JSON list of <see cref="NewsItem"/>
/// (date, title, blurb, image, url).
/// </summary>
public class NewsService
{
    private readonly HttpClient _http;

    public NewsService(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// Fetches the most recent news items and maps them for the carousel.
    /// Returns an empty list on any failure, leaving the carousel on its default slides.
    /// </summary>
    public async Task<List<CarouselItem>> FetchLatestNewsItemsAsync(int count = 3)
    {
        try
        {
            var jsonResponse = await _http.GetStringAsync(ServerConfig.NewsApiUrl);

            // Case-insensitive so camelCase JSON keys still bind to the NewsItem properties.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var items = JsonSerializer.Deserialize<List<NewsItem>>(jsonResponse, options);

            // A JSON null body or an empty array falls through to the empty list.
            if (items is { Count: > 0 })
            {
                // Takes the first count items in the order the server sent them; no sorting
                // happens here.
                return items
                    .Take(count)
                    .Select(n => new CarouselItem(n.Date, n.Title, n.Blurb, n.Image, n.Url))
                    .ToList();
            }
        }
        catch (HttpRequestException)
        {
            // Ignore network errors
        }
        catch (JsonException)
        {
            // Ignore parsing errors
        }
        catch (Exception)
        {
            // Ignore general errors
        }

        // Also reached after any exception, because the last catch takes every Exception.
        return [];
    }
}
