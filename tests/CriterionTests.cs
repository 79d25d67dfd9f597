/*
 * Jobs 4 and 5: the audience criterion asks the ODP server stand-in through the real resolver,
 * factory and client, and the selection factories give the editor its choices.
 */
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.Cms.Odp.Audiences.Criteria;
using Dalnonix.Cms.Odp.Audiences.Models;
using Dalnonix.Cms.Odp.Audiences.SelectionFactories;
using Dalnonix.Cms.Odp.Services;

namespace Dalnonix.Cms.Odp.Tests;

/// <summary>
/// xUnit creates a new instance of this class for each test, so _calls starts at zero each time,
/// while the one server fixture is shared by all of them.
/// </summary>
public class CriterionTests(OdpServerFixture server) : IClassFixture<OdpServerFixture>
{
    private int _calls;

    /// <summary>
    /// Every HttpClient the provider builds gets the counter handler, so _calls counts outgoing
    /// HTTP requests; the given changes override the default settings.
    /// </summary>
    private ServiceProvider Services(string apiBase, params (string Key, string? Value)[] changes) =>
        OdpTestHost.Services(OdpTestHost.Settings(apiBase, changes), services => services.ConfigureHttpClientDefaults(
            client => client.AddHttpMessageHandler(() => new CallCounter(() => Interlocked.Increment(ref _calls)))));

    /// <summary>
    /// ActivatorUtilities takes the criterion's constructor dependencies from the provider; the
    /// principal is passed as null.
    /// </summary>
    private static bool IsMatch(IServiceProvider services, AudienceCondition condition, string? cookies, string audienceId = "newsletter")
    {
        var criterion = ActivatorUtilities.CreateInstance<OdpAudienceCriterion>(services);
        criterion.Model = new OdpAudienceCriterionModel { Instance = "eu-public", Condition = condition.ToString(), AudienceId = audienceId };
        var context = new DefaultHttpContext();
        if (cookies is not null)
        {
            // Cookies are set as a raw Cookie header, for example "a=1; b=2", which the request
            // parses into its cookie collection.
            context.Request.Headers.Cookie = cookies;
        }
        return criterion.IsMatch(null!, context);
    }

    [Fact]
    public void Member_matches_MemberOf_also_by_the_dropdown_value_and_the_answers_are_cached()
    {
        using var services = Services(server.BaseUrl);
        // The first check calls the server; the NotaMemberOf check with the same cookie reuses the
        // cached answer.
        Assert.True(IsMatch(services, AudienceCondition.MemberOf, "vuid=visitor-1"));
        Assert.False(IsMatch(services, AudienceCondition.NotaMemberOf, "vuid=visitor-1"));
        // A different visitor gives a different cache key and so the second call.
        Assert.False(IsMatch(services, AudienceCondition.MemberOf, "vuid=visitor-2"));
        Assert.True(IsMatch(services, AudienceCondition.NotaMemberOf, "vuid=visitor-2"));
        // The dropdown's "instance::audience" value reaches the same cached answer, so the total
        // stays at two calls.
        Assert.True(IsMatch(services, AudienceCondition.MemberOf, "vuid=visitor-1", "eu-public::newsletter"));
        Assert.Equal(2, _calls);
    }

    [Fact]
    public void Instance_identifiers_replace_the_root_ones()
    {
        using var services = Services(server.BaseUrl,
            ("Dalnonix:Odp:Instances:Europe:Identifiers:0:Field", "email"),
            ("Dalnonix:Odp:Instances:Europe:Identifiers:0:CookieName", "mail"));
        // The instance's identifier reads the email field from the "mail" cookie instead of the
        // root vuid identifier, so in the next check neither the vuid cookie nor a cookie named
        // "email" counts.
        Assert.True(IsMatch(services, AudienceCondition.MemberOf, "mail=ann@example.com"));
        Assert.False(IsMatch(services, AudienceCondition.MemberOf, "vuid=visitor-1; email=ann@example.com"));
    }

