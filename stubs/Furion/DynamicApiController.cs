// Stand-in for the Furion framework (not served): IDynamicApiController classes served as controllers.
// Route: api/{class name less AppService/Service}/{method name less Async}, kebab-case. Verb: the method's
// own Http attribute, else GET for names that begin with Get, else POST. Parameters with no binding
// attribute: simple ones from the query, complex ones from the JSON body.
using System.ComponentModel;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Routing;

namespace Furion.DynamicApiController;

public interface IDynamicApiController
{
}

internal class DynamicApiControllerFeatureProvider : ControllerFeatureProvider
{
    protected override bool IsController(TypeInfo type)
    {
        return type.IsClass && type.IsPublic && !type.IsAbstract && typeof(IDynamicApiController).IsAssignableFrom(type);
    }
}

internal class DynamicApiControllerConvention : IApplicationModelConvention
{
    public void Apply(ApplicationModel application)
    {
        foreach (var controller in application.Controllers.Where(c => typeof(IDynamicApiController).IsAssignableFrom(c.ControllerType)))
        {
            var area = Kebab(Regex.Replace(controller.ControllerType.Name, "(AppService|Service)$", ""));
            foreach (var action in controller.Actions)
            {
                var route = $"api/{area}/{Kebab(Regex.Replace(action.ActionMethod.Name, "Async$", ""))}";
                foreach (var selector in action.Selectors)
                {
                    selector.AttributeRouteModel = new AttributeRouteModel(new RouteAttribute(route));
                    if (!selector.ActionConstraints.OfType<HttpMethodActionConstraint>().Any())
                    {
                        string[] verb = [action.ActionMethod.Name.StartsWith("Get") ? "GET" : "POST"];
                        selector.ActionConstraints.Add(new HttpMethodActionConstraint(verb));
                        selector.EndpointMetadata.Add(new HttpMethodMetadata(verb));
                    }
                }
                foreach (var parameter in action.Parameters.Where(p => p.BindingInfo?.BindingSource == null))
                {
                    var simple = TypeDescriptor.GetConverter(parameter.ParameterType).CanConvertFrom(typeof(string));
                    parameter.BindingInfo = new BindingInfo { BindingSource = simple ? BindingSource.Query : BindingSource.Body };
                }
            }
        }
    }

    private static string Kebab(string name) => Regex.Replace(name, "(?<!^)([A-Z])", "-$1").ToLowerInvariant();
}
