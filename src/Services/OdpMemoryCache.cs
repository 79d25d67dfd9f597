/*
 * Adds nothing to MemoryCache: the constructor only forwards the options, so the size limit and
 * compaction come entirely from the caller.
 */
using Microsoft.Extensions.Caching.Memory;

namespace Dalnonix.Cms.Odp.Services;

/// <summary>
/// Dalnonix service container instantiates services by looking for a compatible constructor.
/// When there are multiple singletons with the same signature (e.g. IMemoryCache), it can't decide
/// which implementation to pass to the constructor and boom. This class disambiguates.
/// </summary>
public sealed class OdpMemoryCache : MemoryCache
{
    public OdpMemoryCache(MemoryCacheOptions options) : base(options)
    {

    }
}
