/*
 * Fetches tracking snippet HTML using the given cache and fetch timeouts; the result may be null.
 */
namespace Dalnonix.Cms.Odp.Tracking;

public interface ISnippetProvider
{
    Task<string?> GetSnippetHtmlAsync(string snippetUrl, int cacheTimeoutSeconds, int snippetTimeoutSeconds);
}
