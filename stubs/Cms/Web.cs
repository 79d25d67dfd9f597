/*
 * Stand-in for the CMS host's site definitions (not served here): a site has a name and host
 * names, and the repository lists the sites and resolves a request's host name to its site, with
 * a site whose host is "*" as the fallback.
 */
using EPiServer.Framework;
using EPiServer.Framework.Initialization;

namespace EPiServer.Web;

public class SiteDefinition
{
    public string Name { get; set; } = string.Empty;
    public List<string> Hosts { get; set; } = new();
}

public interface ISiteDefinitionRepository
{
    IEnumerable<SiteDefinition> List();
}

public interface ISiteDefinitionResolver
{
    SiteDefinition? GetByHostname(string hostName, bool fallbackToWildcard);
}

public class SiteDefinitionRepository(IEnumerable<SiteDefinition> sites) : ISiteDefinitionRepository, ISiteDefinitionResolver
{
    public IEnumerable<SiteDefinition> List() => sites;

    public SiteDefinition? GetByHostname(string hostName, bool fallbackToWildcard)
    {
        return sites.FirstOrDefault(s => s.Hosts.Contains(hostName, StringComparer.OrdinalIgnoreCase))
            ?? (fallbackToWildcard ? sites.FirstOrDefault(s => s.Hosts.Contains("*")) : null);
    }
}

/// <summary>
/// The host's web start-up module; the stand-in has nothing to set up.
/// </summary>
[InitializableModule]
public class InitializationModule : IInitializableModule
{
    public void Initialize(InitializationEngine context)
    {
    }

    public void Uninitialize(InitializationEngine context)
    {
    }
}
