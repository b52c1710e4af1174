// Stand-in for the Furion framework (not served): App, [MapHub] and the start-up calls Program.cs makes.
using System.Reflection;
using Furion.DynamicApiController;
using Furion.FriendlyException;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Furion;

public static class App
{
    public static IServiceProvider RootServices { get; private set; }
    /// <summary>
    /// The engine's assembly: it holds the hubs and the Resources/Lang texts.
    /// </summary>
    public static string AssemblyName { get; private set; }
    public static HttpContext HttpContext => GetService<IHttpContextAccessor>()?.HttpContext;
    public static T GetService<T>() where T : class => RootServices?.GetService<T>();

    /// <summary>
    /// Serves every IDynamicApiController class as a controller and answers Oops errors as RESTfulResult.
    /// </summary>
    public static IMvcBuilder AddDynamicApiControllers(this IMvcBuilder mvc)
    {
        mvc.Services.AddHttpContextAccessor();
        mvc.ConfigureApplicationPartManager(m => m.FeatureProviders.Add(new DynamicApiControllerFeatureProvider()));
        return mvc.AddMvcOptions(o =>
        {
            o.Conventions.Add(new DynamicApiControllerConvention());
            o.Filters.Add<FriendlyExceptionFilter>();
        });
    }

    /// <summary>
    /// Keeps the app's services for App, L and Log, and maps each [MapHub] hub at its path.
    /// </summary>
    public static WebApplication UseFurion(this WebApplication app)
    {
        RootServices = app.Services;
        AssemblyName = app.Environment.ApplicationName;
        var mapHub = typeof(HubEndpointRouteBuilderExtensions).GetMethod("MapHub", 1, [typeof(IEndpointRouteBuilder), typeof(string)]);
        foreach (var hub in Assembly.Load(AssemblyName).GetTypes())
        {
            if (hub.GetCustomAttribute<MapHubAttribute>() is { } map)
            {
                mapHub.MakeGenericMethod(hub).Invoke(null, [app, map.Pattern]);
            }
        }
        return app;
    }

    public static string GetRemoteIpAddressToIPv4(this HttpContext context)
    {
        return context.Connection.RemoteIpAddress?.MapToIPv4().ToString();
    }
}

[AttributeUsage(AttributeTargets.Class)]
public class MapHubAttribute(string pattern) : Attribute
{
    public string Pattern { get; } = pattern;
}
