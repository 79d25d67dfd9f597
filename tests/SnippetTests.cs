/*
 * Job 7: UseDalnonixOdp puts the tracked site's snippet, fetched from the ODP server stand-in, into
 * HTML pages, and leaves every other response as it was.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Dalnonix.Cms.Odp.Extensions;

namespace Dalnonix.Cms.Odp.Tests;

/// <summary>
/// Each call to Get builds a fresh minimal web app on TestServer. UseDalnonixOdp runs ahead of a
/// terminal handler that writes a fixed page with the given content type, and the app is requested
/// under a chosen host so the body can be compared. The class fixture shares one ODP server across
/// every test in the class. Snippet builds the expected markup from a public key, and it must match
/// what the server returns for that key.
/// </summary>
public class SnippetTests(OdpServerFixture server) : IClassFixture<OdpServerFixture>
{
    private const string Page = "<html><head></head><body></body></html>";

    /// <summary>
    /// Doubled braces in the interpolated string produce literal braces in the script.
    /// </summary>
    private static string Snippet(string key) => $"<script data-odp-key=\"{key}\">window.odp = {{ publicApiKey: '{key}' }};</script>";

    /// <summary>
    /// The middleware is registered before Run, so it sees the response that the handler writes.
    /// The host in BaseAddress becomes the request's Host header, which selects site Main, site
    /// Partner or no site.
    /// </summary>
    private async Task<string> Get(string host, string contentType, params (string Key, string? Value)[] changes)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Configuration.AddInMemoryCollection(OdpTestHost.Settings(server.BaseUrl, changes));
        OdpTestHost.AddCmsHost(builder.Services, builder.Configuration);
        await using var app = builder.Build();
        app.UseDalnonixOdp();
        app.Run(context =>
        {
            context.Response.ContentType = contentType;
            return context.Response.WriteAsync(Page);
        });
        await app.StartAsync();
        var client = app.GetTestClient();
        client.BaseAddress = new Uri($"http://{host}/");
        return await client.GetStringAsync("/");
    }

    [Fact]
    public async Task Snippet_lands_at_the_instance_place()
    {
        Assert.Equal($"<html><head>{Snippet("eu-public")}</head><body></body></html>", await Get("main.test", "text/html; charset=utf-8"));
        // America's BodyEnd location puts the snippet inside the body instead of the head.
        Assert.Equal($"<html><head></head><body>{Snippet("us-public")}</body></html>", await Get("partner.test", "text/html"));
    }

    [Theory]
    [InlineData("elsewhere.test", "text/html")]
    [InlineData("main.test", "text/plain")]
    [InlineData("main.test", "text/html", "http://127.0.0.1:1/snippet.json")]
    public async Task Other_responses_pass_unchanged(string host, string contentType, string? snippetUrl = null)
    {
        // The third case points Europe's snippet URL at a loopback port that nothing here serves,
        // so the fetch fails and the page must come back unchanged. The other cases keep the
        // default settings and use [].
        var changes = snippetUrl is null ? [] : new (string, string?)[]
        {
            ("Dalnonix:Odp:Instances:Europe:Tracking:SnippetUrlTemplate", snippetUrl)
        };
        Assert.Equal(Page, await Get(host, contentType, changes));
    }
}
