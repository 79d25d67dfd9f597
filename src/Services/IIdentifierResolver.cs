/*
 * Gives the visitor identifiers for an instance; the criterion treats an empty result as
 * non-membership.
 */
using Microsoft.AspNetCore.Http;

namespace Dalnonix.Cms.Odp.Services;

public interface IIdentifierResolver
{
    Dictionary<string, string> Resolve(HttpContext httpContext, string publicApiKey);
}
