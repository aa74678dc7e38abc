/*
 * Wires the tracking hub into an ASP.NET Core app. One method registers SignalR and the shared
 * NotifierService singleton, and the other maps the hub endpoint.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.Workflow.RealTimeTrackingPlugin.Hubs;
using RenvoVio.Workflow.RealTimeTrackingPlugin.Notifiers;

namespace RenvoVio.Workflow.RealTimeTrackingPlugin;

public static class RealTimeTrackingExtensions
{
    /// <summary>
    /// Maps SignalR endpoint for JD Tracking
    /// </summary>
    /// <param name="pattern"><example>"/trackingHub"</example></param>
    public static Microsoft.AspNetCore.Builder.HubEndpointConventionBuilder MapRealTimeTracking(this IEndpointRouteBuilder endpoints, string pattern = "/workflowHub")
    {
        return endpoints.MapHub<WorkflowEngineHub>(pattern);
    }
    
    /// <summary>
    /// Registers services for JD Tracking
    /// </summary>
    public static IServiceCollection AddRealTimeTracking(this IServiceCollection services)
    {
        services.AddSignalR();
        // The plugin's service-provider constructor throws if this singleton is missing, so this
        // registration must come before the plugin is built.
        services.AddSingleton<NotifierService>();
        return services;
    }
}
