/*
 * Hands out one API client per public API key, building it on first request and reusing it
 * afterwards. Each new client gets its own named HTTP client with the timeout resolved for that
 * key, and every client shares one cache.
 */
using System.Collections.Concurrent;
using Dalnonix.Cms.Odp.Configuration;

namespace Dalnonix.Cms.Odp.Services;

public class OdpApiClientFactory : IOdpApiClientFactory
{
    private readonly OdpOptionsResolver _optionsResolver;
    private readonly OdpMemoryCache _cache;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Keys are compared exactly (ordinal). Nothing here removes an entry, so a client is kept for
    /// as long as the factory exists.
    /// </summary>
    private readonly ConcurrentDictionary<string, IOdpApiClient> _clients = new();

    public OdpApiClientFactory(OdpOptionsResolver optionsResolver, OdpMemoryCache cache, IHttpClientFactory httpClientFactory)
    {
        _optionsResolver = optionsResolver;
        _cache = cache;
        _httpClientFactory = httpClientFactory;
    }

    public IOdpApiClient GetClient(string publicApiKey)
    {
        // If two threads ask for a new key at once, CreateClient may run twice, but only one
        // result is stored and both callers receive it.
        return _clients.GetOrAdd(publicApiKey, CreateClient);
    }

    private IOdpApiClient CreateClient(string publicApiKey)
    {
        var resolved = _optionsResolver.ResolveByPublicApiKey(publicApiKey);
        var httpClient = _httpClientFactory.CreateClient("OdpApiClient:" + resolved.PublicApiKey);
        httpClient.Timeout = TimeSpan.FromSeconds(resolved.ApiTimeoutSeconds);
        return new OdpApiClient(httpClient, _cache, resolved);
    }
}
