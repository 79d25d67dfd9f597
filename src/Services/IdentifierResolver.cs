/*
 * Reads the visitor's identifiers for an instance from the request's cookies: each configured
 * identifier whose cookie holds a value gives field -> value. The instance's identifiers win over
 * the root ones; none configured gives an empty result.
 */
using Microsoft.AspNetCore.Http;
using Dalnonix.Cms.Odp.Configuration;

namespace Dalnonix.Cms.Odp.Services;

public class IdentifierResolver : IIdentifierResolver
{
    private readonly OdpOptionsResolver _optionsResolver;

    public IdentifierResolver(OdpOptionsResolver optionsResolver)
    {
        _optionsResolver = optionsResolver;
    }

    public Dictionary<string, string> Resolve(HttpContext httpContext, string publicApiKey)
    {
        var identifiers = new Dictionary<string, string>();
        foreach (var identifier in _optionsResolver.ResolveByPublicApiKey(publicApiKey).Identifiers ?? [])
        {
            if (httpContext.Request.Cookies.TryGetValue(identifier.EffectiveCookieName, out var value) && !string.IsNullOrEmpty(value))
            {
                identifiers[identifier.Field] = value;
            }
        }
        return identifiers;
    }
}
