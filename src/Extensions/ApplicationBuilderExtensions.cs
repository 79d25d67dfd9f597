/*
 * A single extension that adds the snippet-injection middleware to the request pipeline. Its
 * position in the pipeline is wherever the host makes the call.
 */
using Microsoft.AspNetCore.Builder;
using Dalnonix.Cms.Odp.Tracking;

namespace Dalnonix.Cms.Odp.Extensions;

public static class ApplicationBuilderExtensions
{
    /// <summary>
    /// Registers the ODP snippet-injection middleware. Must be called explicitly after
    /// <c>app.UseDalnonixCms()</c> in each host's Startup.cs / Program.cs so the middleware
    /// runs after Dalnonix's own content middleware.
    /// </summary>
    public static IApplicationBuilder UseDalnonixOdp(this IApplicationBuilder app)
    {
        return app.UseMiddleware<OdpSnippetInjectionMiddleware>();
    }
}
