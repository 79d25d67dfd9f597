/*
 * Stores what an editor picks for one audience criterion: the instance, the condition and the
 * audience. Each choice comes from its own selection factory, and the editor shows them in Order
 * sequence.
 */
using System.ComponentModel.DataAnnotations;
using EPiServer.Personalization.VisitorGroups;
using Dalnonix.Cms.Odp.Audiences.SelectionFactories;

namespace Dalnonix.Cms.Odp.Audiences.Models;

public class OdpAudienceCriterionModel : CriterionModelBase
{
    [Required]
    [CriterionPropertyEditor(Order = 0, LabelTranslationKey = "/dalnonix/odp/criterion/instance", SelectionFactoryType = typeof(OdpInstanceSelectionFactory))]
    public string Instance { get; set; } = string.Empty;

    [Required]
    [CriterionPropertyEditor(Order = 1, LabelTranslationKey = "/dalnonix/odp/criterion/condition", SelectionFactoryType = typeof(OdpConditionSelectionFactory))]
    public string Condition { get; set; } = AudienceCondition.MemberOf.ToString();

    [Required]
    [CriterionPropertyEditor(Order = 2, LabelTranslationKey = "/dalnonix/odp/criterion/audience", SelectionFactoryType = typeof(OdpAudienceSelectionFactory))]
    public string AudienceId { get; set; } = string.Empty;

    [CriterionPropertyEditor(Order = 99, SelectionFactoryType = typeof(OdpAudienceLinkSelectionFactory))]
    public string AudienceLinkBase { get; set; } = string.Empty;

    public override ICriterionModel Copy()
    {
        // Every property is an immutable string, so a shallow copy shares no mutable state.
        return base.ShallowCopy();
    }
}
