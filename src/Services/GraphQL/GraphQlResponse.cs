/*
 * Models a GraphQL reply as its data plus an error list. Each error holds a message, a path and an
 * extension map. Code and classification are read from that map and turned into strings, or null
 * when the map, the key or the value is missing.
 */
namespace Dalnonix.Cms.Odp.Services.GraphQL;

/// <summary>
/// Represents a GraphQL response. GraphQL responses often return with a 200 (success)
/// status code, but then the response body contains an errors array. This class is used
/// to contain those errors. Partial data may be returned as well as actual business
/// errors (e.g. "Audience not found"), so if the errors array is present, we may still
/// see data.
/// </summary>
public record GraphQlResponse<T>(T Data, List<GraphQlError> Errors)
{
    /// <summary>
    /// Success means "no GraphQL errors in the response body". This is intentionally
    /// looser than "Data is non-null": ODP can return HTTP 200 with data AND errors
    /// ("partial success"), which callers want to treat as success but inspect
    /// <see cref="Errors"/> for.
    /// </summary>
    public bool IsSuccessful => Errors == null || Errors.Count == 0;
}

/// <summary>
/// Represents an error returned in a GraphQL response.
/// </summary>
public record GraphQlError(
    string Message,
    List<object>? Path,
    Dictionary<string, object>? Extensions)
{
    /// <summary>
    /// The "== true" turns the null from a missing map into false.
    /// </summary>
    public string? Code => Extensions?.TryGetValue("code", out var code) == true ? code?.ToString() : null;

    public string? Classification => Extensions?.TryGetValue("classification", out var classification) == true ? classification?.ToString() : null;

    public override string ToString()
    {
        // For example, path ["audience", 0], message "Not found" and classification "NOT_FOUND"
        // give "audience.0: Not found [NOT_FOUND]".
        var pathPrefix = Path is { Count: > 0 } ? string.Join(".", Path) + ": " : "";
        var classificationSuffix = Classification != null ? " [" + Classification + "]" : "";
        return pathPrefix + Message + classificationSuffix;
    }
}
