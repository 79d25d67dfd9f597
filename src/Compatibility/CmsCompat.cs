/*
 * Extension helpers that locate services through the CMS initialization engine and look up a site
 * definition and its tracking names.
 */
using EPiServer.Framework.Initialization;
using EPiServer.Web;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.Cms.Odp.Compatibility;

internal static class CmsCompat
{
    /// <summary>
    /// The generic form throws when the service is not registered; the Type form returns null
    /// instead.
    /// </summary>
    public static T GetOdpService<T>(this InitializationEngine context)
    {
        return context.Locate.Advanced.GetRequiredService<T>();
    }

    public static object? GetOdpService(this InitializationEngine context, Type serviceType)
    {
        return context.Locate.Advanced.GetService(serviceType);
    }

    public static SiteDefinition? ResolveByHostname(this ISiteDefinitionResolver resolver, string hostname)
    {
        // A null hostname is passed on as an empty string.
        return resolver.GetByHostname(hostname ?? string.Empty, true);
    }

    /// <summary>
    /// Yields zero or one name, so a site with no name matches no tracking entry.
    /// </summary>
    public static IEnumerable<string> GetTrackingSiteNames(this SiteDefinition site)
    {
        if (!string.IsNullOrEmpty(site.Name))
        {
            yield return site.Name;
        }
    }
}
