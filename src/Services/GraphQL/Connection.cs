/*
 * A Relay-style connection: a list of edges, each holding one node.
 */
namespace Dalnonix.Cms.Odp.Services.GraphQL;

public record Connection<T>(List<Edge<T>> Edges);
public record Edge<T>(T Node);
