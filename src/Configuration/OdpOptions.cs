/*
 * Top-level settings bound from Dalnonix:Odp, with defaults for cache timeouts, API timeout and the
 * circuit breaker, plus a map of named instances. Validate reports every problem it finds instead
 * of stopping at the first. It catches no instances, duplicate names, failures of each instance's
 * own annotations, a public API key used twice, and tracking that is enabled without sites or with
 * a site already claimed by another instance.
 */
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Cms.Odp.Configuration;

public class OdpOptions : IValidatableObject
{
    public const string SectionName = "Dalnonix:Odp";

    [Required]
    public string ApiBase { get; set; }
    public string? ApiPathPrefix { get; set; }
    public int AudiencesCacheTimeoutSeconds { get; set; } = 3600;
    public int MembershipCacheTimeoutSeconds { get; set; } = 3600;
    /// <summary>
    /// This value becomes the cache's SizeLimit. Its unit is whatever Size each cache entry
    /// declares, not bytes.
    /// </summary>
    public long CacheSizeLimit { get; set; } = 1000;

    [Range(1, int.MaxValue)]
    public int ApiTimeoutSeconds { get; set; } = 5;

    [Range(2, int.MaxValue)]
    public int ApiCircuitBreakerFailureThreshold { get; set; } = 3;

    [Range(1, int.MaxValue)]
    public int ApiCircuitBreakerDurationSeconds { get; set; } = 3600;

    public List<OdpIdentifier>? Identifiers { get; set; }
    public string? AppBase { get; set; }
    public Dictionary<string, OdpInstanceOptions>? Instances { get; set; }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (Instances is null || Instances.Count == 0)
        {
            yield return new ValidationResult("At least one instance must be configured in Dalnonix:Odp:Instances.", [nameof(Instances)]);
            // With no instances, none of the later checks has anything to inspect.
            yield break;
        }

        var namesSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Public keys are compared exactly, while names and sites ignore case. Each map remembers
        // the first instance that claimed a value, so the error can name both instances.
        var publicKeysSeen = new Dictionary<string, string>(StringComparer.Ordinal);
        var cmsSitesSeen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (instanceName, instance) in Instances)
        {
            // Distinct dictionary keys can only collide here when they differ just in case, such
            // as "Main" and "main".
            if (!namesSeen.Add(instanceName))
            {
                yield return new ValidationResult(
                    $"Duplicate instance name '{instanceName}' (case-insensitive) in Dalnonix:Odp:Instances.",
                    [nameof(Instances)]);
            }

            var nested = new List<ValidationResult>();
            var nestedContext = new ValidationContext(instance) { DisplayName = instanceName };
            // Checks the instance's own Required attributes. The bool result is ignored because
            // the errors are read from the list, and each one is prefixed with the instance name.
            Validator.TryValidateObject(instance, nestedContext, nested, validateAllProperties: true);
            foreach (var r in nested)
            {
                yield return new ValidationResult($"Instance '{instanceName}': {r.ErrorMessage}", [nameof(Instances)]);
            }

            // An empty key is already reported by the nested Required check, so it is not also
            // tracked as a possible duplicate.
            if (!string.IsNullOrEmpty(instance.PublicApiKey))
            {
                if (publicKeysSeen.TryGetValue(instance.PublicApiKey, out var existing))
                {
                    yield return new ValidationResult(
                        $"Duplicate PublicApiKey '{instance.PublicApiKey}' in instances '{existing}' and '{instanceName}'.",
                        [nameof(Instances)]);
                }
                else
                {
                    publicKeysSeen[instance.PublicApiKey] = instanceName;
                }
            }

            if (instance.Tracking is { Enabled: true })
            {
                if (instance.Tracking.Sites is null || instance.Tracking.Sites.Count == 0)
                {
                    yield return new ValidationResult(
                        $"Instance '{instanceName}': Tracking.Sites is required when tracking is enabled.",
                        [nameof(Instances)]);
                    // The site loop is skipped here, which also keeps it away from a null list.
                    continue;
                }

                foreach (var site in instance.Tracking.Sites)
                {
                    // A site repeated within one instance is reported here too, naming that same
                    // instance twice.
                    if (cmsSitesSeen.TryGetValue(site, out var existing))
                    {
                        yield return new ValidationResult(
                            $"CMS site '{site}' is mapped in both instance '{existing}' and '{instanceName}'. Each CMS site can only belong to one instance.",
                            [nameof(Instances)]);
                    }
                    else
                    {
                        cmsSitesSeen[site] = instanceName;
                    }
                }
            }
        }
    }
}
