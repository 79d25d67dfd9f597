/*
 * Lists every audience of every configured instance by calling each instance's API client when the
 * editor asks for choices. The calls block synchronously. Each value holds both the instance key
 * and the audience id, so one dropdown can span all instances.
 */
using EPiServer.Personalization.VisitorGroups;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Mvc.Rendering;
using Dalnonix.Cms.Odp.Configuration;
using Dalnonix.Cms.Odp.Formatting;
using Dalnonix.Cms.Odp.Services;

namespace Dalnonix.Cms.Odp.Audiences.SelectionFactories;

public class OdpAudienceSelectionFactory : ISelectionFactory
{
    /// <summary>
    /// Joins the key and the id: key "abc" with audience "seg1" gives "abc::seg1".
    /// </summary>
    public const string Separator = "::";

    public IEnumerable<SelectListItem> GetSelectListItems(Type propertyType)
    {
        var resolver = ServiceLocator.Current.GetInstance<OdpOptionsResolver>();
        var factory = ServiceLocator.Current.GetInstance<IOdpApiClientFactory>();

        return resolver.GetAllInstances()
            .SelectMany(inst =>
            {
                var client = factory.GetClient(inst.Options.PublicApiKey);
                // No exception is caught here, so one failing instance makes the whole list fail.
                var audiences = client.GetAudiencesAsync().GetAwaiter().GetResult();
                return audiences.Select(a => new SelectListItem
                {
                    Text = $"{a.Name} | {AudienceSizeFormatter.Format(a.Size)}",
                    Value = $"{inst.Options.PublicApiKey}{Separator}{a.Id}"
                });
            })
            .ToList();
    }
}
