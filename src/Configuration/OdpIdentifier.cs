/*
 * Maps an identifier field; the cookie name falls back to the field name.
 */
namespace Dalnonix.Cms.Odp.Configuration;

public class OdpIdentifier
{
    public required string Field { get; set; }
    public string? CookieName { get; set; }
    public string EffectiveCookieName => CookieName ?? Field;
}