    [Fact]
    public void Visitor_without_identifier_cookies_is_a_non_member_without_a_call()
    {
        using var services = Services(server.BaseUrl);
        Assert.False(IsMatch(services, AudienceCondition.MemberOf, null));
        // The empty vuid value is skipped and the other cookie is not configured, so no
        // identifiers remain and the server is never called.
        Assert.True(IsMatch(services, AudienceCondition.NotaMemberOf, "other=visitor-1; vuid="));
        Assert.Equal(0, _calls);
    }

    [Fact]
    public void Refused_key_counts_as_non_member()
    {
        // The server answers 401 for an unknown private key; the criterion treats that failure as
        // not a member for both conditions.
        using var services = Services(server.BaseUrl, ("Dalnonix:Odp:Instances:Europe:PrivateApiKey", "wrong"));
        Assert.False(IsMatch(services, AudienceCondition.MemberOf, "vuid=visitor-1"));
        Assert.True(IsMatch(services, AudienceCondition.NotaMemberOf, "vuid=visitor-1"));
    }

    [Fact]
    public void Server_down_opens_the_breaker_after_the_threshold()
    {
        // Nothing listens on port 1, so every call fails to connect.
        using var services = Services("http://127.0.0.1:1");
        for (var visitor = 1; visitor <= 4; visitor++)
        {
            // Each visitor has its own cache key, so nothing is cached; after the first two
            // failures the breaker opens, and the last two checks fail without any HTTP request.
            Assert.False(IsMatch(services, AudienceCondition.MemberOf, $"vuid=visitor-{visitor}"));
        }
        Assert.Equal(2, _calls);
    }

    [Fact]
    public async Task GraphQl_errors_throw_with_their_text()
    {
        using var services = Services(server.BaseUrl);
        // Asked directly through the client, because the criterion turns failures into a non-match
        // and would hide the exception.
        var client = services.GetRequiredService<IOdpApiClientFactory>().GetClient("eu-public");
        var error = await Assert.ThrowsAsync<OdpGraphQlException>(
            () => client.CheckAudienceMembershipAsync(new Dictionary<string, string> { ["vuid"] = "visitor-1" }, ["nope"]));
        Assert.Contains("Audience 'nope' not found", error.Message);
    }

    [Fact]
    public void Editor_choices_span_every_instance()
    {
        using var services = Services(server.BaseUrl, ("Dalnonix:Odp:AppBase", "https://app.test"));
        // The selection factories have parameterless constructors and find their services through
        // the locator, so it must be set before they are created.
        ServiceLocator.Current = services;
        Assert.Equal(["America us-public", "Europe eu-public"],
            new OdpInstanceSelectionFactory().GetSelectListItems(typeof(string)).Select(i => $"{i.Text} {i.Value}"));
        Assert.Equal(["MemberOf", "NotaMemberOf"],
            new OdpConditionSelectionFactory().GetSelectListItems(typeof(string)).Select(i => i.Value));
        // Sizes are rounded to short forms, such as 2.5M and 1.5K, and an audience without a size
        // reads "Calculating size..."; each value is "instance::audience id".
        Assert.Equal([
                "VIP customers | ≈ 42 us-public::vip",
                "Newsletter readers | ≈ 2.5M eu-public::newsletter",
                "Recent buyers | ≈ 1.5K eu-public::buyers",
                "New this week | Calculating size... eu-public::fresh"
            ],
            new OdpAudienceSelectionFactory().GetSelectListItems(typeof(string)).Select(i => $"{i.Text} {i.Value}"));
        Assert.Contains(new OdpAudienceLinkSelectionFactory().GetSelectListItems(typeof(string)),
            i => i.Text == "eu-public" && i.Value == "https://app.test/instances/eu-public/audiences/realtime_segments/view/");
    }

    private sealed class CallCounter(Action onCall) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Counts before passing the request on, so attempts that fail to connect are counted
            // as well.
            onCall();
            return base.SendAsync(request, cancellationToken);
        }
    }
}
