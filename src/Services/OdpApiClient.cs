/*
 * GraphQL client for one instance. It posts queries to {ApiBaseUrl}/graphql with the private key
 * as the x-api-key header, caches audience lists and membership answers, and turns GraphQL errors
 * and failed HTTP calls into OdpGraphQlException. After ApiCircuitBreakerFailureThreshold failed
 * calls in a row it stops calling the API for ApiCircuitBreakerDurationSeconds; calls in that time
 * fail at once.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Dalnonix.Cms.Odp.Configuration;
using Dalnonix.Cms.Odp.Services.GraphQL;
using Dalnonix.Cms.Odp.Services.Models;

namespace Dalnonix.Cms.Odp.Services;

public class OdpApiClient : IOdpApiClient
{
    /// <summary>
    /// This query takes no variables, so QueryAsync is called with null for them.
    /// </summary>
    private const string AudiencesQuery = "{ audiences { edges { node { id name size } } } }";
    private const string MembershipQuery =
        "query($identifiers: [IdentifierInput!]!, $audienceIds: [String!]!) " +
        "{ audienceMembership(identifiers: $identifiers, audienceIds: $audienceIds) }";

    /// <summary>
    /// Web defaults write the request's property names in camel case and read the reply's "data"
    /// and "errors" without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly OdpMemoryCache _cache;
    private readonly ResolvedInstanceOptions _options;
    /// <summary>
    /// Guards both _failuresInARow and _breakerOpenUntil, which every call on this client object
    /// shares.
    /// </summary>
    private readonly object _breakerLock = new();
    private int _failuresInARow;
    /// <summary>
    /// MinValue means the breaker starts closed, because the current time is always later.
    /// </summary>
    private DateTimeOffset _breakerOpenUntil = DateTimeOffset.MinValue;

    public OdpApiClient(HttpClient httpClient, OdpMemoryCache cache, ResolvedInstanceOptions options)
    {
        _httpClient = httpClient;
        _cache = cache;
        _options = options;
    }

    public Task<IReadOnlyList<OdpAudience>> GetAudiencesAsync(CancellationToken ct = default)
    {
        // The key includes the public key, so instances never share an audience list.
        return GetCachedAsync<IReadOnlyList<OdpAudience>>(
            $"odp:audiences:{_options.PublicApiKey}",
            _options.AudiencesCacheTimeoutSeconds,
            async () => (await QueryAsync<AudiencesData>(AudiencesQuery, null, ct)).Audiences.Edges.Select(e => e.Node).ToList());
    }

    public Task<IReadOnlySet<string>> CheckAudienceMembershipAsync(IReadOnlyDictionary<string, string> identifiers, IEnumerable<string> audienceIds, CancellationToken ct = default)
    {
        // Sorting the audience ids and the identifiers ordinally makes the cache key independent
        // of input order: {vuid=v1} with ids [b, a] gives "odp:membership:K:vuid=v1:a,b" for
        // public key K.
        var ids = audienceIds.Order(StringComparer.Ordinal).ToList();
        var fields = identifiers.OrderBy(i => i.Key, StringComparer.Ordinal).ToList();
        var key = $"odp:membership:{_options.PublicApiKey}:{string.Join("&", fields.Select(i => i.Key + "=" + i.Value))}:{string.Join(",", ids)}";
        var variables = new
        {
            identifiers = fields.Select(i => new { field = i.Key, value = i.Value }),
            audienceIds = ids
        };
        return GetCachedAsync<IReadOnlySet<string>>(key, _options.MembershipCacheTimeoutSeconds,
            async () => (await QueryAsync<MembershipData>(MembershipQuery, variables, ct)).AudienceMembership.ToHashSet());
    }

    private async Task<T> GetCachedAsync<T>(string key, int timeoutSeconds, Func<Task<T>> load)
    {
        // A hit returns without calling the API.
        if (_cache.TryGetValue(key, out T? cached))
        {
            return cached!;
        }

        // A load that throws stores nothing, so a failed query is tried again on the next call;
        // two misses for one key at the same moment both load, and the later Set wins.
        var value = await load();
        // The cache has a SizeLimit, so every entry must declare a Size; each entry counts as one.
        _cache.Set(key, value, new MemoryCacheEntryOptions
        {
            Size = 1,
            AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(timeoutSeconds)
        });
        return value;
    }

    private async Task<T> QueryAsync<T>(string query, object? variables, CancellationToken ct)
    {
        // Only the check runs under the lock, so HTTP calls themselves run concurrently.
        lock (_breakerLock)
        {
            if (DateTimeOffset.UtcNow < _breakerOpenUntil)
            {
                // Thrown before the try, so a paused call does not add to the failure count.
                throw new OdpGraphQlException($"ODP API calls for instance '{_options.PublicApiKey}' are paused until {_breakerOpenUntil:O} after repeated failures.");
            }
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _options.ApiBaseUrl + "/graphql")
            {
                Content = JsonContent.Create(new { query, variables }, options: JsonOptions)
            };
            request.Headers.Add("x-api-key", _options.PrivateApiKey);
            using var response = await _httpClient.SendAsync(request, ct);
            // A non-success status, such as 401 for a refused key, throws here and is counted and
            // wrapped below.
            response.EnsureSuccessStatusCode();
            var reply = await response.Content.ReadFromJsonAsync<GraphQlResponse<T>>(JsonOptions, ct)
                ?? throw new OdpGraphQlException("ODP API returned an empty reply.");
            if (!reply.IsSuccessful)
            {
                throw new OdpGraphQlException(string.Join("; ", reply.Errors));
            }

            lock (_breakerLock)
            {
                // Success resets the count, so only failures in a row can open the breaker.
                _failuresInARow = 0;
            }
            return reply.Data;
        }
        catch (Exception ex)
        {
            lock (_breakerLock)
            {
                // With a threshold of 2, the first failure sets the count to 1 and the second
                // reaches 2, which pauses calls for the configured duration; the count restarts at
                // 0, so another full run of failures is needed after the pause. Cancellations are
                // caught here and counted as failures too.
                if (++_failuresInARow >= _options.ApiCircuitBreakerFailureThreshold)
                {
                    _failuresInARow = 0;
                    _breakerOpenUntil = DateTimeOffset.UtcNow.AddSeconds(_options.ApiCircuitBreakerDurationSeconds);
                }
            }
            // An OdpGraphQlException keeps its own message; any other exception is wrapped with
            // its message.
            throw ex as OdpGraphQlException ?? new OdpGraphQlException($"ODP API call failed: {ex.Message}");
        }
    }

    private record AudiencesData(Connection<OdpAudience> Audiences);

    private record MembershipData(List<string> AudienceMembership);
}
