using Microsoft.Extensions.DependencyInjection;
using TelvoMex.App;
using TelvoMex.Core.Settings;

namespace TelvoMex.Tests;

/// <summary>
/// The program's own registrations (AppCompositionRoot.Configure) with a private settings file;
/// <paramref name="airgapped"/> forces airgap so no lookup leaves the machine.
/// </summary>
public sealed class ProgramServices : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("telvomex-tests-").FullName;

    public ProgramServices(bool airgapped = true)
    {
        var services = new ServiceCollection();
        AppCompositionRoot.Configure(services);
        services.AddSingleton<ISettingsStore>(new JsonSettingsStore(Path.Combine(_dir, "settings.json")));
        if (airgapped)
            services.AddSingleton<IAirgapPolicy>(sp => new SessionAirgapPolicy(new AirgapPolicy(sp.GetRequiredService<ISettingsStore>())));
        Provider = services.BuildServiceProvider();
    }

    public ServiceProvider Provider { get; }

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    public void Dispose()
    {
        Provider.Dispose();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    /// <summary>Polls <paramref name="condition"/> until it holds or <paramref name="limit"/> passes.</summary>
    public static async Task<bool> WaitFor(Func<bool> condition, TimeSpan limit)
    {
        var deadline = DateTime.UtcNow + limit;
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) return false;
            await Task.Delay(100);
        }
        return true;
    }
}
