using Microsoft.Extensions.DependencyInjection;

namespace Valdazo.Composition;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// The modules run in this order against one collection; a later module registering the same
    /// service type wins for single resolves.
    /// </summary>
    public static IServiceCollection AddServices(this IServiceCollection services)
    {
        // Each module returns the same collection, so the chain stays flat.
        return services
            .AddInfrastructure()
            .AddProcessing()
            .AddExternalApis()
            .AddNavigation()
            .AddAuth()
            .AddUpload()
            .AddViewModels();
    }
}
