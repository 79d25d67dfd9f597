/*
 * Runs at CMS startup, after the web initialization module. It checks that each site listed under
 * Tracking.Sites for an instance with tracking enabled matches a tracking site name from some CMS
 * site definition. All names from the site repository go into one case-insensitive set. The first
 * unknown site throws an error that lists the available names in sorted order. With no instances
 * configured, nothing is checked.
 */
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Web;
using Microsoft.Extensions.Options;
using Dalnonix.Cms.Odp.Compatibility;
using Dalnonix.Cms.Odp.Configuration;

namespace Dalnonix.Cms.Odp.Initialization;

[InitializableModule]
[ModuleDependency(typeof(EPiServer.Web.InitializationModule))]
public class OdpInstanceValidationInitializer : IInitializableModule
{
    public void Initialize(InitializationEngine context)
    {
        var options = CmsCompat.GetOdpService<IOptions<OdpOptions>>(context).Value;
        if (options.Instances == null || options.Instances.Count == 0)
        {
            return;
        }

        var siteRepo = CmsCompat.GetOdpService<ISiteDefinitionRepository>(context);
        var cmsSites = new HashSet<string>(
            siteRepo.List().SelectMany(s => CmsCompat.GetTrackingSiteNames(s)),
            StringComparer.OrdinalIgnoreCase);

        foreach (var (instanceName, instance) in options.Instances)
        {
            // Instances with tracking disabled, or with a null site list, are skipped here and are
            // not treated as errors.
            if (instance.Tracking is not { Enabled: true, Sites: { } sites })
            {
                continue;
            }

            foreach (var site in sites)
            {
                if (!cmsSites.Contains(site))
                {
                    throw new InvalidOperationException(
                        $"ODP instance '{instanceName}' references CMS site '{site}' in Tracking.Sites, " +
                        $"but no site definition with that name exists. " +
                        $"Available CMS sites: {string.Join(", ", cmsSites.OrderBy(n => n))}.");
                }
            }
        }
    }

    public void Uninitialize(InitializationEngine context)
    {

    }
}
