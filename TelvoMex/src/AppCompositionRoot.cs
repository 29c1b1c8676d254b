using FluentAvalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using Lextm.SharpSnmpLib;
using PacketDotNet;
using NordeRix.Argus;
using SharpPcap;
using Renci.SshNet;
using SkiaSharp;
using TelvoMex.Core.Alerts;
using TelvoMex.Core.Asn;
using TelvoMex.Core.Dashboard;
using TelvoMex.Core.Dns;
using TelvoMex.Core.Health;
using TelvoMex.Core.GeoIp;
using TelvoMex.Core.Lifecycle;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Session;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Tools;
using TelvoMex.Core.Traceroute;
using TelvoMex.Core.Updates;
using TelvoMex.Core.Privacy;
using TelvoMex.Core.Snmp;
using TelvoMex.Platform.Abstractions;
using TelvoMex.Platform.Net;
using TelvoMex.UI;
using TelvoMex.UI.Diagnostics;
using TelvoMex.UI.Dialogs;
using TelvoMex.UI.Theme;
using TelvoMex.UI.ViewModels;

namespace TelvoMex.App;

/// <summary>
/// Composition root for the desktop app.
/// Uses <see cref="ServiceProvider"/> for DI resolution.
/// </summary>
public static class AppCompositionRoot
{
    /// <summary>
    /// Set by Build or by the setter; read before either has run, ServiceProvider throws rather
    /// than returning null.
    /// </summary>
    private static System.IServiceProvider? _serviceProvider;

    /// <summary>
    /// Gets the service provider for resolving view models and services.
    /// </summary>
    public static System.IServiceProvider ServiceProvider
    {
        // Throwing here makes a lookup before startup fail loudly instead of passing a null
        // provider on to callers.
        get => _serviceProvider ?? throw new System.InvalidOperationException("ServiceProvider has not been initialized.");
        set => _serviceProvider = value;
    }

    /// <summary>
    /// Builds and returns a configured service provider.
    /// </summary>
    public static System.IServiceProvider Build(bool verbose = false)
    {
        var services = new ServiceCollection();
        Configure(services, verbose);
        var provider = services.BuildServiceProvider();
        // Stored before UiLog.Initialize so the property already resolves if anything reached from
        // that call reads it.
        _serviceProvider = provider;

        // Initialize static UiLog factory for controls outside DI
        UiLog.Initialize(provider.GetRequiredService<ILoggerFactory>());

        return provider;
    }

