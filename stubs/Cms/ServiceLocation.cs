/*
 * Stand-in for the CMS host's service locator (not served here): the host sets Current to its
 * service provider, and GetInstance asks it for a registered service.
 */
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.ServiceLocation;

public static class ServiceLocator
{
    public static IServiceProvider Current { get; set; } = null!;

    public static T GetInstance<T>(this IServiceProvider provider) where T : notnull => provider.GetRequiredService<T>();
}
