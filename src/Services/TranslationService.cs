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
            // ResponseHeadersRead lets the caller stream the body. The caller owns the returned
            // stream.
            var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // ToString keeps the surrounding quotes, which is the form CheckForUpdateAsync hands
            // back to EntityTagHeaderValue.
            var etag = response.Headers.ETag?.ToString();
            if (!string.IsNullOrEmpty(etag))
            {
                // Saved as soon as the headers arrive, before any of the body is read.
                AppSettings.InstalledTranslationPatchETag = etag;
                AppSettings.Save();
            }

            return await response.Content.ReadAsStreamAsync();
        }

        public async Task<bool> CheckForUpdateAsync(string url, string etag)
        {
            // Returns true only on 304 Not Modified. A missing ETag or any error gives false.
            if (string.IsNullOrEmpty(etag)) return false;

            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.IfNoneMatch.Add(new System.Net.Http.Headers.EntityTagHeaderValue(etag));
                
                var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                return response.StatusCode == System.Net.HttpStatusCode.NotModified;
            }
            catch
            {
                return false;
            }
        }
    }
}
