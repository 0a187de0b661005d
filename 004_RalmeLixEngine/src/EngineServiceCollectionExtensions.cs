/*
 * Registers SettingsStore, ProjectStore, SclGenerator and the session service as singletons, so
 * every consumer resolving them from the container shares one instance of each.
 */
using RalmeLix.Engine.Persistence;
using RalmeLix.Engine.Scl;
using RalmeLix.Engine.Session;
using Microsoft.Extensions.DependencyInjection;

namespace RalmeLix.Engine;

public static class EngineServiceCollectionExtensions
{
    public static IServiceCollection AddNornemexEngine(this IServiceCollection services)
    {
        services.AddSingleton<SettingsStore>();
        services.AddSingleton<ProjectStore>();
        services.AddSingleton<SclGenerator>();
        services.AddSingleton<SessionService>();
        return services;
    }
}
