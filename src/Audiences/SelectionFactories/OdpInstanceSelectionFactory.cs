/*
 * Offers one choice per configured instance, shown by its configured name. The stored value is the
 * public API key, which the criterion later uses to resolve identifiers and get a client.
 */
using EPiServer.Personalization.VisitorGroups;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Mvc.Rendering;
using Dalnonix.Cms.Odp.Configuration;

namespace Dalnonix.Cms.Odp.Audiences.SelectionFactories;

public class OdpInstanceSelectionFactory : ISelectionFactory
{
    public IEnumerable<SelectListItem> GetSelectListItems(Type propertyType)
    {
        var resolver = ServiceLocator.Current.GetInstance<OdpOptionsResolver>();
        // Left unmaterialized, so the cached list is read each time the result is enumerated.
        return resolver.GetAllInstances()
            .Select(inst => new SelectListItem
            {
                Text = inst.Name,
                Value = inst.Options.PublicApiKey
            });
    }
}
