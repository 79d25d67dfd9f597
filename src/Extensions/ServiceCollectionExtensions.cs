/*
 * Registers the integration with dependency injection. Options are bound from Dalnonix:Odp and
 * validated at startup, and the module is added to the shell's protected modules. The size-limited
 * cache, HTTP client factories, options resolver, client factory, identifier resolver and snippet
 * provider are registered as singletons.
 */
using EPiServer.Shell.Modules;
using EPiServer.Shell.Modules.Internal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Dalnonix.Cms.Odp.Configuration;
using Dalnonix.Cms.Odp.Services;
using Dalnonix.Cms.Odp.Tracking;

namespace Dalnonix.Cms.Odp.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddDalnonixOdp(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddOptions<OdpOptions>()
            .Bind(configuration.GetSection(OdpOptions.SectionName))
            .ValidateDataAnnotations()
            .ValidateOnStart();

        services.Configure<ProtectedModuleOptions>(options =>
        {
            // This check stops a second registration from listing the module twice.
            if(!options.Items.Any(m => m.Name == "Dalnonix.Cms.Odp"))
            {
                options.Items.Add(new ModuleDetails { Name = "Dalnonix.Cms.Odp" });
            }
        });

        // Read directly because the cache size limit is needed now, while building the
        // registration. A missing section falls back to the defaults.
        var odpOptions = configuration.GetSection(OdpOptions.SectionName).Get<OdpOptions>() ?? new OdpOptions();

        // With SizeLimit set, MemoryCache rejects any entry that does not declare a Size. When the
        // limit is reached, compaction removes a quarter of the entries.
        services.AddSingleton<OdpMemoryCache>(_ => new OdpMemoryCache(new MemoryCacheOptions
        {
            SizeLimit = odpOptions.CacheSizeLimit,
            CompactionPercentage = 0.25
        }));

        services.AddHttpClient();

        services.AddHttpClient("OdpSnippetProvider");

        services.AddSingleton<OdpOptionsResolver>();
        services.AddSingleton<IOdpApiClientFactory, OdpApiClientFactory>();

        services.AddSingleton<IIdentifierResolver, IdentifierResolver>();
        services.AddSingleton<ISnippetProvider, SnippetProvider>();

        return services;
    }
}
