/*
 * Inserts the tracking snippet into HTML pages of tracked sites. The request's host name resolves
 * to a CMS site, whose name picks a tracking-enabled instance; that instance's snippet goes just
 * before </head> (HeadEnd) or </body> (BodyEnd) of a successful text/html response. Any other
 * response, or a page without that tag or without a snippet, passes through unchanged.
 */
using System.Text;
using EPiServer.Web;
using Microsoft.AspNetCore.Http;
using Dalnonix.Cms.Odp.Compatibility;
using Dalnonix.Cms.Odp.Configuration;

namespace Dalnonix.Cms.Odp.Tracking;

public class OdpSnippetInjectionMiddleware
{
    private readonly RequestDelegate _next;
    private readonly OdpOptionsResolver _optionsResolver;
    private readonly ISnippetProvider _snippetProvider;
    private readonly ISiteDefinitionResolver _siteResolver;

    public OdpSnippetInjectionMiddleware(RequestDelegate next, OdpOptionsResolver optionsResolver, ISnippetProvider snippetProvider, ISiteDefinitionResolver siteResolver)
    {
        _next = next;
        _optionsResolver = optionsResolver;
        _snippetProvider = snippetProvider;
        _siteResolver = siteResolver;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var instance = _siteResolver.ResolveByHostname(context.Request.Host.Host)?.GetTrackingSiteNames()
            .Select(_optionsResolver.ResolveByCmsSiteName)
            .FirstOrDefault(i => i != null);
        if (instance == null)
        {
            await _next(context);
            return;
        }

        var response = context.Response;
        var originalBody = response.Body;
        using var buffer = new MemoryStream();
        response.Body = buffer;
        try
        {
            await _next(context);
        }
        finally
        {
            response.Body = originalBody;
        }

        var html = response.StatusCode is >= 200 and < 300 && response.ContentType?.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) == true
            ? Encoding.UTF8.GetString(buffer.ToArray())
            : null;
        var tracking = instance.Tracking;
        var index = tracking.InjectionLocation == SnippetInjectionLocation.BodyEnd
            ? html?.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase)
            : html?.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        var snippet = index >= 0
            ? await _snippetProvider.GetSnippetHtmlAsync(instance.TrackingSnippetUrl, tracking.CacheTimeoutSeconds, tracking.SnippetTimeoutSeconds)
            : null;
        if (snippet == null)
        {
            buffer.Position = 0;
            await buffer.CopyToAsync(originalBody);
            return;
        }

        var bytes = Encoding.UTF8.GetBytes(html!.Insert(index!.Value, snippet));
        response.ContentLength = bytes.Length;
        await originalBody.WriteAsync(bytes);
    }
}
