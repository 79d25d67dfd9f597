/*
 * The membership test a criterion applies, stored as the member name.
 */
namespace Dalnonix.Cms.Odp.Audiences.Models;

public enum AudienceCondition
{
    MemberOf,
    NotaMemberOf
}
