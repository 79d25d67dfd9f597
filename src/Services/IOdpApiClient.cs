/*
 * Platform client for one instance: it lists audiences for editor dropdowns and returns which of
 * the requested audience ids the given identifiers belong to.
 */
using Dalnonix.Cms.Odp.Services.Models;

namespace Dalnonix.Cms.Odp.Services;

public interface IOdpApiClient
{
    Task<IReadOnlyList<OdpAudience>> GetAudiencesAsync(CancellationToken ct = default);
    Task<IReadOnlySet<string>> CheckAudienceMembershipAsync(IReadOnlyDictionary<string, string> identifiers, IEnumerable<string> audienceIds, CancellationToken ct = default);
}