    /// <summary>
    /// Configures services in a service collection.
    /// </summary>
    public static void Configure(IServiceCollection services, bool verbose = false)
    {
        // Shared platform services
        PlatformServiceRegistration.AddPlatformServices(services);

        // Probe execution
        services.AddSingleton<IPacketRecorderSource>(sp =>
            new PcapRecorderBridge(
                sp.GetRequiredService<IPlatformPcap>(),
                sp.GetRequiredService<ILogger<PcapRecorderBridge>>()));
        services.AddSingleton<IProbeExecutorFactory>(sp =>
            new ProbeExecutorFactory(
                sp.GetRequiredService<ILoggerFactory>(),
                sp.GetRequiredService<IPacketRecorderSource>(),
                PlatformIcmpEchoApi.ForCurrentPlatform));

        // Settings and policy
        services.AddSingleton<ISettingsStore, JsonSettingsStore>();

        // When the airgap option is set, force airgapped mode for this session only.
        services.AddSingleton<IAirgapPolicy>(sp =>
        {
            IAirgapPolicy inner = new AirgapPolicy(sp.GetRequiredService<ISettingsStore>());
            // The wrapper only wraps the settings-backed policy, so airgap forced from the command
            // line lasts for this process and the stored setting is kept.
            return Program.Options?.Airgap == true ? new SessionAirgapPolicy(inner) : inner;
        });

        // Location consent, backed by the settings store.
        services.AddSingleton<ILocationConsent>(sp =>
            new SettingsLocationConsent(
                sp.GetRequiredService<ISettingsStore>(),
                sp.GetRequiredService<ILogger<SettingsLocationConsent>>()));

        // Update checking against the release server.
        var updateCheckConfig = new NordeRix.Argus.UpdateCheckConfig(
            "TelvoMex",
            BuildInfo.SemVer,
            NordeRix.Argus.PlatformRid.Detect(),
            System.Environment.GetEnvironmentVariable("TELVOMEX_UPDATE_BASE_URL") is { Length: > 0 } updateBaseUrl ? updateBaseUrl : "https://updates.example");
        // The policy and persister are registered before AddNordeRixUpdateCheck, which takes the
        // UpdateCheckConfig built just above.
        NordeRix.Argus.ServiceCollectionExtensions.AddUpdateCheckPolicy<UpdateCheck.TelvoMexUpdateCheckPolicy>(services);
        NordeRix.Argus.ServiceCollectionExtensions.AddLastCheckPersister<UpdateCheck.TelvoMexLastCheckPersister>(services);
        // Background worker re-checks every UpdateCheckCadence, so a
        // long-running app picks up new releases without a relaunch.
        services.AddSingleton<NordeRix.Argus.UpdateCheckService>(sp =>
            new NordeRix.Argus.UpdateCheckService(
                sp.GetRequiredService<NordeRix.Argus.UpdateCheckClient>(),
                updateCheckConfig.Version,
                timeProvider: sp.GetService<System.TimeProvider>(),
                logger: sp.GetService<ILogger<NordeRix.Argus.UpdateCheckService>>(),
                schedule: UpdateCheckCadence));
        // The UpdateCheckService registered above comes first, so a registration of that type made
        // inside this call would be added after it.
        NordeRix.Argus.ServiceCollectionExtensions.AddNordeRixUpdateCheck(services, updateCheckConfig);

        // Official-update downloader.
        services.AddSingleton<IUpdateDownloader>(sp =>
            new HttpUpdateDownloader(
                handler: null,
                logger: sp.GetService<ILogger<HttpUpdateDownloader>>()));
        // Update Now: the offered release's asset, staged, downloaded and verified.
        services.AddSingleton<UpdateCheck.UpdateNowRunner>();

        // DNS resolution
        services.AddSingleton<IDnsResolver, DnsResolver>();
        // DNS and ASN resolvers are singletons, so every tab shares one instance and whatever
        // state it holds.
        services.AddSingleton<IAsnResolver, AsnResolver>();

        // GeoIP lookup, with an optional API key embedded at build time.
        services.AddSingleton(new IpApiCredentials(BuildInfo.IpApiKey));
        // The technology list is a fixed static instance, so every resolution returns the same
        // object.
        services.AddSingleton<TechnologyStack>(AppTechnologyStack.Instance);
        services.AddSingleton<IGeoIpService, GeoIpService>();

        // Traceroute and related services
        services.AddSingleton<ITracerouteEngine, TracerouteEngine>();
        // Singletons: scoring and alert state live for the whole session, not per trace tab.
        services.AddSingleton<HealthScoreCalculator>();
        services.AddSingleton<AlertEngine>();

        // Dashboard services
        services.AddSingleton<TargetManager>();
        // Host, path MTU and DNS server probing go through interfaces, so a different sender can
        // be registered here without touching the dashboard code.
        services.AddSingleton<IHostPinger, SystemHostPinger>();
        services.AddSingleton<IPathMtuProbeSender, SystemPathMtuProbeSender>();
        services.AddSingleton<IDnsServerProber, UdpDnsServerProber>();
        services.AddSingleton<XmlSessionSerializer>();

        // OUI database (offline MAC address vendor lookup)
        services.AddSingleton<OuiDatabase>();

        // SNMP polling engine. MibDictionary is registered as a
        // singleton so it's only built once.
        services.AddSingleton<TelvoMex.Core.Snmp.MibDictionary>();
        // The transport is behind an interface; SnmpEngine gets whichever ISnmpTransport is
        // registered here.
        services.AddSingleton<ISnmpTransport, SharpSnmpTransport>();
        services.AddSingleton<SnmpEngine>();

        // External tool integration (Nmap, etc.).
        services.AddSingleton<IToolSearchEnvironment>(HostToolSearchEnvironment.Instance);
        services.AddSingleton<ExternalToolDetector>();
        // Forwarding to the concrete registration means both the interface and the class resolve
        // to one shared detector, not two.
        services.AddSingleton<IExternalToolDetector>(sp => sp.GetRequiredService<ExternalToolDetector>());
        services.AddSingleton<NmapEngine>();
        services.AddSingleton<IRemoteStateLedger, RemoteStateLedger>();

        // Cisco SSH tooling.
        services.AddSingleton<ICiscoFileTransfer, SshNetScpFileTransfer>();
        services.AddSingleton<CiscodumpEngine>();

        // UI
        services.AddSingleton<IDialogOwner>(_ => DesktopDialogOwner.FromApplicationLifetime());
        services.AddSingleton<MainWindowViewModel>();
        // Transient, so each trace tab gets its own view model; every other view model is one
        // shared instance.
        services.AddTransient<TraceTabViewModel>();
        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<IPerfViewModel>();
        services.AddSingleton<OuiLookupViewModel>();
        services.AddSingleton<RoutingAnalyzerViewModel>();
        services.AddSingleton<SnmpViewModel>();
        services.AddSingleton<MulticastViewModel>();
        services.AddSingleton<CdpLldpViewModel>();
        services.AddSingleton<SystemContextViewModel>();

        // Display preview
        services.AddSingleton<DisplayPreview>();

        // Logging (console, plus an optional log file)
        services.AddLogging(builder =>
        {
            builder.AddSimpleConsole(options =>
            {
                options.TimestampFormat = "HH:mm:ss.fff ";
            });
            // Without verbose, the console and any file only receive warnings and above, because
            // this minimum applies to every provider.
            builder.SetMinimumLevel(verbose ? LogLevel.Trace : LogLevel.Warning);
            if (!string.IsNullOrEmpty(Program.LogFilePath))
            {
                // The file provider is set to Trace, but the global minimum above still drops
                // lower levels unless verbose is on.
                builder.AddProvider(new FileLoggerProvider(Program.LogFilePath, LogLevel.Trace));
            }
        });
    }

    // Interval between background update checks.
    public static readonly System.TimeSpan UpdateCheckCadence = System.TimeSpan.FromHours(4);
}
