using Microsoft.Extensions.DependencyInjection;
using TelvoMex.App;
using TelvoMex.Core.Settings;

namespace TelvoMex.Tests;

/// <summary>
/// The program's own registrations (AppCompositionRoot.Configure) with a private settings file;
/// <paramref name="airgapped"/> saves airgap on, and <paramref name="blockInAppDns"/> blocks in-app DNS
/// too, so no lookup (not even a hop's reverse name) leaves the machine.
/// </summary>
public sealed class ProgramServices : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("telvomex-tests-").FullName;

    public ProgramServices(bool airgapped = true, bool blockInAppDns = true)
    {
        var services = new ServiceCollection();
        AppCompositionRoot.Configure(services);
        var store = new JsonSettingsStore(Path.Combine(_dir, "settings.json"));
        if (airgapped)
            store.Save(store.Current with { Airgap = new AirgapSettings { Enabled = true, BlockInAppDns = blockInAppDns } });
        services.AddSingleton<ISettingsStore>(store);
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
