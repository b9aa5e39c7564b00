/*
 * Tests TranslationService against one route that answers 304 Not Modified when If-None-Match
 * carries "v2" and otherwise sends a small CSV body tagged "v2". A download is expected to store
 * the response ETag in AppSettings.InstalledTranslationPatchETag only once the body has been read
 * in full. CheckForUpdateAsync is expected to return true only on a 304.
 */
using System.Net;
using DDO_Launcher.Services;

namespace DDO_Launcher.Tests;

/// <summary>
/// The translation status: the ETag stored on install and the check against it.
/// </summary>
public class TranslationServiceTests
{
    private const string Url = "https://translations.example/English/gmd.csv";

    private static FakeServer TranslationServer()
    {
        var server = new FakeServer();
        server.Routes[Url] = request => request.Headers.IfNoneMatch.Any(t => t.Tag == "\"v2\"")
            ? new HttpResponseMessage(HttpStatusCode.NotModified)
            : new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("Index,Key\n"),
                Headers = { ETag = new System.Net.Http.Headers.EntityTagHeaderValue("\"v2\"") },
            };
        return server;
    }

    [Fact]
    public async Task DownloadTranslation_ReturnsTheBodyAndStoresItsETag()
    {
        var service = new TranslationService(TranslationServer().Client());

        using var body = new StreamReader(await service.DownloadTranslationAsync(Url));

        Assert.Equal("Index,Key\n", body.ReadToEnd());
        Assert.Equal("\"v2\"", AppSettings.InstalledTranslationPatchETag);
        // Passing the ETag that was just stored sends If-None-Match "v2", so the route answers 304
        // and the check is true.
        Assert.True(await service.CheckForUpdateAsync(Url, AppSettings.InstalledTranslationPatchETag));

        // A body that breaks off after the headers leaves the installed ETag as it was.
        var broken = new FakeServer();
        broken.Routes[Url] = _ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new BrokenBody(),
            Headers = { ETag = new System.Net.Http.Headers.EntityTagHeaderValue("\"v3\"") },
        };
        await Assert.ThrowsAnyAsync<Exception>(() => new TranslationService(broken.Client()).DownloadTranslationAsync(Url));
        // AppSettings is static, so this still reads the "v2" set by the download earlier in this
        // same test. The failed "v3" download must leave it as it was.
        Assert.Equal("\"v2\"", AppSettings.InstalledTranslationPatchETag);
    }

    [Fact]
    public async Task CheckForUpdate_IsFalseUnlessTheServerAnswersNotModified()
    {
        var service = new TranslationService(TranslationServer().Client());

        // None of these cases gets a 304. A stale or empty tag gets the 200 branch, and an
        // unrouted URL gets no match. A throwing handler shows that the check turns transport
        // errors into false.
        Assert.False(await service.CheckForUpdateAsync(Url, "\"v1\""));
        Assert.False(await service.CheckForUpdateAsync(Url, ""));
        Assert.False(await service.CheckForUpdateAsync("https://translations.example/missing.csv", "\"v2\""));
        Assert.False(await new TranslationService(new HttpClient(new FailingHandler())).CheckForUpdateAsync(Url, "\"v2\""));
    }

    private sealed class BrokenBody : HttpContent
    {
        /// <summary>
        /// Fails only when the content is copied, so the status and ETag header arrive first and
        /// the error comes while the body is read.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            throw new IOException("connection reset");

        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }
    }

    private sealed class FailingHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            throw new HttpRequestException("unreachable");
    }
}
