/*
 * An exception that carries only a message, with no inner exception.
 */
namespace Dalnonix.Cms.Odp.Services;

public class OdpGraphQlException : Exception
{
    public OdpGraphQlException(string message) : base(message)
    {

    }
}
