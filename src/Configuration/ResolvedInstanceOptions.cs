/*
 * Holds the final settings for one instance, produced by OdpOptionsResolver.Merge, and derives the
 * API, app and snippet URLs from them.
 */
namespace Dalnonix.Cms.Odp.Configuration;

public class ResolvedInstanceOptions
{
    public required string ApiBase { get; init; }
    public required string ApiPathPrefix { get; init; }
    public string ApiBaseUrl => ApiBase.TrimEnd('/') + ApiPathPrefix;

    public string AppBase { get; init; }
    public string AppBaseUrl => AppBase ?? ApiBase.Replace("://api.", "://app.");

    public required string PrivateApiKey { get; init; }
    public required string PublicApiKey { get; init; }

    public required int AudiencesCacheTimeoutSeconds { get; init; }
    public required int MembershipCacheTimeoutSeconds { get; init; }
    public required int ApiTimeoutSeconds { get; init; }
    public required int ApiCircuitBreakerFailureThreshold { get; init; }
    public required int ApiCircuitBreakerDurationSeconds { get; init; }

    public required List<OdpIdentifier> Identifiers { get; init; }

    public required OdpTrackingOptions Tracking { get; init; }

    public string TrackingSnippetUrl => Tracking.SnippetUrlTemplate.Replace("{PublicApiKey}", PublicApiKey);
}
