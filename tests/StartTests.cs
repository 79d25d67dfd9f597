/*
 * Jobs 1 to 3: the settings are validated when the host starts, and the initialization modules
 * check the tracked sites against the CMS site definitions and add the criterion's labels.
 */
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Localization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Dalnonix.Cms.Odp.Extensions;

namespace Dalnonix.Cms.Odp.Tests;

/// <summary>
/// Covers two start paths. StartHost builds a generic host with only the add-on registered and
/// starts it, so that settings validation surfaces as OptionsValidationException. The site and
/// label tests instead run InitializationEngine directly against a provider from
/// OdpTestHost.Services. Api is a loopback address, and no test here needs a server that answers on
/// it.
/// </summary>
public class StartTests
{
    private const string Api = "http://127.0.0.1:1";

    /// <summary>
    /// The validation error is expected from StartAsync. StopAsync is reached only when start
    /// succeeds.
    /// </summary>
    private static async Task StartHost(Dictionary<string, string?> settings)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Configuration.AddInMemoryCollection(settings);
        builder.Services.AddDalnonixOdp(builder.Configuration);
        using var host = builder.Build();
        await host.StartAsync();
        await host.StopAsync();
    }

    [Fact]
    public async Task Good_settings_start_the_host()
    {
        await StartHost(OdpTestHost.Settings(Api));
    }

    [Theory]
    [InlineData("Dalnonix:Odp:ApiBase", "", "The ApiBase field is required.")]
    [InlineData("Dalnonix:Odp:ApiCircuitBreakerFailureThreshold", "1", "ApiCircuitBreakerFailureThreshold must be between 2")]
    [InlineData("Dalnonix:Odp:Instances:Europe:PrivateApiKey", "", "Instance 'Europe': The PrivateApiKey field is required.")]
    [InlineData("Dalnonix:Odp:Instances:America:PublicApiKey", "eu-public", "Duplicate PublicApiKey 'eu-public' in instances")]
    [InlineData("Dalnonix:Odp:Instances:America:Tracking:Sites:0", "main", "is mapped in both instance 'America' and 'Europe'")]
    public async Task Bad_settings_stop_the_host_with_their_message(string key, string value, string message)
    {
        // Each case changes one key in otherwise good settings. "1" is below the minimum threshold
        // of 2. Setting America's PublicApiKey to "eu-public" duplicates Europe's key. Mapping
        // America to "main" clashes with Europe's "Main", so the site name check ignores case.
        var error = await Assert.ThrowsAsync<OptionsValidationException>(() => StartHost(OdpTestHost.Settings(Api, (key, value))));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task Settings_without_instances_stop_the_host()
    {
        // Only ApiBase is set, so there are no instances at all.
        var error = await Assert.ThrowsAsync<OptionsValidationException>(() => StartHost(new() { ["Dalnonix:Odp:ApiBase"] = Api }));
        Assert.Contains("At least one instance must be configured", error.Message);
    }

    [Fact]
    public void Unknown_tracking_site_stops_the_start_listing_the_sites()
    {
        // "Nowhere" replaces Main as Europe's tracked site. The message must name it and list both
        // defined sites.
        using var services = OdpTestHost.Services(OdpTestHost.Settings(Api, ("Dalnonix:Odp:Instances:Europe:Tracking:Sites:0", "Nowhere")));
        var error = Assert.Throws<InvalidOperationException>(() => new InitializationEngine(services).Initialize());
        Assert.Contains("CMS site 'Nowhere'", error.Message);
        Assert.Contains("Available CMS sites: Main, Partner.", error.Message);
    }

    [Fact]
    public void Start_adds_the_criterion_labels()
    {
        using var services = OdpTestHost.Services(OdpTestHost.Settings(Api));
        // Initialize has to run before the labels are read, because the labels come from
        // initialization and not from configuration.
        new InitializationEngine(services).Initialize();
        var localization = services.GetRequiredService<LocalizationService>();
        Assert.Equal("ODP instance", localization.GetString("/dalnonix/odp/criterion/instance"));
        Assert.Equal("Condition", localization.GetString("/dalnonix/odp/criterion/condition"));
        Assert.Equal("Audience", localization.GetString("/dalnonix/odp/criterion/audience"));
    }
}
