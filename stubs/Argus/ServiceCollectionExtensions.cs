// Stand-in for NordeRix.Argus (the maker's update-check client, not served by any registry):
// registration of the update check with Microsoft.Extensions.DependencyInjection.
namespace NordeRix.Argus;

using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

public static class ServiceCollectionExtensions
{
    /// <summary>Timeout of one release-server request.</summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Registers the host's policy (singleton) under both library names.</summary>
    public static IServiceCollection AddUpdateCheckPolicy<T>(this IServiceCollection services)
        where T : class, IUpdateCheckPolicy
    {
        services.AddSingleton<IUpdateCheckPolicy, T>();
        services.TryAddSingleton<RedEye.Argus.IUpdateCheckPolicy>(sp =>
            new RedEye.Argus.UpdateCheckPolicyForwarder(sp.GetRequiredService<IUpdateCheckPolicy>()));
        return services;
    }

    /// <summary>Registers the host's last-check store (singleton).</summary>
    public static IServiceCollection AddLastCheckPersister<T>(this IServiceCollection services)
        where T : class, ILastCheckPersister
    {
        services.AddSingleton<ILastCheckPersister, T>();
        return services;
    }

    /// <summary>
    /// Registers <paramref name="config"/>, the <see cref="UpdateCheckClient"/> (given the policy
    /// and persister registered before, when there are any) and the <see cref="UpdateCheckRunner"/>,
    /// plus the <c>RedEye.Argus</c> names of the config and the service. Registrations use TryAdd,
    /// so anything the host registered first is kept; the <see cref="UpdateCheckService"/> itself
    /// is the host's to register, with its schedule.
    /// </summary>
    public static IServiceCollection AddNordeRixUpdateCheck(this IServiceCollection services, UpdateCheckConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        services.TryAddSingleton(config);
        services.TryAddSingleton<RedEye.Argus.UpdateCheckConfig>(new RedEye.Argus.UpdateCheckConfig(config));
        services.TryAddSingleton(sp => new UpdateCheckClient(
            new HttpClient { Timeout = RequestTimeout },
            sp.GetRequiredService<UpdateCheckConfig>(),
            sp.GetService<IUpdateCheckPolicy>(),
            sp.GetService<ILastCheckPersister>(),
            sp.GetService<TimeProvider>(),
            sp.GetService<ILogger<UpdateCheckClient>>()));
        services.TryAddSingleton<RedEye.Argus.UpdateCheckService>(sp =>
            new RedEye.Argus.UpdateCheckService(sp.GetRequiredService<UpdateCheckService>()));
        services.TryAddSingleton(sp => new UpdateCheckRunner(
            sp.GetRequiredService<UpdateCheckService>(),
            sp.GetService<ILogger<UpdateCheckRunner>>()));
        return services;
    }
}
