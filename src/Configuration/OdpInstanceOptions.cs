/*
 * Settings for one instance under Dalnonix:Odp:Instances. Only the two API keys are required. Every
 * other value is nullable so it can be left unset, and no range checks are applied to these
 * numbers.
 */
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Cms.Odp.Configuration;

public class OdpInstanceOptions
{
    public string? ApiBase { get; set; }
    public string? ApiPathPrefix { get; set; }
    public string? AppBase { get; set; }

    [Required]
    public string PrivateApiKey { get; set; }

    [Required]
    public string PublicApiKey { get; set; }

    public int? AudiencesCacheTimeoutSeconds { get; set; }
    public int? MembershipCacheTimeoutSeconds { get; set; }
    public List<OdpIdentifier>? Identifiers { get; set; }
    public int? ApiTimeoutSeconds { get; set; }
    public int? ApiCircuitBreakerFailureThreshold { get; set; }
    public int? ApiCircuitBreakerDurationSeconds { get; set; }
    public OdpTrackingOptions? Tracking { get; set; }
}
