/*
 * Offers one choice per instance, shown by its public key, whose value is the base URL for viewing
 * that instance's audiences in the platform app.
 */
using EPiServer.Personalization.VisitorGroups;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Mvc.Rendering;
using Dalnonix.Cms.Odp.Configuration;

namespace Dalnonix.Cms.Odp.Audiences.SelectionFactories;

public class OdpAudienceLinkSelectionFactory : ISelectionFactory
{
    public IEnumerable<SelectListItem> GetSelectListItems(Type propertyType)
    {
        var resolver = ServiceLocator.Current.GetInstance<OdpOptionsResolver>();
        // Entries follow the resolver's name-sorted order.
        return resolver.GetAllInstances()
            .Select(inst => new SelectListItem
            {
                Text = inst.Options.PublicApiKey,
                Value = BuildAudienceLink(inst.Options)
            })
            .ToList();
    }

    public static string BuildAudienceLink(ResolvedInstanceOptions options)
    {
        var appBase = options.AppBaseUrl.TrimEnd('/');
        return $"{appBase}/instances/{Uri.EscapeDataString(options.PublicApiKey)}/audiences/realtime_segments/view/";
    }
}
