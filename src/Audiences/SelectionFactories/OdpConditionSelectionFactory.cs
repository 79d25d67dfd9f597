/*
 * Offers the two fixed conditions. Their values are enum member names, matching the exact string
 * comparison in OdpAudienceCriterion.
 */
using EPiServer.Personalization.VisitorGroups;
using Microsoft.AspNetCore.Mvc.Rendering;
using Dalnonix.Cms.Odp.Audiences.Models;

namespace Dalnonix.Cms.Odp.Audiences.SelectionFactories;

public class OdpConditionSelectionFactory : ISelectionFactory
{
    public IEnumerable<SelectListItem> GetSelectListItems(Type propertyType)
    {
        return new[]
        {
            new SelectListItem { Text = "Member of", Value = AudienceCondition.MemberOf.ToString() },
            new SelectListItem { Text = "Not a member of", Value = AudienceCondition.NotaMemberOf.ToString() }
        };
    }
}
