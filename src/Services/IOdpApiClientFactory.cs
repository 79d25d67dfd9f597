/*
 * Returns the API client for the instance that has the given public API key.
 */
namespace Dalnonix.Cms.Odp.Services;

public interface IOdpApiClientFactory
{
    IOdpApiClient GetClient(string publicApiKey);
}
