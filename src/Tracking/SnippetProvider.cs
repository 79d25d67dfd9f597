/*
 * Fetches an instance's tracking snippet: a GET of the snippet URL with the OdpSnippetProvider
 * HTTP client, cut at the fetch timeout, whose JSON reply holds the snippet HTML under "snippet".
 * The HTML is cached for the cache timeout. A failed fetch or a reply without a snippet is logged
 * and gives null.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Dalnonix.Cms.Odp.Services;

namespace Dalnonix.Cms.Odp.Tracking;

public class SnippetProvider : ISnippetProvider
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly OdpMemoryCache _cache;
    private readonly ILogger<SnippetProvider> _logger;

    public SnippetProvider(IHttpClientFactory httpClientFactory, OdpMemoryCache cache, ILogger<SnippetProvider> logger)
    {
        _httpClientFactory = httpClientFactory;
        _cache = cache;
        _logger = logger;
    }

    public async Task<string?> GetSnippetHtmlAsync(string snippetUrl, int cacheTimeoutSeconds, int snippetTimeoutSeconds)
    {
        var key = "odp:snippet:" + snippetUrl;
        if (_cache.TryGetValue(key, out string? cached))
        {
            return cached;
        }

        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(snippetTimeoutSeconds));
            var reply = await _httpClientFactory.CreateClient("OdpSnippetProvider")
                .GetFromJsonAsync<SnippetReply>(snippetUrl, timeout.Token);
            if (string.IsNullOrEmpty(reply?.Snippet))
            {
                _logger.LogWarning("ODP snippet reply from {SnippetUrl} holds no snippet", snippetUrl);
                return null;
            }

            _cache.Set(key, reply.Snippet, new MemoryCacheEntryOptions
            {
                Size = 1,
                AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(cacheTimeoutSeconds)
            });
            return reply.Snippet;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ODP snippet fetch from {SnippetUrl} failed", snippetUrl);
            return null;
        }
    }

    private record SnippetReply(string? Snippet);
}
