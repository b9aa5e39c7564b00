/*
 * Checks NewsService against a FakeServer that serves a fixed body at the news API URL: a JSON
 * list is cut to the requested count and mapped in the order served, and any other body gives no
 * cards.
 */
using DDO_Launcher.Services;

namespace DDO_Launcher.Tests;

public class NewsServiceTests
{
    [Fact]
    public async Task FetchLatestNewsItems_MapsTheFirstItemsInServerOrder()
    {
        var server = new FakeServer();
        server.Serve(ServerConfig.NewsApiUrl, """
            [{"date":"2026-12-01","title":"Second","blurb":"b2","image":"https://img/2.png","url":"https://news/2"},
             {"date":"2026-12-05","title":"First","blurb":"b1","image":"","url":"https://news/1"},
             {"date":"2026-11-01","title":"Third","blurb":"b3","image":"","url":""}]
            """);

        var cards = await new NewsService(server.Client()).FetchLatestNewsItemsAsync(2);

        // Dates are not sorted: "Second" (12-01) stays ahead of "First" (12-05), and the count of
        // 2 drops "Third".
        Assert.Equal(new[] { "Second", "First" }, cards.Select(c => c.Title));
        var card = cards[0];
        Assert.Equal(("2026-12-01", "b2", "https://img/2.png", "https://news/2"), (card.Date, card.Body, card.ImageUrl, card.NewsUrl));
    }

    [Fact]
    public async Task FetchLatestNewsItems_GivesNoCardsOnABodyThatIsNotTheList()
    {
        var server = new FakeServer();
        server.Serve(ServerConfig.NewsApiUrl, """{"error":"maintenance"}""");

        Assert.Empty(await new NewsService(server.Client()).FetchLatestNewsItemsAsync());
    }
}
