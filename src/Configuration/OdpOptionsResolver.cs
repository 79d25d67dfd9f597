/*
 * Builds a merged settings object for each configured platform instance, once, at construction.
 * For each instance, its own settings override the shared root settings. The results are indexed
 * three ways: a list sorted by name, a case-sensitive map keyed by public API key, and a
 * case-insensitive map keyed by CMS site name. The site map only holds instances whose tracking is
 * enabled. Nothing is rebuilt after the constructor, so configuration changes made later are not
 * seen by this resolver.
 */
using Microsoft.Extensions.Options;

namespace Dalnonix.Cms.Odp.Configuration;

public class OdpOptionsResolver
{
    private readonly OdpOptions _rootOptions;
    private readonly Dictionary<string, ResolvedInstanceOptions> _byPublicApiKey;
    private readonly Dictionary<string, ResolvedInstanceOptions> _byCmsSiteName;
    private readonly IReadOnlyList<(string Name, ResolvedInstanceOptions Options)> _allInstances;

    public OdpOptionsResolver(IOptions<OdpOptions> rootOptions)
    {
        _rootOptions = rootOptions.Value;
        // Public keys match exactly by case, while site names ignore case, so "Main" and "main"
        // reach the same entry.
        _byPublicApiKey = new Dictionary<string, ResolvedInstanceOptions>(StringComparer.Ordinal);
        _byCmsSiteName = new Dictionary<string, ResolvedInstanceOptions>(StringComparer.OrdinalIgnoreCase);

        if (_rootOptions.Instances == null || _rootOptions.Instances.Count == 0)
        {
            // With no instances, both maps stay empty: ResolveByPublicApiKey throws for any key
            // and ResolveByCmsSiteName returns null.
            _allInstances = Array.Empty<(string, ResolvedInstanceOptions)>();
            return;
        }

        var list = new List<(string Name, ResolvedInstanceOptions Options)>();

        foreach (var (name, instance) in _rootOptions.Instances)
        {
            var resolved = Merge(_rootOptions, instance);
            list.Add((name, resolved));
            // If two instances share a public key, the one enumerated later replaces the earlier
            // in this map, though both stay in the list.
            _byPublicApiKey[resolved.PublicApiKey] = resolved;

            // Merge turns a missing Tracking section into a disabled one, so such instances never
            // get site entries.
            if (resolved.Tracking.Enabled)
            {
                foreach (var cmsSiteName in resolved.Tracking.Sites)
                {
                    // A site listed under two tracking-enabled instances maps to whichever is
                    // enumerated last.
                    _byCmsSiteName[cmsSiteName] = resolved;
                }
            }
        }

        // Ordinal sort gives editor dropdowns a fixed order; uppercase sorts first, so "B" comes
        // before "a".
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));
        _allInstances = list.AsReadOnly();
    }

    public IReadOnlyList<(string Name, ResolvedInstanceOptions Options)> GetAllInstances()
    {
        return _allInstances;
    }

    public ResolvedInstanceOptions ResolveByPublicApiKey(string publicApiKey)
    {
        if (_byPublicApiKey.TryGetValue(publicApiKey, out var result))
        {
            return result;
        }

        // Callers must pass a configured key; an unknown key is an error here, not a null.
        throw new InvalidOperationException($"No ODP instance found with PublicApiKey '{publicApiKey}'.");
    }

    /// <summary>
    /// Returns null for a site that no tracking-enabled instance lists.
    /// </summary>
    public ResolvedInstanceOptions? ResolveByCmsSiteName(string cmsSiteName)
    {
        _byCmsSiteName.TryGetValue(cmsSiteName, out var result);
        return result;
    }

    /// <summary>
    /// Each setting takes the instance value when it is non-null and otherwise the root value. For
    /// example, an instance ApiTimeoutSeconds of null with a root value of 10 gives 10. The API
    /// keys and Tracking never fall back to the root.
    /// </summary>
    private static ResolvedInstanceOptions Merge(OdpOptions root, OdpInstanceOptions instance)
    {
        return new ResolvedInstanceOptions
        {
            ApiBase = instance.ApiBase ?? root.ApiBase,
            ApiPathPrefix = instance.ApiPathPrefix ?? root.ApiPathPrefix,
            AppBase = instance.AppBase ?? root.AppBase,
            PrivateApiKey = instance.PrivateApiKey,
            PublicApiKey = instance.PublicApiKey,
            AudiencesCacheTimeoutSeconds = instance.AudiencesCacheTimeoutSeconds ?? root.AudiencesCacheTimeoutSeconds,
            MembershipCacheTimeoutSeconds = instance.MembershipCacheTimeoutSeconds ?? root.MembershipCacheTimeoutSeconds,
            ApiTimeoutSeconds = instance.ApiTimeoutSeconds ?? root.ApiTimeoutSeconds,
            ApiCircuitBreakerFailureThreshold = instance.ApiCircuitBreakerFailureThreshold ?? root.ApiCircuitBreakerFailureThreshold,
            ApiCircuitBreakerDurationSeconds = instance.ApiCircuitBreakerDurationSeconds ?? root.ApiCircuitBreakerDurationSeconds,
            Identifiers = instance.Identifiers ?? root.Identifiers,
            Tracking = instance.Tracking ?? new OdpTrackingOptions { Enabled = false, Sites = new List<string>() }
        };
    }
}
