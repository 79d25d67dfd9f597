/*
 * Example host doing the CMS host's part for the add-on: it registers the add-on, the stand-in's
 * site definitions (from the Sites setting) and localization service, sets the service locator,
 * runs the initialization modules, adds the snippet middleware and serves the module's
 * ClientResources. "/" is the criterion editor; "/evaluate" evaluates the submitted criterion for
 * the current visitor.
 */
using System.Net;
using System.Reflection;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Localization;
using EPiServer.Personalization.VisitorGroups;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;
using EPiServer.Web;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Dalnonix.Cms.Odp.Audiences.Criteria;
using Dalnonix.Cms.Odp.Audiences.Models;
using Dalnonix.Cms.Odp.Extensions;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddDalnonixOdp(builder.Configuration);
// A missing Sites section gives an empty site list instead of null, so the repository never holds
// a null sequence.
var sites = new SiteDefinitionRepository(builder.Configuration.GetSection("Sites").Get<List<SiteDefinition>>() ?? []);
// The one repository object is registered under both interfaces, so listing sites and resolving
// host names read the same list.
builder.Services.AddSingleton<ISiteDefinitionRepository>(sites);
builder.Services.AddSingleton<ISiteDefinitionResolver>(sites);
// The service starts with no providers, and with none it returns the key itself, so labels show
// their keys until a provider is inserted.
builder.Services.AddSingleton<LocalizationService, ProviderBasedLocalizationService>();
// Transient, so each /evaluate request gets its own criterion and setting its Model cannot leak
// into another request.
builder.Services.AddTransient<OdpAudienceCriterion>();

var app = builder.Build();
// Set before the modules run and before any request, because the selection factories are made with
// their parameterless constructors and can only reach services through the locator.
ServiceLocator.Current = app.Services;
new InitializationEngine(app.Services).Initialize();

app.UseDalnonixOdp();
// Each protected module gets its own request path, but every one of them serves the same
// ClientResources folder under the app's base directory.
foreach (var module in app.Services.GetRequiredService<IOptions<ProtectedModuleOptions>>().Value.Items)
{
    app.UseStaticFiles(new StaticFileOptions
    {
        RequestPath = $"/modules/{module.Name}/ClientResources",
        FileProvider = new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "ClientResources"))
    });
}

app.MapGet("/", (HttpRequest request, LocalizationService localization) =>
{
    var criterion = typeof(OdpAudienceCriterion).GetCustomAttribute<VisitorGroupCriterionAttribute>()!;
    // Properties without a CriterionPropertyEditorAttribute are dropped, and the rest appear in
    // the order of their editor's Order value.
    var fields = typeof(OdpAudienceCriterionModel).GetProperties()
        .Select(p => (Property: p, Editor: p.GetCustomAttribute<CriterionPropertyEditorAttribute>()!))
        .Where(f => f.Editor != null)
        .OrderBy(f => f.Editor.Order)
        .Select(f =>
        {
            // The value comes back through the query string that the Edit link of /evaluate
            // builds, so the choices made survive a round trip; an option is preselected only when
            // its value equals it exactly.
            var saved = request.Query[f.Property.Name].ToString();
            var factory = (ISelectionFactory)Activator.CreateInstance(f.Editor.SelectionFactoryType!)!;
            var options = factory.GetSelectListItems(f.Property.PropertyType)
                .Select(o => $"<option value=\"{Encode(o.Value)}\"{(o.Value == saved ? " selected" : "")}>{Encode(o.Text)}</option>");
            // A property without a label key gets an empty label, while a key that has no text
            // shows the key itself.
            var label = f.Editor.LabelTranslationKey is { } key ? localization.GetString(key) : "";
            return $"<p><label>{Encode(label)} <select name=\"{f.Property.Name}\" data-value=\"{Encode(saved)}\">{string.Concat(options)}</select></label></p>";
        });
    return Page(criterion.DisplayName!,
        $"<form method=\"post\" action=\"/evaluate\">{string.Concat(fields)}<button>Evaluate</button></form>" +
        $"<script src=\"/modules/{criterion.ScriptShellModuleName}/{criterion.ScriptUrl}\"></script>");
});

app.MapPost("/evaluate", async (HttpContext context, OdpAudienceCriterion criterion) =>
{
    var form = await context.Request.ReadFormAsync();
    // The submitted fields replace the whole model; a field missing from the form becomes an empty
    // string.
    criterion.Model = new OdpAudienceCriterionModel
    {
        Instance = form["Instance"].ToString(),
        Condition = form["Condition"].ToString(),
        AudienceId = form["AudienceId"].ToString()
    };
    var matched = criterion.IsMatch(context.User, context);
    // Rebuilds the submitted fields as an encoded query string, for example Instance=a and
    // Condition=MemberOf give "?Instance=a&Condition=MemberOf", so the link becomes
    // "/?Instance=a&Condition=MemberOf"; an empty form gives an empty string and the link "/".
    var saved = QueryString.Create(form.Select(f => KeyValuePair.Create(f.Key, (string?)f.Value.ToString())));
    return Page("Evaluation", $"<p id=\"result\">{(matched ? "Match" : "No match")}</p><p><a href=\"/{saved}\">Edit the criterion</a></p>");
});

app.Run();

// Null becomes an empty string before encoding, so callers can pass optional values directly.
static string Encode(string? text) => WebUtility.HtmlEncode(text ?? "");

// Only the title is encoded here; the body is inserted as given, so callers must encode anything
// they put into it.
static IResult Page(string title, string body) => Results.Content(
    $"<!DOCTYPE html><html><head><title>{Encode(title)}</title></head><body><h1>{Encode(title)}</h1>{body}</body></html>", "text/html");
