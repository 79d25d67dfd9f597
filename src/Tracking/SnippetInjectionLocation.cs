/*
 * Where the tracking snippet is injected in a page; HeadEnd is the default in OdpTrackingOptions.
 */
namespace Dalnonix.Cms.Odp.Tracking;

public enum SnippetInjectionLocation
{
    HeadEnd,
    BodyEnd
}
