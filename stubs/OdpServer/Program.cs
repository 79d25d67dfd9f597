/*
 * Stand-in for the ODP server (not to be had here). It answers the add-on's GraphQL queries at
 * POST /v3/graphql for the instance whose private key the x-api-key header carries, and serves
 * each instance's tracking snippet at GET /v2/{PublicApiKey}/snippet.json. Every answer is
 * computed from the data file named by the DataFile setting: instances, their audiences with sizes,
 * and the "field:value" identifiers that are members of each audience.
 */
using System.Text.Json;
using GraphQL;
using GraphQL.SystemTextJson;
using GraphQL.Transport;
using GraphQL.Types;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var data = JsonSerializer.Deserialize<OdpData>(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, app.Configuration["DataFile"]!)))!;
var schema = Schema.For("""
    type Audience { id: String! name: String! size: Long }
    type AudienceEdge { node: Audience! }
    type AudienceConnection { edges: [AudienceEdge!]! }
    input IdentifierInput { field: String! value: String! }
    type Query {
      audiences: AudienceConnection!
      audienceMembership(identifiers: [IdentifierInput!]!, audienceIds: [String!]!): [String!]!
    }
    """, b => b.Types.Include<Query>());
var executer = new DocumentExecuter();
var serializer = new GraphQLSerializer();

app.MapPost("/v3/graphql", async (HttpContext http) =>
{
    var instance = data.Instances.FirstOrDefault(i => i.PrivateApiKey == http.Request.Headers["x-api-key"].ToString());
    if (instance == null)
    {
        http.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    var request = await serializer.ReadAsync<GraphQLRequest>(http.Request.Body, http.RequestAborted);
    var result = await executer.ExecuteAsync(o =>
    {
        o.Schema = schema;
        o.Query = request?.Query;
        o.Variables = request?.Variables;
        o.UserContext = new Dictionary<string, object?> { [nameof(Instance)] = instance };
    });
    http.Response.ContentType = "application/json";
    await serializer.WriteAsync(http.Response.Body, result, http.RequestAborted);
});

app.MapGet("/v2/{publicApiKey}/snippet.json", (string publicApiKey) =>
    data.Instances.Any(i => i.PublicApiKey == publicApiKey)
        ? Results.Json(new { snippet = $"<script data-odp-key=\"{publicApiKey}\">window.odp = {{ publicApiKey: '{publicApiKey}' }};</script>" })
        : Results.NotFound());

app.Run();

[GraphQLMetadata("Query")]
public class Query
{
    public AudienceConnection Audiences(IResolveFieldContext context)
    {
        return new AudienceConnection(CurrentInstance(context).Audiences.Select(a => new AudienceEdge(a)).ToList());
    }

    /// <summary>
    /// The requested audiences that any of the identifiers is a member of; an unknown audience is
    /// an error.
    /// </summary>
    public List<string> AudienceMembership(IResolveFieldContext context)
    {
        var identifiers = context.GetArgument<List<Dictionary<string, object>>>("identifiers")
            .Select(i => $"{i["field"]}:{i["value"]}")
            .ToHashSet();
        var audiences = CurrentInstance(context).Audiences;
        return context.GetArgument<List<string>>("audienceIds")
            .Select(id => audiences.FirstOrDefault(a => a.Id == id) ?? throw new ExecutionError($"Audience '{id}' not found"))
            .Where(a => a.Members.Any(identifiers.Contains))
            .Select(a => a.Id)
            .ToList();
    }

    private static Instance CurrentInstance(IResolveFieldContext context) => (Instance)context.UserContext[nameof(Instance)]!;
}

public record OdpData(List<Instance> Instances);
public record Instance(string PublicApiKey, string PrivateApiKey, List<Audience> Audiences);
public record Audience(string Id, string Name, long? Size, List<string> Members);
public record AudienceEdge(Audience Node);
public record AudienceConnection(List<AudienceEdge> Edges);
