/*
 * An audience with a required id and name and an optional size.
 */
namespace Dalnonix.Cms.Odp.Services.Models;

public class OdpAudience
{
    public required string Id { get; set; }
    public required string Name { get; set; }
    public long? Size { get; set; }
}
