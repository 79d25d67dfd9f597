/*
 * Holds the tracking-snippet settings for one instance: on/off, the CMS site names it serves, the
 * snippet URL template, the cache and fetch timeouts, and where the snippet goes in the page.
 */
using System.ComponentModel.DataAnnotations;
using Dalnonix.Cms.Odp.Tracking;

namespace Dalnonix.Cms.Odp.Configuration;

public class OdpTrackingOptions
{
    public bool Enabled { get; set; } = true;

    public List<string> Sites { get; set; } = new();

    /// <summary>
    /// ResolvedInstanceOptions.TrackingSnippetUrl replaces the {PublicApiKey} placeholder with the
    /// instance's public key.
    /// </summary>
    public string SnippetUrlTemplate { get; set; } = "https://tag.odp.dalnonix.com/v2/{PublicApiKey}/snippet.json";

    /// <summary>
    /// The Range attributes reject zero and negative values only when DataAnnotations validation
    /// runs on these options.
    /// </summary>
    [Range(1, int.MaxValue)]
    public int CacheTimeoutSeconds { get; set; } = 300;

    [Range(1, int.MaxValue)]
    public int SnippetTimeoutSeconds { get; set; } = 5;

    public SnippetInjectionLocation InjectionLocation { get; set; } = SnippetInjectionLocation.HeadEnd;
}
