/*
 * Visitor group criterion that decides whether the current visitor is in the chosen audience. It
 * resolves the visitor's identifiers for the instance, asks that instance's API client about
 * membership, then applies the condition. When there are no identifiers, or on any failure, the
 * visitor counts as a non-member.
 */
using EPiServer.Personalization.VisitorGroups;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Dalnonix.Cms.Odp.Audiences.Models;
using Dalnonix.Cms.Odp.Audiences.SelectionFactories;
using Dalnonix.Cms.Odp.Services;

namespace Dalnonix.Cms.Odp.Audiences.Criteria;

[VisitorGroupCriterion(
    Category = "Data Platform",
    DisplayName = "Audience Membership",
    Description = "Match visitors who belong to an ODP audience",
    LanguagePath = "/dalnonix/odp/criterion",
    ScriptUrl = "ClientResources/dist/OdpAudienceCriterionEditor.js",
    ScriptShellModuleName = "Dalnonix.Cms.Odp"
)]
public class OdpAudienceCriterion : CriterionBase<OdpAudienceCriterionModel>
{
    private readonly IOdpApiClientFactory _apiClientFactory;
    private readonly IIdentifierResolver _identifierResolver;
    private readonly ILogger<OdpAudienceCriterion> _logger;

    public OdpAudienceCriterion(
        IOdpApiClientFactory apiClientFactory,
        IIdentifierResolver identifierResolver,
        ILogger<OdpAudienceCriterion> logger)
    {
        _apiClientFactory = apiClientFactory;
        _identifierResolver = identifierResolver;
        _logger = logger;
    }

    public override bool IsMatch(System.Security.Principal.IPrincipal principal, HttpContext httpContext)
    {
        // Only the exact text "NotaMemberOf" negates; any other Condition value acts as MemberOf.
        var negate = string.Equals(Model.Condition, AudienceCondition.NotaMemberOf.ToString(), StringComparison.Ordinal);

        try
        {
            var identifiers = _identifierResolver.Resolve(httpContext, Model.Instance);
            if (identifiers.Count == 0)
            {
                // With no identifiers the visitor counts as a non-member: MemberOf gives false and
                // NotaMemberOf gives true.
                return negate;
            }

            var client = _apiClientFactory.GetClient(Model.Instance);
            // The audience dropdown's value is "publicKey::audienceId"; the id is the part after the separator.
            var audienceId = Model.AudienceId.Split(OdpAudienceSelectionFactory.Separator, 2)[^1];
            // IsMatch is synchronous, so the call blocks on the async result.
            var members = client.CheckAudienceMembershipAsync(identifiers, new[] { audienceId })
                .GetAwaiter().GetResult();

            var isMember = members.Contains(audienceId);
            // For example, a member under NotaMemberOf gives false, and a non-member gives true.
            return negate ? !isMember : isMember;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ODP API call failed for audience {AudienceId}; falling back to non-personalized rendering", Model.AudienceId);
            // Failures count as non-membership, the same as having no identifiers.
            return negate;
        }
    }
}
