/*
 * Checks whether a URL exists by sending a HEAD request through one shared static HttpClient and
 * reading only the headers. Only status 200 counts as existing, network errors and cancellation
 * surface as exceptions.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.WPF.Helpers
{
    public static class UrlExistenceChecker
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        public static async Task<bool> FileExistsAsync(string url, CancellationToken cancellationToken = default)
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            return response.StatusCode == HttpStatusCode.OK;
        }
    }
}
