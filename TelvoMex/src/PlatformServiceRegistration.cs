/*
 * Registers the operating-system services as singletons in a dependency-injection container, one
 * shared instance per provider. Three services are registered on every OS through a
 * ForCurrentPlatform member on their platform type. The rest are picked by a RuntimeInformation
 * check: Windows gets the Windows implementations, while macOS and every other OS get the macOS
 * implementations plus the hand-off installer and update staging area.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.InteropServices;
using TelvoMex.Platform;
using TelvoMex.Platform.Abstractions;
using Net = TelvoMex.Platform.Net;
using Tools = TelvoMex.Platform.Tools;
using Timing = TelvoMex.Platform.Timing;
using MacOS = TelvoMex.Platform.MacOS;

namespace TelvoMex.App;

// Inside the namespace: Avalonia.Win32 brings a global "Windows" namespace that an outer alias would clash with.
using Windows = TelvoMex.Platform.Windows;

public static class PlatformServiceRegistration
{
    /// <summary>
    /// Returns the same collection so calls can be chained.
    /// </summary>
    public static IServiceCollection AddPlatformServices(this IServiceCollection services)
    {
        // These three sit outside the OS branch, so any OS-specific choice is left to each
        // ForCurrentPlatform member.
        services.AddSingleton<TelvoMex.Core.IPerf.ITcpRetransmitReader>(Net.PlatformTcpRetransmitReader.ForCurrentPlatform);
        services.AddSingleton<TelvoMex.Core.Tools.IInstalledProgramRegistry>(Tools.PlatformInstalledProgramRegistry.ForCurrentPlatform);
        services.AddSingleton<TelvoMex.Core.Scheduling.ITimerResolutionService>(Timing.PlatformTimerResolution.ForCurrentPlatform);
        // Windows is tested first; macOS and the fallback below share the same registrations.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            services.AddSingleton<IPlatformNetwork, Windows.WindowsNetworkService>();
            services.AddSingleton<IPlatformSystem, Windows.WindowsSystemService>();
            services.AddSingleton<IPlatformElevation, Windows.WindowsElevationService>();
            services.AddSingleton<IPlatformEventLog, Windows.WindowsEventLogService>();
            services.AddSingleton<IPlatformNotify, Windows.WindowsNotifyService>();
            // PcapRecorderBridge depends on this IPlatformPcap registration.
            services.AddSingleton<IPlatformPcap, Windows.WindowsPcapService>();
            services.AddSingleton<IArpProber, Windows.WindowsArpProber>();
            services.AddSingleton<IInstallerService, Windows.WindowsInstallerService>();
            services.AddSingleton<TelvoMex.Core.Updates.IUpdateStagingArea, Windows.WindowsUpdateStagingArea>();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            services.AddSingleton<IPlatformNetwork, MacOS.MacOsNetworkService>();
            services.AddSingleton<IPlatformSystem, MacOS.MacOsSystemService>();
            services.AddSingleton<IPlatformElevation, MacOS.MacOsElevationService>();
            services.AddSingleton<IPlatformEventLog, MacOS.MacOsEventLogService>();
            services.AddSingleton<IPlatformNotify, MacOS.MacOsNotifyService>();
            services.AddSingleton<IPlatformPcap, MacOS.MacOsPcapService>();
            services.AddSingleton<IArpProber, MacOS.MacOsArpProber>();
            // On macOS, install and update staging use the hand-off types, not macOS-specific
            // ones.
            services.AddSingleton<IInstallerService, HandOffInstallerService>();
            services.AddSingleton<TelvoMex.Core.Updates.IUpdateStagingArea, HandOffUpdateStagingArea>();
        }
        else
        {
            // Fall back to MacOS implementation for unsupported platforms
            services.AddSingleton<IPlatformNetwork, MacOS.MacOsNetworkService>();
            // This list matches the macOS branch one for one; changes to either branch need
            // mirroring here.
            services.AddSingleton<IPlatformSystem, MacOS.MacOsSystemService>();
            services.AddSingleton<IPlatformElevation, MacOS.MacOsElevationService>();
            services.AddSingleton<IPlatformEventLog, MacOS.MacOsEventLogService>();
            services.AddSingleton<IPlatformNotify, MacOS.MacOsNotifyService>();
            services.AddSingleton<IPlatformPcap, MacOS.MacOsPcapService>();
            services.AddSingleton<IArpProber, MacOS.MacOsArpProber>();
            services.AddSingleton<IInstallerService, HandOffInstallerService>();
            services.AddSingleton<TelvoMex.Core.Updates.IUpdateStagingArea, HandOffUpdateStagingArea>();
        }
        return services;
    }
}
