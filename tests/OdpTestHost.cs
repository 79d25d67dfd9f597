/*
 * Shared test setup: the ODP server stand-in on a free loopback port, and the add-on's services
 * registered as a CMS host registers them, from a Dalnonix:Odp section that points at the stand-in.
 */
using EPiServer.Framework.Localization;
using EPiServer.Web;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.Cms.Odp.Extensions;

namespace Dalnonix.Cms.Odp.Tests;

/// <summary>
/// Starts the ODP test server from Program on a real loopback port and builds the add-on's settings
/// and services so that they point at it. OdpServerFixture starts the server once and exposes its
/// bound address as BaseUrl. Settings takes that address and returns flat configuration keys, with
/// any changes applied over the defaults. AddCmsHost registers the add-on together with two CMS
/// site definitions, and Services combines both into a finished provider. BaseUrl has to be passed
/// into Settings before a host is built, because ApiBase and both snippet URL templates are
/// composed from it.
/// </summary>
public sealed class OdpServerFixture : IDisposable
{
    /// <summary>
    /// The factory is owned by the fixture and disposed in Dispose, which also stops the server.
    /// </summary>
    private readonly WebApplicationFactory<Program> _factory = new();

    public OdpServerFixture()
    {
        // Port 0 lets the OS pick a free port. Kestrel must be chosen before StartServer so that
        // the server listens on a real socket and the add-on's own HTTP calls can reach it.
        _factory.UseKestrel(0);
        _factory.StartServer();
        BaseUrl = _factory.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    public string BaseUrl { get; }

    public void Dispose() => _factory.Dispose();
}

public static class OdpTestHost
{
    /// <summary>
    /// Two instances of the stand-in's data file: Europe tracks site Main at HeadEnd, America
    /// tracks site Partner at BodyEnd; the vuid cookie identifies the visitor.
    /// </summary>
    public static Dictionary<string, string?> Settings(string apiBase, params (string Key, string? Value)[] changes)
    {
        // Europe sets no InjectionLocation, so it gets whatever default the add-on applies. The
        // {PublicApiKey} placeholder is left in the template for the add-on to fill in.
        var settings = new Dictionary<string, string?>
        {
            ["Dalnonix:Odp:ApiBase"] = apiBase,
            ["Dalnonix:Odp:ApiPathPrefix"] = "/v3",
            ["Dalnonix:Odp:ApiCircuitBreakerFailureThreshold"] = "2",
            ["Dalnonix:Odp:Identifiers:0:Field"] = "vuid",
            ["Dalnonix:Odp:Instances:Europe:PublicApiKey"] = "eu-public",
            ["Dalnonix:Odp:Instances:Europe:PrivateApiKey"] = "eu-private",
            ["Dalnonix:Odp:Instances:Europe:Tracking:Sites:0"] = "Main",
            ["Dalnonix:Odp:Instances:Europe:Tracking:SnippetUrlTemplate"] = apiBase + "/v2/{PublicApiKey}/snippet.json",
            ["Dalnonix:Odp:Instances:America:PublicApiKey"] = "us-public",
            ["Dalnonix:Odp:Instances:America:PrivateApiKey"] = "us-private",
            ["Dalnonix:Odp:Instances:America:Tracking:Sites:0"] = "Partner",
            ["Dalnonix:Odp:Instances:America:Tracking:SnippetUrlTemplate"] = apiBase + "/v2/{PublicApiKey}/snippet.json",
            ["Dalnonix:Odp:Instances:America:Tracking:InjectionLocation"] = "BodyEnd"
        };
        // Changes are applied in order, so a later entry for the same key wins. For example,
        // ("Dalnonix:Odp:Instances:Europe:Tracking:Sites:0", "Nowhere") replaces "Main".
        foreach (var (key, value) in changes)
        {
            settings[key] = value;
        }
        return settings;
    }

    public static void AddCmsHost(IServiceCollection services, IConfiguration configuration)
    {
        services.AddLogging();
        services.AddDalnonixOdp(configuration);
        // The site names match the Tracking:Sites values. The hosts main.test and partner.test let
        // a request pick its site by host name.
        var sites = new SiteDefinitionRepository([
            new SiteDefinition { Name = "Main", Hosts = ["main.test"] },
            new SiteDefinition { Name = "Partner", Hosts = ["partner.test"] }
        ]);
        // The same repository instance backs both interfaces, so lookup and resolution see the
        // same two sites.
        services.AddSingleton<ISiteDefinitionRepository>(sites);
        services.AddSingleton<ISiteDefinitionResolver>(sites);
        // Initialization needs a LocalizationService to add the criterion labels to, and
        // StartTests reads those labels back from it.
        services.AddSingleton<LocalizationService, ProviderBasedLocalizationService>();
    }

    public static ServiceProvider Services(Dictionary<string, string?> settings, Action<IServiceCollection>? more = null)
    {
        var services = new ServiceCollection();
        AddCmsHost(services, new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        // more runs after the defaults are registered, so anything it registers for the same
        // service replaces the earlier registration when resolved.
        more?.Invoke(services);
        return services.BuildServiceProvider();
    }
}
