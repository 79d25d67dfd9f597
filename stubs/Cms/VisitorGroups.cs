/*
 * Stand-in for the CMS host's visitor-group types (not served here): the criterion and model base
 * classes, their attributes and the selection factory interface, with only the members the add-on
 * uses.
 */
using System.Security.Principal;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace EPiServer.Personalization.VisitorGroups;

[AttributeUsage(AttributeTargets.Class)]
public class VisitorGroupCriterionAttribute : Attribute
{
    public string? Category { get; set; }
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public string? LanguagePath { get; set; }
    public string? ScriptUrl { get; set; }
    public string? ScriptShellModuleName { get; set; }
}

[AttributeUsage(AttributeTargets.Property)]
public class CriterionPropertyEditorAttribute : Attribute
{
    public int Order { get; set; }
    public string? LabelTranslationKey { get; set; }
    public Type? SelectionFactoryType { get; set; }
}

public interface ICriterionModel
{
    ICriterionModel Copy();
}

public abstract class CriterionModelBase : ICriterionModel
{
    public abstract ICriterionModel Copy();

    protected ICriterionModel ShallowCopy() => (ICriterionModel)MemberwiseClone();
}

public abstract class CriterionBase<TModel> where TModel : class, ICriterionModel, new()
{
    public TModel Model { get; set; } = new();

    public abstract bool IsMatch(IPrincipal principal, HttpContext httpContext);
}

public interface ISelectionFactory
{
    IEnumerable<SelectListItem> GetSelectListItems(Type propertyType);
}
