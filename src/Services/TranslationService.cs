/*
 * Downloads a translation patch and detects whether it changed via its HTTP ETag:
 * DownloadTranslationAsync stores the response ETag in AppSettings, and CheckForUpdateAsync sends
 * a given tag as If-None-Match and returns true only when the server answers 304 Not Modified.
 */
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;

namespace DDO_Launcher.Services
{
    public class TranslationService
    {
        private readonly HttpClient _http;

        public TranslationService(HttpClient http)
        {
            _http = http;
        }

        public async Task<Stream> DownloadTranslationAsync(string url)
        {
            // The whole body is read before this returns, so a broken download throws here. The
            // caller owns the returned stream.
            var response = await _http.GetAsync(url);
            response.EnsureSuccessStatusCode();

            var etag = response.Headers.ETag?.ToString();
            if (!string.IsNullOrEmpty(etag))
            {
                // Saved only once the whole body has arrived.
                AppSettings.InstalledTranslationPatchETag = etag;
                AppSettings.Save();
            }

            return await response.Content.ReadAsStreamAsync();
        }

        public async Task<bool> CheckForUpdateAsync(string url, string etag)
        {
            // No tag means nothing to compare, so false is returned without sending a request.
            if (string.IsNullOrEmpty(etag)) return false;

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.IfNoneMatch.Add(new System.Net.Http.Headers.EntityTagHeaderValue(etag));
                
                // Only the headers are awaited, because the status code alone decides the result.
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                return response.StatusCode == System.Net.HttpStatusCode.NotModified;
            }
            catch
            {
                // Any failure, including a network error, yields false.
                return false;
            }
        }
    }
}
