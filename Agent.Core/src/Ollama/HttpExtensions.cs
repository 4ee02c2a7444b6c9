/*
 * Helpers for JSON over HTTP. They build a POST request with a JSON body, deserialize a JSON
 * string, probe a URL with GET, and stream a response line by line. A request from JsonRequest can
 * be passed to ReadStreamLinesAsync to read the reply as it arrives.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Agent.Core.Ollama
{
    public static class HttpExtensions
    {
        public static HttpRequestMessage JsonRequest<T>(string url, T body) =>
            new(HttpMethod.Post, url) { Content = JsonContent.Create(body) };

        public static T? Deserialize<T>(this string json) =>
            JsonSerializer.Deserialize<T>(json);

        public static async Task<bool> IsReachableAsync(this HttpClient http, string url)
        {
            // Any exception, such as a refused connection, yields false instead of propagating.
            try
            {
                using var response = await http.GetAsync(url);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public static async IAsyncEnumerable<string> ReadStreamLinesAsync(this HttpClient http, HttpRequestMessage request)
        {
            // ResponseHeadersRead lets lines be yielded while the body is still arriving.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            using var stream = await response.Content.ReadAsStreamAsync();
            using var reader = new StreamReader(stream);
            while (!reader.EndOfStream)
            { 
                var line = await reader.ReadLineAsync();
                // Blank or whitespace-only lines are dropped, so callers see only lines with
                // content.
                if (string.IsNullOrWhiteSpace(line)) continue;
                yield return line;
            }
        }
    }
}
